/*
 * Splits a 16-bit memory bank number into a main and a sub bank byte and starts a read or write
 * through the memory bank operations object. Each start goes through CallSafeOperationStart with
 * the completion callback, and the operations object also receives that callback. The callbacks
 * pass their results on by raising ReadMemoryBankDone or WriteMemoryBankDone through
 * BeginAsyncEventHandlerInvoke.
 */
using System;

using ZigbeeIoLib.Operations;

namespace ZigbeeIoLib.MemoryBank
{
    internal class ZigbeeMemoryBank : InterfacePort, IZigbeeMemoryBank
    {
        readonly IZigbeeMemoryBankOperations _memoryBankOperations;

        public event EventHandler<ReadMemoryBankDoneEventArgs> ReadMemoryBankDone;
        public event EventHandler<WriteMemoryBankDoneEventArgs> WriteMemoryBankDone;

        public ZigbeeMemoryBank(IZigbeeMemoryBankOperations memoryBankOperations)
        {
            _memoryBankOperations = memoryBankOperations;
        }

        /// <summary>
        /// This is an explicit interface implementation, so reads are reachable only through an
        /// IZigbeeMemoryBank reference. WriteMemoryBank, by contrast, is public.
        /// </summary>
        void IZigbeeMemoryBank.ReadMemoryBank(ZigBeeNode zigbeeAddress, ushort memoryBank, ushort memoryBankAddress, byte length)
        {
            // The high byte is the main bank and the low byte the sub bank. For example, 0x1203
            // gives main 0x12 and sub 0x03.
            var subMemoryBank = (byte)(0x00FF & memoryBank);
            var mainMemoryBank = (byte)(memoryBank >> 8);

            CallSafeOperationStart<ReadMemoryBankDoneEventArgs>(
                () => _memoryBankOperations.ReadMemoryBank(zigbeeAddress, mainMemoryBank, subMemoryBank, memoryBankAddress, length, OnMemoryReadCallback),
                OnMemoryReadCallback);
        }

        public void WriteMemoryBank(ZigBeeNode zigbeeAddress, ushort memoryBank, ushort memoryBankAddress, byte[] data)
        {
            var subMemoryBank = (byte)(0x00FF & memoryBank);
            var mainMemoryBank = (byte)(memoryBank >> 8);

            CallSafeOperationStart<WriteMemoryBankDoneEventArgs>(
                () => _memoryBankOperations.WriteMemoryBank(zigbeeAddress, mainMemoryBank, subMemoryBank, memoryBankAddress, data, OnMemoryWriteCallback),
                OnMemoryWriteCallback);
        }

        void OnMemoryReadCallback(object sender, ReadMemoryBankDoneEventArgs e)
        {
            // The delegate is copied to a local first, so a handler removed between the null check
            // and the call cannot leave a null delegate to invoke.
            var tmpReadMemoryBankDone = ReadMemoryBankDone;
            if (tmpReadMemoryBankDone != null)
            {
                BeginAsyncEventHandlerInvoke(tmpReadMemoryBankDone, e);
            }
        }

        void OnMemoryWriteCallback(object sender, WriteMemoryBankDoneEventArgs e)
        {
            var tmpWriteMemoryBankDone = WriteMemoryBankDone;
            if (tmpWriteMemoryBankDone != null)
            {
                BeginAsyncEventHandlerInvoke(tmpWriteMemoryBankDone, e);
            }
        }
    }
}
