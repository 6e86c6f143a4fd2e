// Part of the stand-in for the ZigBee library: the multiway zone id attribute of the Commissioning cluster.

using ZigBee.Zcl.Foundation;

namespace ZigBee.Zcl.CommissioningCluster
{
    /// <summary>
    /// The multiway zone id attribute (0x4050, UInt16) of the Commissioning cluster.
    /// </summary>
    public class MultiwayIdAttribute : ZclAttribute
    {
        /// <summary>
        /// The attribute without a value, to read it.
        /// </summary>
        public MultiwayIdAttribute()
            : base(ZclClusterId.Commissioning, 0x4050, ZclDataType.UInt16, null)
        {
        }

        /// <summary>
        /// The attribute with a value, to write it.
        /// </summary>
        public MultiwayIdAttribute(ushort value)
            : base(ZclClusterId.Commissioning, 0x4050, ZclDataType.UInt16, value)
        {
        }
    }
}
