// Part of the stand-in for the ZigBee library: Address, the destination or source of a frame.

using System;
using System.Globalization;

namespace ZigBee
{
    /// <summary>
    /// An addressing mode, a target and an optional endpoint; compared by value. Its text form
    /// (for example "Short:0x1A2B:20") is read back by Parse.
    /// </summary>
    public class Address
    {
        /// <summary>
        /// Builds an address from its three parts.
        /// </summary>
        public Address(AddressingMode mode, ulong target, byte? endpoint)
        {
            AddressingMode = mode;
            Target = target;
            Endpoint = endpoint;
        }

        /// <summary>
        /// How the target is addressed.
        /// </summary>
        public AddressingMode AddressingMode { get; private set; }

        /// <summary>
        /// Network address, IEEE address, group id or broadcast address, by mode.
        /// </summary>
        public ulong Target { get; private set; }

        /// <summary>
        /// The endpoint, or null when none is given.
        /// </summary>
        public byte? Endpoint { get; private set; }

        /// <summary>
        /// A network address without an endpoint.
        /// </summary>
        public static Address Short(ushort nwkAddress)
        {
            return new Address(AddressingMode.Short, nwkAddress, null);
        }

        /// <summary>
        /// A network address with an endpoint.
        /// </summary>
        public static Address Short(ushort nwkAddress, byte endpoint)
        {
            return new Address(AddressingMode.Short, nwkAddress, endpoint);
        }

        /// <summary>
        /// An IEEE address.
        /// </summary>
        public static Address Long(ulong ieeeAddress)
        {
            return new Address(AddressingMode.Long, ieeeAddress, null);
        }

        /// <summary>
        /// A group.
        /// </summary>
        public static Address Group(ushort groupId)
        {
            return new Address(AddressingMode.Group, groupId, null);
        }

        /// <summary>
        /// A broadcast to all devices, endpoint 255.
        /// </summary>
        public static Address Broadcast()
        {
            return Broadcast(BroadcastMode.AllDevices, 255);
        }

        /// <summary>
        /// A broadcast in the given mode, endpoint 0.
        /// </summary>
        public static Address Broadcast(BroadcastMode mode)
        {
            return Broadcast(mode, 0);
        }

        /// <summary>
        /// A broadcast in the given mode to the given endpoint.
        /// </summary>
        public static Address Broadcast(BroadcastMode mode, byte endpoint)
        {
            return new Address(AddressingMode.Broadcast, (ushort)mode, endpoint);
        }

        /// <summary>
        /// Reads the text form written by ToString: mode, ':0x' and the hex target, then
        /// optionally ':' and the decimal endpoint.
        /// </summary>
        public static Address Parse(string text)
        {
            string[] parts = text.Split(':');
            AddressingMode mode = (AddressingMode)Enum.Parse(typeof(AddressingMode), parts[0]);
            ulong target = ulong.Parse(parts[1].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            byte? endpoint = null;
            if (parts.Length == 3)
            {
                endpoint = byte.Parse(parts[2], CultureInfo.InvariantCulture);
            }
            return new Address(mode, target, endpoint);
        }

        /// <summary>
        /// The text form, for example "Short:0x1A2B:20" or "Long:0x0017880100ABCDEF".
        /// </summary>
        public override string ToString()
        {
            string digits = AddressingMode == AddressingMode.Long ? "X16" : "X4";
            string text = AddressingMode + ":0x" + Target.ToString(digits, CultureInfo.InvariantCulture);
            if (Endpoint.HasValue)
            {
                text += ":" + Endpoint.Value.ToString(CultureInfo.InvariantCulture);
            }
            return text;
        }

        /// <summary>
        /// True when mode, target and endpoint are all equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            Address other = obj as Address;
            return !ReferenceEquals(other, null)
                && other.AddressingMode == AddressingMode
                && other.Target == Target
                && other.Endpoint == Endpoint;
        }

        /// <summary>
        /// Hash of mode, target and endpoint.
        /// </summary>
        public override int GetHashCode()
        {
            return ((int)AddressingMode * 397) ^ Target.GetHashCode() ^ (Endpoint.GetHashCode() << 16);
        }

        /// <summary>
        /// Value equality; two nulls are equal.
        /// </summary>
        public static bool operator ==(Address left, Address right)
        {
            if (ReferenceEquals(left, null))
            {
                return ReferenceEquals(right, null);
            }
            return left.Equals(right);
        }

        /// <summary>
        /// Value inequality.
        /// </summary>
        public static bool operator !=(Address left, Address right)
        {
            return !(left == right);
        }
    }
}
