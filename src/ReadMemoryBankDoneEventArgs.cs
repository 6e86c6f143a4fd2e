/*
 * Result of a memory-bank read: the error code from ResultEventArgs plus, when data came back, the
 * node, the bank number, the address within the bank and the bytes read.
 */
namespace ZigbeeIoLib
{
    public class ReadMemoryBankDoneEventArgs : ResultEventArgs
    {
        /// <summary>
        /// Error-only form: Data and zigbeeAddress stay null, and both bank numbers stay 0.
        /// </summary>
        public ReadMemoryBankDoneEventArgs(Error error)
            : base(error)
        { }
        public ReadMemoryBankDoneEventArgs(Error error, ZigBeeNode zigbeeAddress, ushort memoryBank, ushort memoryBankAddress, byte[] data)
            : base(error)
        {

            Data = data;
            this.zigbeeAddress = zigbeeAddress;
            MemoryBank = memoryBank;
            MemoryBankAddress = memoryBankAddress;
        }
        public byte[] Data { get; set; }
        public ZigBeeNode zigbeeAddress { get; set; }
        public ushort MemoryBank { get; set; }
        public ushort MemoryBankAddress { get; set; }
        /// <summary>
        /// The base text comes first, followed by the four properties in constructor order.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}, Data: {1}, zigbeeAddress: {2}, MemoryBank: {3}, MemoryBankAddress: {4}", base.ToString(), Data, zigbeeAddress, MemoryBank, MemoryBankAddress);
        }
    }
}
