// Part of the stand-in for the ZigBee library: the read memory bank request of the ILI message tunnel.

namespace ZigBee.Zcl.TunnelCluster
{
    /// <summary>
    /// Read memory bank request (ILI opcode 0x3F0E, client to server). Message: bank, sub-bank,
    /// address, length (a byte each).
    /// </summary>
    public class ReadMemoryBankRequest : ILIMessageTunnel
    {
        private const ushort ReadMemoryBankRequestOpCode = 0x3F0E;

        /// <summary>
        /// Asks for length bytes of a memory bank from the given address.
        /// </summary>
        public ReadMemoryBankRequest(byte sequenceNumber, byte bank, byte subBank, byte address, byte length)
            : base(ZclDirection.ClientToServer, ZclDisableDefaultResponse.Never, sequenceNumber, ReadMemoryBankRequestOpCode)
        {
            Bank = bank;
            SubBank = subBank;
            MemoryAddress = address;
            Length = length;
        }

        private ReadMemoryBankRequest()
            : this(0, 0, 0, 0, 0)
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
        /// The first address to read.
        /// </summary>
        public byte MemoryAddress { get; private set; }

        /// <summary>
        /// The number of bytes to read.
        /// </summary>
        public byte Length { get; private set; }

        /// <summary>
        /// Writes bank, sub-bank, address and length.
        /// </summary>
        protected override void WriteMessage(PayloadWriter writer)
        {
            writer.WriteByte(Bank);
            writer.WriteByte(SubBank);
            writer.WriteByte(MemoryAddress);
            writer.WriteByte(Length);
        }

        /// <summary>
        /// Reads bank, sub-bank, address and length; false for another opcode.
        /// </summary>
        protected override bool ReadMessage(PayloadReader reader)
        {
            if (iliOpCode != ReadMemoryBankRequestOpCode)
            {
                return false;
            }
            Bank = reader.ReadByte();
            SubBank = reader.ReadByte();
            MemoryAddress = reader.ReadByte();
            Length = reader.ReadByte();
            return true;
        }
    }
}
