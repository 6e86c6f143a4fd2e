// Part of the dongle stand-in: what the device info and memory bank jobs ask of the nodes: the
// device count of the ControlAreaInformation cluster (Get Query Device Info is answered in
// Dongle.Discover.cs), and the memory bank reads and writes tunnelled through the DataTransfer
// cluster.
using System;
using System.Linq;
using ZigBee.Zcl;
using ZigBee.Zcl.ControlAreaInformationCluster;
using ZigBee.Zcl.TunnelCluster;

namespace DongleSimulator
{
    public partial class Dongle
    {
        /// <summary>Size of a memory bank, created on its first write.</summary>
        const int MemoryBankSize = 256;
        const byte MemoryOk = 0;
        const byte MemoryFailed = 1;

        partial void RegisterDeviceInfo()
        {
            OnZcl(GetDeviceCount);
            OnZcl(ReadMemoryBank);
            OnZcl(WriteMemoryBank);
        }

        /// <summary>A node with a control area answers with the number of nodes in it.</summary>
        void GetDeviceCount(Node node, ZclCommand frame, bool unicast)
        {
            if (node.ControlArea == 0 || ZclCommand.As<GetDeviceCount>(frame) == null)
            {
                return;
            }
            int count = Network.InNetwork(Pan).Count(n => n.ControlArea == node.ControlArea);
            ReplyZcl(node, frame, new GetDeviceCountResponse(frame.SequenceNumber, (byte)count), unicast);
        }

        /// <summary>
        /// Answers with the bytes held at the address of the bank (main bank in the high byte, sub
        /// bank in the low byte); a failed status for a bank never written or a read past its end.
        /// </summary>
        void ReadMemoryBank(Node node, ZclCommand frame, bool unicast)
        {
            var read = ZclCommand.As<ReadMemoryBankRequest>(frame);
            if (read == null || node.Memory == null)
            {
                return;
            }
            byte[] bank;
            ReadMemoryBankResponse response;
            if (node.Memory.TryGetValue((ushort)(read.Bank << 8 | read.SubBank), out bank) && read.MemoryAddress + read.Length <= bank.Length)
            {
                response = new ReadMemoryBankResponse(frame.SequenceNumber, MemoryOk, bank.Skip(read.MemoryAddress).Take(read.Length).ToArray());
            }
            else
            {
                response = new ReadMemoryBankResponse(frame.SequenceNumber, MemoryFailed, new byte[0]);
            }
            ReplyZcl(node, frame, response, unicast);
        }

        /// <summary>Stores the bytes at the address of the bank; a failed status for a write past its end.</summary>
        void WriteMemoryBank(Node node, ZclCommand frame, bool unicast)
        {
            var write = ZclCommand.As<WriteMemoryBankRequest>(frame);
            if (write == null || node.Memory == null)
            {
                return;
            }
            byte status = MemoryFailed;
            if (write.MemoryAddress + write.Data.Length <= MemoryBankSize)
            {
                var number = (ushort)(write.Bank << 8 | write.SubBank);
                byte[] bank;
                if (!node.Memory.TryGetValue(number, out bank))
                {
                    bank = node.Memory[number] = new byte[MemoryBankSize];
                }
                Array.Copy(write.Data, 0, bank, write.MemoryAddress, write.Data.Length);
                status = MemoryOk;
            }
            ReplyZcl(node, frame, new WriteMemoryBankResponse(frame.SequenceNumber, status), unicast);
        }
    }
}
