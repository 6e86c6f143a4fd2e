// Part of the stand-in for the ZigBee library: the Wake Up command of the WakeUp cluster.

namespace ZigBee.Zcl.WakeUpCluster
{
    /// <summary>
    /// Wake Up (WakeUp 0x00, client to server). No payload.
    /// </summary>
    public class WakeUp : ZclCommand
    {
        private const byte WakeUpCommandId = 0x00;

        /// <summary>
        /// Wakes up the devices that receive it.
        /// </summary>
        public WakeUp(ZclDisableDefaultResponse disableDefaultResponse, byte sequenceNumber)
            : base(ZclClusterId.WakeUp, WakeUpCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ClientToServer, disableDefaultResponse, sequenceNumber)
        {
        }

        private WakeUp()
            : this(ZclDisableDefaultResponse.Never, 0)
        {
        }
    }
}
