/*
 * Result codes plus the public memory bank API, which reads or writes at a bank address on a node
 * and reports the outcome through completion events.
 */
using System;

namespace ZigbeeIoLib
{
    /// <summary>
    /// ERR_OK is 0 and the rest follow in order up to ERR_BAD_STATE at 4; parsed result bytes are
    /// cast straight to these values.
    /// </summary>
    public enum Error : int
    {
        ERR_OK = 0,      /* Success */
        ERR_BUSY,        /* Try a again later */
        ERR_FAILED,      /* Please retry */
        ERR_TIMEOUT,     /* Command did not receive response in time */
        ERR_BAD_STATE
    };

	public interface IZigbeeMemoryBank
	{
        void ReadMemoryBank(ZigBeeNode zigbeeAddress, ushort memoryBank, ushort memoryBankAddress, byte length);

        void WriteMemoryBank(ZigBeeNode zigbeeAddress, ushort memoryBank, ushort memoryBankAddress, byte[] data);

        event EventHandler<ReadMemoryBankDoneEventArgs> ReadMemoryBankDone;

        event EventHandler<WriteMemoryBankDoneEventArgs> WriteMemoryBankDone;
	}

    public class WriteMemoryBankDoneEventArgs: ResultEventArgs
    {
        /// <summary>
        /// Error-only form: Data and zigbeeAddress stay null and both ushort fields stay 0.
        /// </summary>
        public WriteMemoryBankDoneEventArgs(Error error)
            : base(error)
        {
        }

        /// <summary>
        /// Argument order here is address, bank, node, data, unlike WriteMemoryBank's node, bank,
        /// address, data; Data keeps the caller's array reference.
        /// </summary>
        public WriteMemoryBankDoneEventArgs(Error error, ushort memoryBankAddress, ushort memoryBank, ZigBeeNode zigbeeAddress, byte[] data)
            : base(error)
        {
            MemoryBankAddress = memoryBankAddress;
            MemoryBank = memoryBank;
            this.zigbeeAddress = zigbeeAddress;
            Data = data;
        }

        public byte[] Data { get; set; }
        public ZigBeeNode zigbeeAddress { get; set; }
        public ushort MemoryBank { get; set; }
        public ushort MemoryBankAddress { get; set; }
    }
}
