// Part of the stand-in for the ZigBee library: the ZCL frame type.

namespace ZigBee.Zcl
{
    /// <summary>
    /// The frame type bits of the ZCL frame control field.
    /// </summary>
    public enum ZclFrameType
    {
        /// <summary>
        /// A foundation command, valid on every cluster.
        /// </summary>
        ProfileWide = 0,

        /// <summary>
        /// A command of one cluster.
        /// </summary>
        ClusterSpecific = 1
    }
}
