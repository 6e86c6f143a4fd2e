// Part of the stand-in for the ZigBee library: the Get Device Count Response command of the ControlAreaInformation cluster.

namespace ZigBee.Zcl.ControlAreaInformationCluster
{
    /// <summary>
    /// Get Device Count Response (ControlAreaInformation 0x01, server to client). Payload:
    /// device count byte.
    /// </summary>
    public class GetDeviceCountResponse : ZclCommand
    {
        private const byte GetDeviceCountResponseCommandId = 0x01;

        /// <summary>
        /// A response with the device count.
        /// </summary>
        public GetDeviceCountResponse(byte sequenceNumber, byte deviceCount)
            : base(ZclClusterId.ControlAreaInformation, GetDeviceCountResponseCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ServerToClient, ZclDisableDefaultResponse.OnlyOnError, sequenceNumber)
        {
            DeviceCount = deviceCount;
        }

        private GetDeviceCountResponse()
            : this(0, 0)
        {
        }

        /// <summary>
        /// The number of devices the sender knows in its control area.
        /// </summary>
        public byte DeviceCount { get; private set; }

        /// <summary>
        /// Writes the device count.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            writer.WriteByte(DeviceCount);
        }

        /// <summary>
        /// Reads the device count.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            DeviceCount = reader.ReadByte();
            return true;
        }
    }
}
