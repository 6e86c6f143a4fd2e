// Part of the stand-in for the ZigBee library: the ZCL attribute data types the library uses.

namespace ZigBee.Zcl
{
    /// <summary>
    /// ZCL attribute data type ids (standard values).
    /// </summary>
    public enum ZclDataType : byte
    {
        /// <summary>
        /// Unsigned 8-bit integer.
        /// </summary>
        UInt8 = 0x20,

        /// <summary>
        /// Unsigned 16-bit integer.
        /// </summary>
        UInt16 = 0x21,

        /// <summary>
        /// Unsigned 32-bit integer.
        /// </summary>
        UInt32 = 0x23,

        /// <summary>
        /// Character string: a length byte, then ASCII characters.
        /// </summary>
        CharString = 0x42
    }
}
