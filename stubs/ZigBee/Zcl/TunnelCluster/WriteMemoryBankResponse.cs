// Part of the stand-in for the ZigBee library: the write memory bank response of the ILI message tunnel.

namespace ZigBee.Zcl.TunnelCluster
{
    /// <summary>
    /// Write memory bank response (ILI opcode 0xBF0D, server to client). Message: status byte.
    /// </summary>
    public class WriteMemoryBankResponse : ILIMessageTunnel
    {
        private const ushort WriteMemoryBankResponseOpCode = 0xBF0D;

        /// <summary>
        /// A response with a status (0 = success).
        /// </summary>
        public WriteMemoryBankResponse(byte sequenceNumber, byte status)
            : base(ZclDirection.ServerToClient, ZclDisableDefaultResponse.OnlyOnError, sequenceNumber, WriteMemoryBankResponseOpCode)
        {
            Status = status;
        }

        /// <summary>
        /// Reads a received ILI message with opcode 0xBF0D.
        /// </summary>
        public WriteMemoryBankResponse(ILIMessageTunnel message)
            : base(message)
        {
        }

        private WriteMemoryBankResponse()
            : this(0, 0)
        {
        }

        /// <summary>
        /// The status; 0 is success.
        /// </summary>
        public byte Status { get; private set; }

        /// <summary>
        /// Writes the status.
        /// </summary>
        protected override void WriteMessage(PayloadWriter writer)
        {
            writer.WriteByte(Status);
        }

        /// <summary>
        /// Reads the status; false for another opcode.
        /// </summary>
        protected override bool ReadMessage(PayloadReader reader)
        {
            if (iliOpCode != WriteMemoryBankResponseOpCode)
            {
                return false;
            }
            Status = reader.ReadByte();
            return true;
        }
    }
}
