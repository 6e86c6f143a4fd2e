// Part of the stand-in for the FlexUnit library: the options of a Command.

namespace Philips.FlexUnit
{
    /// <summary>
    /// How a command is compared with others.
    /// </summary>
    public enum CommandOptions
    {
        /// <summary>
        /// Plain command; compared exactly.
        /// </summary>
        None = 0,

        /// <summary>
        /// Pattern; its arguments match as a prefix.
        /// </summary>
        Partial = 1
    }
}
