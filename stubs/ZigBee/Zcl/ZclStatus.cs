// Part of the stand-in for the ZigBee library: the ZCL status.

namespace ZigBee.Zcl
{
    /// <summary>
    /// A ZCL status code.
    /// </summary>
    public enum ZclStatus : byte
    {
        /// <summary>
        /// The operation succeeded.
        /// </summary>
        Success = 0x00,

        /// <summary>
        /// The operation failed.
        /// </summary>
        Failure = 0x01
    }
}
