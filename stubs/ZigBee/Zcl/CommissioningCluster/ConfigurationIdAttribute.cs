// Part of the stand-in for the ZigBee library: the configuration group id attribute of the Commissioning cluster.

using ZigBee.Zcl.Foundation;

namespace ZigBee.Zcl.CommissioningCluster
{
    /// <summary>
    /// The configuration group id attribute (0x4032, UInt16) of the Commissioning cluster.
    /// </summary>
    public class ConfigurationIdAttribute : ZclAttribute
    {
        /// <summary>
        /// The attribute without a value, to read it.
        /// </summary>
        public ConfigurationIdAttribute()
            : base(ZclClusterId.Commissioning, 0x4032, ZclDataType.UInt16, null)
        {
        }

        /// <summary>
        /// The attribute with a value, to write it.
        /// </summary>
        public ConfigurationIdAttribute(ushort value)
            : base(ZclClusterId.Commissioning, 0x4032, ZclDataType.UInt16, value)
        {
        }
    }
}
