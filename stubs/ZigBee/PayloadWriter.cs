// Part of the stand-in for the ZigBee library: PayloadWriter, sequential little-endian writing.

using System.Text;

namespace ZigBee
{
    /// <summary>
    /// Appends to a Payload, little-endian as ZCL requires.
    /// </summary>
    public class PayloadWriter
    {
        private readonly Payload payload;

        /// <summary>
        /// A writer appending to the given payload.
        /// </summary>
        public PayloadWriter(Payload payload)
        {
            this.payload = payload;
        }

        /// <summary>
        /// Writes one byte.
        /// </summary>
        public void WriteByte(byte value)
        {
            payload.Bytes.Add(value);
        }

        /// <summary>
        /// Writes a 16-bit value.
        /// </summary>
        public void WriteUInt16(ushort value)
        {
            WriteLittleEndian(value, 2);
        }

        /// <summary>
        /// Writes a 32-bit value.
        /// </summary>
        public void WriteUInt32(uint value)
        {
            WriteLittleEndian(value, 4);
        }

        /// <summary>
        /// Writes a 64-bit value.
        /// </summary>
        public void WriteUInt64(ulong value)
        {
            WriteLittleEndian(value, 8);
        }

        /// <summary>
        /// Writes the given bytes.
        /// </summary>
        public void WriteBytes(byte[] data)
        {
            payload.Bytes.AddRange(data);
        }

        /// <summary>
        /// Writes a ZCL character string: a length byte, then the ASCII characters.
        /// </summary>
        public void WriteCharString(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            WriteByte((byte)data.Length);
            WriteBytes(data);
        }

        private void WriteLittleEndian(ulong value, int size)
        {
            for (int i = 0; i < size; i++)
            {
                WriteByte((byte)(value >> (8 * i)));
            }
        }
    }
}
