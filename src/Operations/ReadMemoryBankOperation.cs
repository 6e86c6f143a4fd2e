/*
 * Reads a span of bytes from a memory bank on one ZigBee node in three request steps. First, a
 * network-address request for the node's IEEE address is broadcast. Next, a match-descriptor
 * request finds an endpoint serving the data transfer cluster. Finally, a tunneled read request is
 * sent to that endpoint. Each response handler checks the state set by the step before, so late or
 * out-of-order responses are dropped. ConcludeOperation stops the timer, records the outcome and
 * raises the operation event once; OnCleanup then passes the bytes and an error code to the
 * callback.
 */
using System;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.Proxies;
using ZigBee;
using ZigBee.Zcl;

using ZigBeeTunnelCluster = ZigBee.Zcl.TunnelCluster;

namespace ZigbeeIoLib.Operations
{
    /// <summary>
    /// Operation for reading memory banks
    /// </summary>
    internal class ReadMemoryBankOperation : NetworkOperation
    {
        private enum State
        {
            Idle,
            ResolveNetworkAddress,
            FindDataTransferEndpoint,
            DeviceNetworkFound,
            MemoryBankRead
        };

        private readonly ZigBeeNode zigbeenode;
        private readonly ushort targetBank;
        private readonly ushort targetSubBank;
        private readonly ushort targetAddress;
        private readonly byte lengthOfBank;
        /// <summary>
        /// Allocated at the requested length and filled only on success. The callback receives it
        /// either way, so on failure it holds zeros.
        /// </summary>
        private byte[] readData;
        private State state;
        private EventHandler<ReadMemoryBankDoneEventArgs> readMemoryBankExecuted;
        private Address deviceNetworkAddress;
        private byte sequenceNumber;
        /// <summary>
        /// Outcome recorded by ConcludeOperation or OnConnectFailure; OnCleanup turns anything but
        /// OperationCompleted into ERR_FAILED.
        /// </summary>
        private OperationEventType operationEventType;
        private bool retry;

        public ReadMemoryBankOperation(IActionRunner actionRunner, IConnectionController connectionController, EventHandler<ReadMemoryBankDoneEventArgs> callback, ZigBeeNode node, ushort bank, ushort subbank, ushort address, byte length) : base(actionRunner, connectionController, node.ExtendedPanId)
        {
            readMemoryBankExecuted = callback;
            zigbeenode = node;
            state = State.Idle;
            targetBank = bank;
            targetSubBank = subbank;
            targetAddress = address;
            lengthOfBank = length;
            readData = new byte[length];
        }

        protected override void OnInterrupt()
        {
        }

        protected override void OnCleanup()
        {
            state = State.Idle;
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived -= new
                EventHandler<ZclCommandReceivedEventArgs>(HandleZclCommandReceived);
            // Bank and sub-bank are packed into one value with the bank in the high byte: bank 2
            // and sub-bank 5 give 0x0205, which is 517.
            var args = new ReadMemoryBankDoneEventArgs(Error.ERR_OK, zigbeenode,  (ushort)((targetBank << 8) + targetSubBank), targetAddress ,readData);
            if (operationEventType != OperationEventType.OperationCompleted)
            {
                args.Errorcode = Error.ERR_FAILED;
            }

            readMemoryBankExecuted(this, args);
            readMemoryBankExecuted = null;
            base.OnCleanup();
        }

        protected override void OnConnectSuccess()
        {
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived += new
                EventHandler<ZclCommandReceivedEventArgs>(HandleZclCommandReceived);
            // The node's short address is not known in advance, so it is resolved from the IEEE
            // address by a broadcast to receivers that stay on when idle.
            NwkAddressReq(Address.Broadcast(BroadcastMode.RxOnWhenIdle), zigbeenode.IeeeAddress);
            state = State.ResolveNetworkAddress;
        }

        protected override void OnConnectFailure()
        {
            operationEventType = OperationEventType.OperationFailed;
        }

        private void HandleZclCommandReceived(object sender, ZclCommandReceivedEventArgs e)
        {
            // Tunnel traffic from other operations or stale replies arriving in any other state, and
            // commands without the request's sequence number, are discarded.
            if (state != State.DeviceNetworkFound || e.zclCommand.SequenceNumber != sequenceNumber) { return; }
            // A reply with the right sequence number ends the wait, whatever its content.
            Timer.Stop(new ZigBeeIoTimerCallback(HandleZclTimeout));
            var transferData = new ZigBeeTunnelCluster.TransferData(e.zclCommand);
            if (transferData.dataType == 0 && transferData.dataType != null)
            {
                var iliMessage = new ZigBeeTunnelCluster.ILIMessageTunnel(e.zclCommand);
                if (iliMessage.iliOpCode == 0xBF0E)
                {
                    //check for invalid memory bank request.....
                    ZigBeeTunnelCluster.ReadMemoryBankResponse zclCommand =
                        new ZigBeeTunnelCluster.ReadMemoryBankResponse(iliMessage);
                    // Success needs a read response with status 0 and exactly the requested number
                    // of bytes. Any other reply carrying the request's sequence number ends the
                    // operation as failed, without a resend.
                    if (zclCommand.Status == 0 && zclCommand.dataCount == lengthOfBank)
                    {
                        for (int i = 0; i < zclCommand.dataCount; i++)
                        {
                            readData[i] = zclCommand.Data[i];
                        }
                        state = State.MemoryBankRead;
                        ConcludeOperation(OperationEventType.OperationCompleted);
                        return;
                    }
                }
            }
            ConcludeOperation(OperationEventType.OperationFailed);
        }

        private void NwkAddressRsp(object sender, ZdpAddressResponseCallbackEventArgs e)
        {
            if (state != State.ResolveNetworkAddress)
                return;

            if (e.Errorcode == Error.ERR_OK)
            {
                // The match request is sent to the resolved device itself, asking which of its
                // endpoints support the data transfer cluster under this profile.
                MatchDescReq(Address.Short(e.NetworkAddressRemoteDevice), e.NetworkAddressRemoteDevice,
                    ProfileidClsnpro, (ushort)ZclClusterId.DataTransfer);
                state = State.FindDataTransferEndpoint;
            }
            else
            {
                ConcludeOperation(OperationEventType.OperationFailed);
            }
        }

        private void MatchDescRsp(object sender, ZdpMatchDescriptorResponseCallbackEventArgs e)
        {
            if (state != State.FindDataTransferEndpoint)
                return;

            if (e.Errorcode == Error.ERR_OK && e.MatchList.Count >= 1)
            {
                // Only the first matching endpoint is used; it is combined with the device's short
                // address to form the destination of the read request.
                deviceNetworkAddress = Address.Short(e.NwkAddressOfInterest, e.MatchList[0]);
                ReadMemoryBankRequest();
                retry = true;
                state = State.DeviceNetworkFound;
            }
            else
            {
                ConcludeOperation(OperationEventType.OperationFailed);
            }
        }

        private void HandleZclTimeout()
        {
            if (state != State.DeviceNetworkFound)
                return;

            // One resend follows the first timeout; the second timeout fails the read.
            if (retry)
            {
                ReadMemoryBankRequest();
                retry = false;
            }
            else
            {
                ConcludeOperation(OperationEventType.OperationFailed);
            }
        }

        private void ZclResultCallback(object sender, ZclResultCallbackEventArgs e)
        {
            // Any unsuccessful send result fails the operation, whatever its state; calls after it
            // has gone Idle have no effect.
            if (e.zclStatus != ZclStatus.Success)
            {
                ConcludeOperation(OperationEventType.OperationFailed);
            }
        }

        private void NwkAddressReq(Address destAddr, ulong ieeeAddrOfInterest)
        {
            ConnectionHandle.Dongle.Zdp.NwkAddrReq(destAddr, ieeeAddrOfInterest, ActionRunner.EventActionDelegate<ZdpAddressResponseCallbackEventArgs> (NwkAddressRsp));
        }

        private void MatchDescReq(Address destAddr, ushort nwkAddrOfInterest, ushort profileId, ushort clusterId)
        {
            ConnectionHandle.Dongle.Zdp.MatchDescReq(destAddr, nwkAddrOfInterest, profileId, clusterId, ActionRunner.EventActionDelegate<ZdpMatchDescriptorResponseCallbackEventArgs> (MatchDescRsp));
        }

        private void ReadMemoryBankRequest()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();
            // Bank, sub-bank and address are narrowed to bytes here, so only their low 8 bits are
            // sent: address 0x1234 goes out as 0x34.
            var zclCommand = new ZigBeeTunnelCluster.ReadMemoryBankRequest(sequenceNumber, (byte)targetBank, (byte) targetSubBank,
                (byte) targetAddress, lengthOfBank);
            SendZclCommand(deviceNetworkAddress, zclCommand);
            Timer.Start(new ZigBeeIoTimerCallback(HandleZclTimeout), ZclTimeout);
        }

        private void ConcludeOperation(OperationEventType eventType)
        {
            if (state != State.Idle)
            {
                state = State.Idle;
                // The timer is stopped and the outcome recorded only while a callback is still
                // pending. After OnCleanup has cleared the callback, only the event is raised.
                if (readMemoryBankExecuted != null)
                {
                    Timer.Stop(new ZigBeeIoTimerCallback(HandleZclTimeout));
                    operationEventType = eventType;
                }
                OnOperationEvent(new OperationEventArgs(eventType));
            }
        }

        private void SendZclCommand(Address destAddr, ZigBee.Zcl.ZclCommand zclCommand)
        {
            ConnectionHandle.Dongle.Zcl.SendZclCommand(destAddr, ZclEndpointUserControlMultione, zclCommand,
                ActionRunner.EventActionDelegate<ZclResultCallbackEventArgs>(ZclResultCallback));
        }
    }
}
