// Part of the stand-in for the ZigBee library: the read memory bank response of the ILI message tunnel.

namespace ZigBee.Zcl.TunnelCluster
{
    /// <summary>
    /// Read memory bank response (ILI opcode 0xBF0E, server to client). Message: status, data
    /// count (a byte each), then the data.
    /// </summary>
    public class ReadMemoryBankResponse : ILIMessageTunnel
    {
        private const ushort ReadMemoryBankResponseOpCode = 0xBF0E;

        /// <summary>
        /// A response with a status (0 = success) and the bytes read.
        /// </summary>
        public ReadMemoryBankResponse(byte sequenceNumber, byte status, byte[] data)
            : base(ZclDirection.ServerToClient, ZclDisableDefaultResponse.OnlyOnError, sequenceNumber, ReadMemoryBankResponseOpCode)
        {
            Status = status;
            dataCount = (byte)data.Length;
            Data = data;
        }

        /// <summary>
        /// Reads a received ILI message with opcode 0xBF0E.
        /// </summary>
        public ReadMemoryBankResponse(ILIMessageTunnel message)
            : base(message)
        {
        }

        private ReadMemoryBankResponse()
            : this(0, 0, new byte[0])
        {
        }

        /// <summary>
        /// The status; 0 is success.
        /// </summary>
        public byte Status { get; private set; }

        /// <summary>
        /// The number of bytes read.
        /// </summary>
        public byte dataCount { get; private set; }

        /// <summary>
        /// The bytes read.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// Writes status, count and data.
        /// </summary>
        protected override void WriteMessage(PayloadWriter writer)
        {
            writer.WriteByte(Status);
            writer.WriteByte(dataCount);
            writer.WriteBytes(Data);
        }

        /// <summary>
        /// Reads status, count and data; false for another opcode.
        /// </summary>
        protected override bool ReadMessage(PayloadReader reader)
        {
            if (iliOpCode != ReadMemoryBankResponseOpCode)
            {
                return false;
            }
            Status = reader.ReadByte();
            dataCount = reader.ReadByte();
            Data = reader.ReadBytes(dataCount);
            return true;
        }
    }
}
