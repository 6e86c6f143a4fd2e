/*
 * Internal memory bank read and write starters that add a sub-bank argument. Each returns an Error
 * at once and reports completion through the callback.
 */
using System;

namespace ZigbeeIoLib.Operations
{
    internal interface IZigbeeMemoryBankOperations
    {
        Error ReadMemoryBank(ZigBeeNode node, ushort bank, ushort submemorybank, ushort address, byte length, EventHandler<ReadMemoryBankDoneEventArgs> callback);

        Error WriteMemoryBank(ZigBeeNode node, ushort bank, ushort submemorybank, ushort address, byte[] data, EventHandler<WriteMemoryBankDoneEventArgs> callback);
    }
}
