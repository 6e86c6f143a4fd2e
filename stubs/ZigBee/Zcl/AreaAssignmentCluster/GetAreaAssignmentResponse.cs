// Part of the stand-in for the ZigBee library: the Get Area Assignment Response command of the AreaAssignment cluster.

namespace ZigBee.Zcl.AreaAssignmentCluster
{
    /// <summary>
    /// Get Area Assignment Response (AreaAssignment 0x00, server to client). Payload: the area
    /// the sender is assigned to (16 bits).
    /// </summary>
    public class GetAreaAssignmentResponse : ZclCommand
    {
        private const byte GetAreaAssignmentResponseCommandId = 0x00;

        /// <summary>
        /// A response with the sender's area.
        /// </summary>
        public GetAreaAssignmentResponse(byte sequenceNumber, ushort area)
            : base(ZclClusterId.AreaAssignment, GetAreaAssignmentResponseCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ServerToClient, ZclDisableDefaultResponse.OnlyOnError, sequenceNumber)
        {
            Area = area;
        }

        private GetAreaAssignmentResponse()
            : this(0, 0)
        {
        }

        /// <summary>
        /// The area the sender is assigned to.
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
