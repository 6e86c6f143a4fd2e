// Part of the stand-in for the ZigBee library: the Identify command of the Identify cluster.

namespace ZigBee.Zcl.IdentifyCluster
{
    /// <summary>
    /// Identify (Identify 0x00, client to server). Payload: identify time in seconds (16 bits).
    /// </summary>
    public class Identify : ZclCommand
    {
        private const byte IdentifyCommandId = 0x00;

        /// <summary>
        /// Asks the receivers to identify themselves for the given time; null gives 0xFFFF.
        /// </summary>
        public Identify(ZclDisableDefaultResponse disableDefaultResponse, byte sequenceNumber, ushort? identifyTime)
            : base(ZclClusterId.Identify, IdentifyCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ClientToServer, disableDefaultResponse, sequenceNumber)
        {
            IdentifyTime = identifyTime ?? 0xFFFF;
        }

        private Identify()
            : this(ZclDisableDefaultResponse.Never, 0, 0)
        {
        }

        /// <summary>
        /// The identify time in seconds.
        /// </summary>
        public ushort IdentifyTime { get; private set; }

        /// <summary>
        /// Writes the identify time.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            writer.WriteUInt16(IdentifyTime);
        }

        /// <summary>
        /// Reads the identify time.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            IdentifyTime = reader.ReadUInt16();
            return true;
        }
    }
}
