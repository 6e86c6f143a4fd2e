// Part of the stand-in for the ZigBee library: the Query Device List Response command of the ControlAreaInformation cluster.

namespace ZigBee.Zcl.ControlAreaInformationCluster
{
    /// <summary>
    /// Query Device List Response (ControlAreaInformation 0x00, server to client). Payload:
    /// list count byte, then the count of addresses in this frame (byte) and the network
    /// addresses (16 bits each).
    /// </summary>
    public class QueryDeviceListResponse : ZclCommand
    {
        private const byte QueryDeviceListResponseCommandId = 0x00;

        /// <summary>
        /// A response with the device count and the network addresses.
        /// </summary>
        public QueryDeviceListResponse(byte sequenceNumber, byte listCount, ushort[] nwkAddressList)
            : base(ZclClusterId.ControlAreaInformation, QueryDeviceListResponseCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ServerToClient, ZclDisableDefaultResponse.OnlyOnError, sequenceNumber)
        {
            ListCount = listCount;
            NwkAddressList = nwkAddressList;
        }

        private QueryDeviceListResponse()
            : this(0, 0, null)
        {
        }

        /// <summary>
        /// The number of devices in the list.
        /// </summary>
        public byte ListCount { get; private set; }

        /// <summary>
        /// The network addresses of the devices.
        /// </summary>
        public ushort[] NwkAddressList { get; private set; }

        /// <summary>
        /// Writes list count, address count and addresses.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            writer.WriteByte(ListCount);
            writer.WriteByte((byte)NwkAddressList.Length);
            foreach (ushort nwkAddress in NwkAddressList)
            {
                writer.WriteUInt16(nwkAddress);
            }
        }

        /// <summary>
        /// Reads list count, address count and addresses.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            ListCount = reader.ReadByte();
            NwkAddressList = new ushort[reader.ReadByte()];
            for (int i = 0; i < NwkAddressList.Length; i++)
            {
                NwkAddressList[i] = reader.ReadUInt16();
            }
            return true;
        }
    }
}
