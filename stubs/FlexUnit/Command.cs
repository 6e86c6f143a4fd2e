// Part of the stand-in for the FlexUnit library: Command, one text line to or from a device,
// framed as [Component,Function,arg,...].

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Philips.FlexUnit
{
    /// <summary>
    /// A command: component, function and text arguments.
    /// </summary>
    public class Command
    {
        /// <summary>
        /// Builds a plain command. A string[] passed as the only argument gives its elements.
        /// </summary>
        public Command(string component, string function, params object[] arguments)
            : this(CommandOptions.None, component, function, arguments)
        {
        }

        /// <summary>
        /// Builds a command with options; with Partial its arguments are a prefix.
        /// </summary>
        public Command(CommandOptions options, string component, string function, params object[] arguments)
        {
            Options = options;
            Component = component;
            Function = function;
            // A string[] arrives here as the array itself (array covariance), so it expands.
            var list = new List<string>();
            if (arguments != null)
            {
                foreach (object argument in arguments)
                {
                    list.Add(Render(argument));
                }
            }
            Arguments = list;
        }

        public CommandOptions Options { get; }

        public string Component { get; }

        public string Function { get; }

        /// <summary>
        /// The arguments as text; a new list per command that callers may change.
        /// </summary>
        public IList<string> Arguments { get; }

        /// <summary>
        /// Reads one framed line such as [Comp,Func,a,b]; null if the text holds no such frame.
        /// </summary>
        public static Command Parse(string line)
        {
            if (line == null)
            {
                return null;
            }
            int start = line.IndexOf('[');
            if (start < 0)
            {
                return null;
            }
            int end = line.IndexOf(']', start + 1);
            if (end < 0)
            {
                return null;
            }
            // Empty fields are kept and nothing is trimmed.
            string[] fields = line.Substring(start + 1, end - start - 1).Split(',');
            if (fields.Length < 2)
            {
                return null;
            }
            var arguments = new string[fields.Length - 2];
            Array.Copy(fields, 2, arguments, 0, arguments.Length);
            return new Command(fields[0], fields[1], arguments);
        }

        /// <summary>
        /// Prefix-aware: if either side is Partial, its arguments must start the other's.
        /// </summary>
        public static bool operator ==(Command a, Command b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }
            if (a.Options == CommandOptions.Partial)
            {
                return a.IsPrefixOf(b);
            }
            if (b.Options == CommandOptions.Partial)
            {
                return b.IsPrefixOf(a);
            }
            return a.Equals(b);
        }

        public static bool operator !=(Command a, Command b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Exact compare of component, function and arguments; options are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as Command;
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            return Arguments.Count == other.Arguments.Count && IsPrefixOf(other);
        }

        /// <summary>
        /// Hash of component and function only, so it holds while arguments change.
        /// </summary>
        public override int GetHashCode()
        {
            int component = StringComparer.Ordinal.GetHashCode(Component ?? string.Empty);
            int function = StringComparer.Ordinal.GetHashCode(Function ?? string.Empty);
            return component * 31 ^ function;
        }

        /// <summary>
        /// The framed line without its terminator, e.g. [Upload,Reset,REQ,1].
        /// </summary>
        public override string ToString()
        {
            var text = new StringBuilder();
            text.Append('[').Append(Component).Append(',').Append(Function);
            foreach (string argument in Arguments)
            {
                text.Append(',').Append(argument);
            }
            return text.Append(']').ToString();
        }

        private bool IsPrefixOf(Command other)
        {
            if (!string.Equals(Component, other.Component, StringComparison.Ordinal)
                || !string.Equals(Function, other.Function, StringComparison.Ordinal)
                || Arguments.Count > other.Arguments.Count)
            {
                return false;
            }
            for (int i = 0; i < Arguments.Count; i++)
            {
                if (!string.Equals(Arguments[i], other.Arguments[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        private static string Render(object argument)
        {
            if (argument == null)
            {
                return string.Empty;
            }
            if (argument is string text)
            {
                return text;
            }
            if (argument is bool flag)
            {
                return flag ? "1" : "0";
            }
            if (!(argument is Enum))
            {
                switch (Type.GetTypeCode(argument.GetType()))
                {
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                    case TypeCode.UInt64:
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return ((IFormattable)argument).ToString(null, CultureInfo.InvariantCulture);
                }
            }
            return argument.ToString();
        }
    }
}
