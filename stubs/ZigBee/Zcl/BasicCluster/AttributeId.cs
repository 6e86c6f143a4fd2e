// Part of the stand-in for the ZigBee library: the Basic cluster attribute ids the library uses.

namespace ZigBee.Zcl.BasicCluster
{
    /// <summary>
    /// Attribute ids of the Basic cluster (standard values).
    /// </summary>
    public enum AttributeId : ushort
    {
        /// <summary>
        /// Model identifier (CharString).
        /// </summary>
        ModelIdentifier = 0x0005,

        /// <summary>
        /// Software build id (CharString).
        /// </summary>
        SWBuildId = 0x4000
    }
}
