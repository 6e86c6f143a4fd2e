// Part of the stand-in for the ZigBee library: ZclAttributeValue, a typed attribute value.

using System;
using System.Globalization;

namespace ZigBee.Zcl.Foundation
{
    /// <summary>
    /// An attribute value with its ZCL data type.
    /// </summary>
    public class ZclAttributeValue
    {
        internal ZclAttributeValue(ZclDataType type, object data)
        {
            Type = type;
            switch (type)
            {
                case ZclDataType.UInt8:
                    Data = Convert.ToByte(data, CultureInfo.InvariantCulture);
                    break;
                case ZclDataType.UInt16:
                    Data = Convert.ToUInt16(data, CultureInfo.InvariantCulture);
                    break;
                case ZclDataType.UInt32:
                    Data = Convert.ToUInt32(data, CultureInfo.InvariantCulture);
                    break;
                case ZclDataType.CharString:
                    Data = (string)data;
                    break;
                default:
                    throw new NotSupportedException("ZCL data type " + type);
            }
        }

        /// <summary>
        /// The ZCL data type.
        /// </summary>
        public ZclDataType Type { get; private set; }

        // A byte, ushort, uint or string, by Type.
        internal object Data { get; private set; }

        /// <summary>
        /// Decimal text for numbers, the text itself for strings.
        /// </summary>
        public override string ToString()
        {
            return Convert.ToString(Data, CultureInfo.InvariantCulture);
        }

        // Reads a value of the given type; null when the type is not one of ZclDataType.
        internal static ZclAttributeValue Read(ZclDataType type, PayloadReader reader)
        {
            switch (type)
            {
                case ZclDataType.UInt8:
                    return new ZclAttributeValue(type, reader.ReadByte());
                case ZclDataType.UInt16:
                    return new ZclAttributeValue(type, reader.ReadUInt16());
                case ZclDataType.UInt32:
                    return new ZclAttributeValue(type, reader.ReadUInt32());
                case ZclDataType.CharString:
                    return new ZclAttributeValue(type, reader.ReadCharString());
                default:
                    return null;
            }
        }

        // Writes the value alone, without its type.
        internal void Write(PayloadWriter writer)
        {
            switch (Type)
            {
                case ZclDataType.UInt8:
                    writer.WriteByte((byte)Data);
                    break;
                case ZclDataType.UInt16:
                    writer.WriteUInt16((ushort)Data);
                    break;
                case ZclDataType.UInt32:
                    writer.WriteUInt32((uint)Data);
                    break;
                case ZclDataType.CharString:
                    writer.WriteCharString((string)Data);
                    break;
            }
        }
    }
}
