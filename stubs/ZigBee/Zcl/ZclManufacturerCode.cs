// Part of the stand-in for the ZigBee library: the ZCL manufacturer code.

namespace ZigBee.Zcl
{
    /// <summary>
    /// The manufacturer code of a manufacturer-specific frame.
    /// </summary>
    public enum ZclManufacturerCode : ushort
    {
        /// <summary>
        /// Not manufacturer-specific.
        /// </summary>
        None = 0
    }
}
