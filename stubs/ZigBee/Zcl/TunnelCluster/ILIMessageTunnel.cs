// Part of the stand-in for the ZigBee library: the ILI message tunnel carried by Transfer Data.

namespace ZigBee.Zcl.TunnelCluster
{
    /// <summary>
    /// A Transfer Data frame of data type 0 (ILI message tunnel). Data: ILI opcode (16 bits),
    /// then the message.
    /// </summary>
    public class ILIMessageTunnel : TransferData
    {
        private const byte IliMessageTunnelDataType = 0x00;

        // The message after the opcode, when no subclass reads it.
        private byte[] message;

        /// <summary>
        /// Reads a received frame; see TransferData(ZclCommand).
        /// </summary>
        public ILIMessageTunnel(ZclCommand command)
            : base(command)
        {
        }

        /// <summary>
        /// An ILI message built by a subclass.
        /// </summary>
        protected ILIMessageTunnel(ZclDirection direction, ZclDisableDefaultResponse disableDefaultResponse,
            byte sequenceNumber, ushort iliOpCode)
            : base(direction, disableDefaultResponse, sequenceNumber, IliMessageTunnelDataType)
        {
            this.iliOpCode = iliOpCode;
        }

        /// <summary>
        /// The ILI opcode.
        /// </summary>
        public ushort iliOpCode { get; private set; }

        /// <summary>
        /// Writes the opcode and the message.
        /// </summary>
        protected override void WriteData(PayloadWriter writer)
        {
            writer.WriteUInt16(iliOpCode);
            WriteMessage(writer);
        }

        /// <summary>
        /// Writes the message after the opcode.
        /// </summary>
        protected virtual void WriteMessage(PayloadWriter writer)
        {
            writer.WriteBytes(message);
        }

        /// <summary>
        /// Reads the opcode and the message; false when the data type is not 0.
        /// </summary>
        protected override bool ReadData(PayloadReader reader)
        {
            if (dataType != IliMessageTunnelDataType)
            {
                return false;
            }
            iliOpCode = reader.ReadUInt16();
            return ReadMessage(reader);
        }

        /// <summary>
        /// Reads the message after the opcode.
        /// </summary>
        protected virtual bool ReadMessage(PayloadReader reader)
        {
            message = reader.ReadBytes(reader.Remaining);
            return true;
        }
    }
}
