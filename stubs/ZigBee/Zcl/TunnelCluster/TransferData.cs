// Part of the stand-in for the ZigBee library: the Transfer Data command of the data transfer (tunnel) cluster.

using System.IO;

namespace ZigBee.Zcl.TunnelCluster
{
    /// <summary>
    /// Transfer Data (DataTransfer 0x00, either direction). Payload: data type byte, then the
    /// data; data type 0 is an ILI message tunnel (see ILIMessageTunnel).
    /// </summary>
    public class TransferData : ZclCommand
    {
        private const byte TransferDataCommandId = 0x00;

        // The data after the data type, when no subclass reads it.
        private byte[] data;

        /// <summary>
        /// Reads any received frame without throwing; dataType stays null when the frame is not a
        /// Transfer Data frame, or not one this class (or subclass) decodes.
        /// </summary>
        public TransferData(ZclCommand command)
            : base(command)
        {
            if (command.ClusterId == ZclClusterId.DataTransfer
                && command.FrameType == ZclFrameType.ClusterSpecific
                && command.CommandId == TransferDataCommandId)
            {
                try
                {
                    // Virtual on purpose: a subclass reads its own fields here too.
                    if (!ReadFromPayload(OpenPayload(command)))
                    {
                        dataType = null;
                    }
                }
                catch (EndOfStreamException)
                {
                    dataType = null;
                }
            }
        }

        /// <summary>
        /// A Transfer Data frame built by a subclass.
        /// </summary>
        protected TransferData(ZclDirection direction, ZclDisableDefaultResponse disableDefaultResponse,
            byte sequenceNumber, byte dataType)
            : base(ZclClusterId.DataTransfer, TransferDataCommandId, ZclFrameType.ClusterSpecific,
                direction, disableDefaultResponse, sequenceNumber)
        {
            this.dataType = dataType;
        }

        /// <summary>
        /// The data type; null when this is not a Transfer Data frame.
        /// </summary>
        public byte? dataType { get; private set; }

        /// <summary>
        /// Writes the data type and the data.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            writer.WriteByte(dataType.Value);
            WriteData(writer);
        }

        /// <summary>
        /// Writes the data after the data type.
        /// </summary>
        protected virtual void WriteData(PayloadWriter writer)
        {
            writer.WriteBytes(data);
        }

        /// <summary>
        /// Reads the data type and the data.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            dataType = reader.ReadByte();
            return ReadData(reader);
        }

        /// <summary>
        /// Reads the data after the data type.
        /// </summary>
        protected virtual bool ReadData(PayloadReader reader)
        {
            data = reader.ReadBytes(reader.Remaining);
            return true;
        }
    }
}
