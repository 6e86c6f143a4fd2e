// Part of the stand-in for the ZigBee library: the Restart Device Response command of the Commissioning cluster.

namespace ZigBee.Zcl.CommissioningCluster
{
    /// <summary>
    /// Restart Device Response (Commissioning 0x00, server to client). Payload: status byte.
    /// </summary>
    public class RestartDeviceResponse : ZclCommand
    {
        private const byte RestartDeviceResponseCommandId = 0x00;

        /// <summary>
        /// A response with the given status.
        /// </summary>
        public RestartDeviceResponse(byte sequenceNumber, ZclStatus status)
            : base(ZclClusterId.Commissioning, RestartDeviceResponseCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ServerToClient, ZclDisableDefaultResponse.OnlyOnError, sequenceNumber)
        {
            Status = status;
        }

        private RestartDeviceResponse()
            : this(0, ZclStatus.Success)
        {
        }

        /// <summary>
        /// The status; Success (0) when the device will restart.
        /// </summary>
        public ZclStatus Status { get; private set; }

        /// <summary>
        /// Writes the status.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            writer.WriteByte((byte)Status);
        }

        /// <summary>
        /// Reads the status.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            Status = (ZclStatus)reader.ReadByte();
            return true;
        }
    }
}
