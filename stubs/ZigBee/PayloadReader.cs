// Part of the stand-in for the ZigBee library: PayloadReader, sequential little-endian reading.

using System.IO;
using System.Text;

namespace ZigBee
{
    /// <summary>
    /// Reads a Payload from the start, little-endian as ZCL requires. Reading past the end throws
    /// EndOfStreamException.
    /// </summary>
    public class PayloadReader
    {
        private readonly Payload payload;
        private int position;

        /// <summary>
        /// A reader positioned at the first byte.
        /// </summary>
        public PayloadReader(Payload payload)
        {
            this.payload = payload;
        }

        /// <summary>
        /// The number of bytes not yet read.
        /// </summary>
        public int Remaining
        {
            get { return payload.Count - position; }
        }

        /// <summary>
        /// Reads one byte.
        /// </summary>
        public byte ReadByte()
        {
            if (Remaining < 1)
            {
                throw new EndOfStreamException("Payload too short");
            }
            return payload.Bytes[position++];
        }

        /// <summary>
        /// Reads a 16-bit value.
        /// </summary>
        public ushort ReadUInt16()
        {
            return (ushort)ReadLittleEndian(2);
        }

        /// <summary>
        /// Reads a 32-bit value.
        /// </summary>
        public uint ReadUInt32()
        {
            return (uint)ReadLittleEndian(4);
        }

        /// <summary>
        /// Reads a 64-bit value.
        /// </summary>
        public ulong ReadUInt64()
        {
            return ReadLittleEndian(8);
        }

        /// <summary>
        /// Reads the given number of bytes.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                data[i] = ReadByte();
            }
            return data;
        }

        /// <summary>
        /// Reads a ZCL character string: a length byte, then that many ASCII characters.
        /// </summary>
        public string ReadCharString()
        {
            return Encoding.ASCII.GetString(ReadBytes(ReadByte()));
        }

        private ulong ReadLittleEndian(int size)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++)
            {
                value |= (ulong)ReadByte() << (8 * i);
            }
            return value;
        }
    }
}
