// Part of the stand-in for the ZigBee library: the control (occupancy) zone id attribute of the Commissioning cluster.

using ZigBee.Zcl.Foundation;

namespace ZigBee.Zcl.CommissioningCluster
{
    /// <summary>
    /// The control (occupancy) zone id attribute (0x4040, UInt16) of the Commissioning cluster.
    /// </summary>
    public class ControlZoneIdAttribute : ZclAttribute
    {
        /// <summary>
        /// The attribute without a value, to read it.
        /// </summary>
        public ControlZoneIdAttribute()
            : base(ZclClusterId.Commissioning, 0x4040, ZclDataType.UInt16, null)
        {
        }

        /// <summary>
        /// The attribute with a value, to write it.
        /// </summary>
        public ControlZoneIdAttribute(ushort value)
            : base(ZclClusterId.Commissioning, 0x4040, ZclDataType.UInt16, value)
        {
        }
    }
}
