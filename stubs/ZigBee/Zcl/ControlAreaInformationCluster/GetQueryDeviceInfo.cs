// Part of the stand-in for the ZigBee library: the Get Query Device Info command of the ControlAreaInformation cluster.

namespace ZigBee.Zcl.ControlAreaInformationCluster
{
    /// <summary>
    /// Get Query Device Info (ControlAreaInformation 0x02, client to server). Payload: network
    /// address of the device asked about (16 bits).
    /// </summary>
    public class GetQueryDeviceInfo : ZclCommand
    {
        private const byte GetQueryDeviceInfoCommandId = 0x02;

        /// <summary>
        /// Asks for the information of the device with the given network address.
        /// </summary>
        public GetQueryDeviceInfo(byte sequenceNumber, ushort nwkAddress)
            : base(ZclClusterId.ControlAreaInformation, GetQueryDeviceInfoCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ClientToServer, ZclDisableDefaultResponse.Never, sequenceNumber)
        {
            NwkAddress = nwkAddress;
        }

        private GetQueryDeviceInfo()
            : this(0, 0)
        {
        }

        /// <summary>
        /// The network address of the device asked about.
        /// </summary>
        public ushort NwkAddress { get; private set; }

        /// <summary>
        /// Writes the network address.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            writer.WriteUInt16(NwkAddress);
        }

        /// <summary>
        /// Reads the network address.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            NwkAddress = reader.ReadUInt16();
            return true;
        }
    }
}
