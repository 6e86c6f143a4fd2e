// Part of the stand-in for the ZigBee library: the Get Additional Area List command of the MonitorConfiguration cluster.

namespace ZigBee.Zcl.MonitorConfigurationCluster
{
    /// <summary>
    /// Get Additional Area List (MonitorConfiguration 0x00, client to server). No payload.
    /// </summary>
    public class GetAdditionalAreaList : ZclCommand
    {
        private const byte GetAdditionalAreaListCommandId = 0x00;

        /// <summary>
        /// Asks the receivers for their additional area lists.
        /// </summary>
        public GetAdditionalAreaList(byte sequenceNumber)
            : base(ZclClusterId.MonitorConfiguration, GetAdditionalAreaListCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ClientToServer, ZclDisableDefaultResponse.Never, sequenceNumber)
        {
        }

        private GetAdditionalAreaList()
            : this(0)
        {
        }
    }
}
