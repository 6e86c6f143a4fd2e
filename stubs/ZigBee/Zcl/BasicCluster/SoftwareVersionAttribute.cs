// Part of the stand-in for the ZigBee library: the software version attribute of the Basic cluster.

using ZigBee.Zcl.Foundation;

namespace ZigBee.Zcl.BasicCluster
{
    /// <summary>
    /// The software build id attribute (0x4000, CharString) of the Basic cluster.
    /// </summary>
    public class SoftwareVersionAttribute : ZclAttribute
    {
        /// <summary>
        /// The attribute id, usable as a case label.
        /// </summary>
        public new const ushort AttributeId = (ushort)BasicCluster.AttributeId.SWBuildId;

        /// <summary>
        /// The attribute without a value, to read it.
        /// </summary>
        public SoftwareVersionAttribute()
            : base(ClusterId, AttributeId, ZclDataType.CharString, null)
        {
        }

        /// <summary>
        /// The cluster of the attribute.
        /// </summary>
        public new static ZclClusterId ClusterId
        {
            get { return ZclClusterId.Basic; }
        }
    }
}
