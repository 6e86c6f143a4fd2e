// Part of the stand-in for the ZigBee library: the control area group id attribute of the Commissioning cluster.

using ZigBee.Zcl.Foundation;

namespace ZigBee.Zcl.CommissioningCluster
{
    /// <summary>
    /// The control area group id attribute (0x4030, UInt16) of the Commissioning cluster.
    /// </summary>
    public class ControlAreaIdAttribute : ZclAttribute
    {
        /// <summary>
        /// The attribute without a value, to read it.
        /// </summary>
        public ControlAreaIdAttribute()
            : base(ZclClusterId.Commissioning, 0x4030, ZclDataType.UInt16, null)
        {
        }

        /// <summary>
        /// The attribute with a value, to write it.
        /// </summary>
        public ControlAreaIdAttribute(ushort value)
            : base(ZclClusterId.Commissioning, 0x4030, ZclDataType.UInt16, value)
        {
        }
    }
}
