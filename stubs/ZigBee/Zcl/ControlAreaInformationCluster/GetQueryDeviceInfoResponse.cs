// Part of the stand-in for the ZigBee library: the Get Query Device Info Response command of the ControlAreaInformation cluster.

namespace ZigBee.Zcl.ControlAreaInformationCluster
{
    /// <summary>
    /// Get Query Device Info Response (ControlAreaInformation 0x03, server to client). Payload:
    /// capabilities (32 bits), IEEE address (64 bits), device type byte.
    /// </summary>
    public class GetQueryDeviceInfoResponse : ZclCommand
    {
        private const byte GetQueryDeviceInfoResponseCommandId = 0x03;

        /// <summary>
        /// The ZigBee logical device type.
        /// </summary>
        public enum DeviceType_t : byte
        {
            /// <summary>
            /// The coordinator.
            /// </summary>
            Coordinator = 0,

            /// <summary>
            /// A router.
            /// </summary>
            Router = 1,

            /// <summary>
            /// An end device.
            /// </summary>
            EndDevice = 2
        }

        /// <summary>
        /// A response with the device's capabilities, IEEE address and type.
        /// </summary>
        public GetQueryDeviceInfoResponse(byte sequenceNumber, uint capabilities, ulong ieeeAddress, DeviceType_t deviceType)
            : base(ZclClusterId.ControlAreaInformation, GetQueryDeviceInfoResponseCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ServerToClient, ZclDisableDefaultResponse.OnlyOnError, sequenceNumber)
        {
            Capabilities = capabilities;
            IeeeAddress = ieeeAddress;
            DeviceType = deviceType;
        }

        private GetQueryDeviceInfoResponse()
            : this(0, 0, 0, DeviceType_t.Coordinator)
        {
        }

        /// <summary>
        /// The device's capabilities.
        /// </summary>
        public uint Capabilities { get; private set; }

        /// <summary>
        /// The device's IEEE address.
        /// </summary>
        public ulong IeeeAddress { get; private set; }

        /// <summary>
        /// The device's type.
        /// </summary>
        public DeviceType_t DeviceType { get; private set; }

        /// <summary>
        /// Writes capabilities, IEEE address and device type.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            writer.WriteUInt32(Capabilities);
            writer.WriteUInt64(IeeeAddress);
            writer.WriteByte((byte)DeviceType);
        }

        /// <summary>
        /// Reads capabilities, IEEE address and device type.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            Capabilities = reader.ReadUInt32();
            IeeeAddress = reader.ReadUInt64();
            DeviceType = (DeviceType_t)reader.ReadByte();
            return true;
        }
    }
}
