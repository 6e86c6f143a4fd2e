// Part of the stand-in for the ZigBee library: the write memory bank request of the ILI message tunnel.

namespace ZigBee.Zcl.TunnelCluster
{
    /// <summary>
    /// Write memory bank request (ILI opcode 0x3F0D, client to server). Message: bank, sub-bank,
    /// address, data count (a byte each), then the data.
    /// </summary>
    public class WriteMemoryBankRequest : ILIMessageTunnel
    {
        private const ushort WriteMemoryBankRequestOpCode = 0x3F0D;

        /// <summary>
        /// Writes the data to a memory bank from the given address.
        /// </summary>
        public WriteMemoryBankRequest(byte sequenceNumber, byte bank, byte subBank, byte address, Payload data)
            : base(ZclDirection.ClientToServer, ZclDisableDefaultResponse.Never, sequenceNumber, WriteMemoryBankRequestOpCode)
        {
            Bank = bank;
            SubBank = subBank;
            MemoryAddress = address;
            Data = data.Bytes.ToArray();
        }

        private WriteMemoryBankRequest()
            : this(0, 0, 0, 0, new Payload())
        {
        }

        /// <summary>
        /// The memory bank.
        /// </summary>
        public byte Bank { get; private set; }

        /// <summary>
        /// The sub-bank.
        /// </summary>
        public byte SubBank { get; private set; }

        /// <summary>
        /// The first address to write.
        /// </summary>
        public byte MemoryAddress { get; private set; }

        /// <summary>
        /// The bytes to write.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// Writes bank, sub-bank, address, count and data.
        /// </summary>
        protected override void WriteMessage(PayloadWriter writer)
        {
            writer.WriteByte(Bank);
            writer.WriteByte(SubBank);
            writer.WriteByte(MemoryAddress);
            writer.WriteByte((byte)Data.Length);
            writer.WriteBytes(Data);
        }

        /// <summary>
        /// Reads bank, sub-bank, address, count and data; false for another opcode.
        /// </summary>
        protected override bool ReadMessage(PayloadReader reader)
        {
            if (iliOpCode != WriteMemoryBankRequestOpCode)
            {
                return false;
            }
            Bank = reader.ReadByte();
            SubBank = reader.ReadByte();
            MemoryAddress = reader.ReadByte();
            Data = reader.ReadBytes(reader.ReadByte());
            return true;
        }
    }
}
