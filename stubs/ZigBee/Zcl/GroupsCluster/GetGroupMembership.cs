// Part of the stand-in for the ZigBee library: the Get Group Membership command of the Groups cluster.

namespace ZigBee.Zcl.GroupsCluster
{
    /// <summary>
    /// Get Group Membership (Groups 0x02, client to server). Payload: group count byte, then the
    /// group ids (16 bits each).
    /// </summary>
    public class GetGroupMembership : ZclCommand
    {
        private const byte GetGroupMembershipCommandId = 0x02;

        /// <summary>
        /// Asks which of the given groups the receivers belong to.
        /// </summary>
        public GetGroupMembership(byte sequenceNumber, ushort[] groupList)
            : base(ZclClusterId.Groups, GetGroupMembershipCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ClientToServer, ZclDisableDefaultResponse.Never, sequenceNumber)
        {
            GroupList = groupList;
        }

        private GetGroupMembership()
            : this(0, null)
        {
        }

        /// <summary>
        /// The group ids asked about.
        /// </summary>
        public ushort[] GroupList { get; private set; }

        /// <summary>
        /// Writes count and group ids.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            writer.WriteByte((byte)GroupList.Length);
            foreach (ushort groupId in GroupList)
            {
                writer.WriteUInt16(groupId);
            }
        }

        /// <summary>
        /// Reads count and group ids.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            GroupList = new ushort[reader.ReadByte()];
            for (int i = 0; i < GroupList.Length; i++)
            {
                GroupList[i] = reader.ReadUInt16();
            }
            return true;
        }
    }
}
