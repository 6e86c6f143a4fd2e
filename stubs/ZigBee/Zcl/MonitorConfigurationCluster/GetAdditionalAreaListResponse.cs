// Part of the stand-in for the ZigBee library: the Get Additional Area List Response command of the MonitorConfiguration cluster.

namespace ZigBee.Zcl.MonitorConfigurationCluster
{
    /// <summary>
    /// Get Additional Area List Response (MonitorConfiguration 0x00, server to client). Payload:
    /// assigned area (16 bits), area count byte, then the area ids (16 bits each).
    /// </summary>
    public class GetAdditionalAreaListResponse : ZclCommand
    {
        private const byte GetAdditionalAreaListResponseCommandId = 0x00;

        /// <summary>
        /// A response with the sender's assigned area and additional areas.
        /// </summary>
        public GetAdditionalAreaListResponse(byte sequenceNumber, ushort assignedArea, ushort[] areaList)
            : base(ZclClusterId.MonitorConfiguration, GetAdditionalAreaListResponseCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ServerToClient, ZclDisableDefaultResponse.OnlyOnError, sequenceNumber)
        {
            AssignedArea = assignedArea;
            AreaList = areaList;
        }

        private GetAdditionalAreaListResponse()
            : this(0, 0, null)
        {
        }

        /// <summary>
        /// The area the sender is assigned to.
        /// </summary>
        public ushort AssignedArea { get; private set; }

        /// <summary>
        /// The additional areas the sender monitors.
        /// </summary>
        public ushort[] AreaList { get; private set; }

        /// <summary>
        /// Writes assigned area, count and areas.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            writer.WriteUInt16(AssignedArea);
            writer.WriteByte((byte)AreaList.Length);
            foreach (ushort area in AreaList)
            {
                writer.WriteUInt16(area);
            }
        }

        /// <summary>
        /// Reads assigned area, count and areas.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            AssignedArea = reader.ReadUInt16();
            AreaList = new ushort[reader.ReadByte()];
            for (int i = 0; i < AreaList.Length; i++)
            {
                AreaList[i] = reader.ReadUInt16();
            }
            return true;
        }
    }
}
