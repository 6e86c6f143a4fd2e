// Part of the stand-in for the ZigBee library: the Get Area Assignment command of the AreaAssignment cluster.

namespace ZigBee.Zcl.AreaAssignmentCluster
{
    /// <summary>
    /// Get Area Assignment (AreaAssignment 0x00, client to server). Payload: area id (16 bits).
    /// </summary>
    public class GetAreaAssignment : ZclCommand
    {
        private const byte GetAreaAssignmentCommandId = 0x00;

        /// <summary>
        /// Asks which receivers are assigned to the given area.
        /// </summary>
        public GetAreaAssignment(byte sequenceNumber, ushort area)
            : base(ZclClusterId.AreaAssignment, GetAreaAssignmentCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ClientToServer, ZclDisableDefaultResponse.Never, sequenceNumber)
        {
            Area = area;
        }

        private GetAreaAssignment()
            : this(0, 0)
        {
        }

        /// <summary>
        /// The area asked about.
        /// </summary>
        public ushort Area { get; private set; }

        /// <summary>
        /// Writes the area.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            writer.WriteUInt16(Area);
        }

        /// <summary>
        /// Reads the area.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            Area = reader.ReadUInt16();
            return true;
        }
    }
}
