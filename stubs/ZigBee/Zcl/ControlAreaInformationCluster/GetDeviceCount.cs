// Part of the stand-in for the ZigBee library: the Get Device Count command of the ControlAreaInformation cluster.

namespace ZigBee.Zcl.ControlAreaInformationCluster
{
    /// <summary>
    /// Get Device Count (ControlAreaInformation 0x01, client to server). No payload.
    /// </summary>
    public class GetDeviceCount : ZclCommand
    {
        private const byte GetDeviceCountCommandId = 0x01;

        /// <summary>
        /// Asks how many devices the receiver knows in its control area.
        /// </summary>
        public GetDeviceCount(byte sequenceNumber)
            : base(ZclClusterId.ControlAreaInformation, GetDeviceCountCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ClientToServer, ZclDisableDefaultResponse.Never, sequenceNumber)
        {
        }

        private GetDeviceCount()
            : this(0)
        {
        }
    }
}
