// Part of the stand-in for the ZigBee library: the ZCL disable-default-response bit.

namespace ZigBee.Zcl
{
    /// <summary>
    /// The disable-default-response bit of the ZCL frame control field.
    /// </summary>
    public enum ZclDisableDefaultResponse
    {
        /// <summary>
        /// A default response is always returned.
        /// </summary>
        Never = 0,

        /// <summary>
        /// A default response is returned only on error.
        /// </summary>
        OnlyOnError = 1
    }
}
