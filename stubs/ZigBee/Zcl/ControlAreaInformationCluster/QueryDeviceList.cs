// Part of the stand-in for the ZigBee library: the Query Device List command of the ControlAreaInformation cluster.

namespace ZigBee.Zcl.ControlAreaInformationCluster
{
    /// <summary>
    /// Query Device List (ControlAreaInformation 0x00, client to server). Payload: required
    /// capabilities (32 bits).
    /// </summary>
    public class QueryDeviceList : ZclCommand
    {
        private const byte QueryDeviceListCommandId = 0x00;

        /// <summary>
        /// Asks for the devices of the control area that have the given capabilities.
        /// </summary>
        public QueryDeviceList(byte sequenceNumber, uint capabilities)
            : base(ZclClusterId.ControlAreaInformation, QueryDeviceListCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ClientToServer, ZclDisableDefaultResponse.Never, sequenceNumber)
        {
            Capabilities = capabilities;
        }

        private QueryDeviceList()
            : this(0, 0)
        {
        }

        /// <summary>
        /// The required capabilities.
        /// </summary>
        public uint Capabilities { get; private set; }

        /// <summary>
        /// Writes the capabilities.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            writer.WriteUInt32(Capabilities);
        }

        /// <summary>
        /// Reads the capabilities.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            Capabilities = reader.ReadUInt32();
            return true;
        }
    }
}
