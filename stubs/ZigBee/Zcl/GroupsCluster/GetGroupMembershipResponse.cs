// Part of the stand-in for the ZigBee library: the Get Group Membership Response command of the Groups cluster.

namespace ZigBee.Zcl.GroupsCluster
{
    /// <summary>
    /// Get Group Membership Response (Groups 0x02, server to client). Payload: capacity byte,
    /// group count byte, then the group ids (16 bits each).
    /// </summary>
    public class GetGroupMembershipResponse : ZclCommand
    {
        private const byte GetGroupMembershipResponseCommandId = 0x02;

        /// <summary>
        /// A response listing the groups the device belongs to.
        /// </summary>
        public GetGroupMembershipResponse(byte sequenceNumber, byte capacity, ushort[] groupList)
            : base(ZclClusterId.Groups, GetGroupMembershipResponseCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ServerToClient, ZclDisableDefaultResponse.OnlyOnError, sequenceNumber)
        {
            Capacity = capacity;
            GroupList = groupList;
        }

        private GetGroupMembershipResponse()
            : this(0, 0, null)
        {
        }

        /// <summary>
        /// How many more groups the device can join.
        /// </summary>
        public byte Capacity { get; private set; }

        /// <summary>
        /// The group ids the device belongs to.
        /// </summary>
        public ushort[] GroupList { get; private set; }

        /// <summary>
        /// Writes capacity, count and group ids.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            writer.WriteByte(Capacity);
            writer.WriteByte((byte)GroupList.Length);
            foreach (ushort groupId in GroupList)
            {
                writer.WriteUInt16(groupId);
            }
        }

        /// <summary>
        /// Reads capacity, count and group ids.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            Capacity = reader.ReadByte();
            GroupList = new ushort[reader.ReadByte()];
            for (int i = 0; i < GroupList.Length; i++)
            {
                GroupList[i] = reader.ReadUInt16();
            }
            return true;
        }
    }
}
