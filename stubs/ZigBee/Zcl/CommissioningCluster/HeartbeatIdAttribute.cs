// Part of the stand-in for the ZigBee library: the heartbeat group id attribute of the Commissioning cluster.

using ZigBee.Zcl.Foundation;

namespace ZigBee.Zcl.CommissioningCluster
{
    /// <summary>
    /// The heartbeat group id attribute (0x4031, UInt16) of the Commissioning cluster.
    /// </summary>
    public class HeartbeatIdAttribute : ZclAttribute
    {
        /// <summary>
        /// The attribute without a value, to read it.
        /// </summary>
        public HeartbeatIdAttribute()
            : base(ZclClusterId.Commissioning, 0x4031, ZclDataType.UInt16, null)
        {
        }

        /// <summary>
        /// The attribute with a value, to write it.
        /// </summary>
        public HeartbeatIdAttribute(ushort value)
            : base(ZclClusterId.Commissioning, 0x4031, ZclDataType.UInt16, value)
        {
        }
    }
}
