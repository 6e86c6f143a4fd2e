// Part of the stand-in for the ZigBee library: the Set Additional Area List command of the MonitorConfiguration cluster.

namespace ZigBee.Zcl.MonitorConfigurationCluster
{
    /// <summary>
    /// Set Additional Area List (MonitorConfiguration 0x01, client to server). Payload: assigned
    /// area (16 bits), area count byte, then the area ids (16 bits each).
    /// </summary>
    public class SetAdditionalAreaList : ZclCommand
    {
        private const byte SetAdditionalAreaListCommandId = 0x01;

        /// <summary>
        /// Replaces the additional area list of the monitors assigned to the given area; count
        /// is the number of areas.
        /// </summary>
        public SetAdditionalAreaList(ZclDisableDefaultResponse disableDefaultResponse, byte sequenceNumber,
            ushort assignedArea, byte count, ushort[] areaList)
            : base(ZclClusterId.MonitorConfiguration, SetAdditionalAreaListCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ClientToServer, disableDefaultResponse, sequenceNumber)
        {
            AssignedArea = assignedArea;
            Count = count;
            AreaList = areaList;
        }

        private SetAdditionalAreaList()
            : this(ZclDisableDefaultResponse.Never, 0, 0, 0, null)
        {
        }

        /// <summary>
        /// The area whose monitors are configured.
        /// </summary>
        public ushort AssignedArea { get; private set; }

        /// <summary>
        /// The number of areas.
        /// </summary>
        public byte Count { get; private set; }

        /// <summary>
        /// The new additional areas.
        /// </summary>
        public ushort[] AreaList { get; private set; }

        /// <summary>
        /// Writes assigned area, count and areas.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            writer.WriteUInt16(AssignedArea);
            writer.WriteByte(Count);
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
            Count = reader.ReadByte();
            AreaList = new ushort[Count];
            for (int i = 0; i < AreaList.Length; i++)
            {
                AreaList[i] = reader.ReadUInt16();
            }
            return true;
        }
    }
}
