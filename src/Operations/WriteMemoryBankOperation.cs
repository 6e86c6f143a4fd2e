/*
 * Writes a byte payload into a memory bank on one node through a tunnelled ZCL request and reports
 * success or failure through a caller-supplied handler. A state machine drives the steps. Once the
 * base class connects, a broadcast resolves the node's IEEE address to a network address, a
 * match-descriptor query finds an endpoint with the tunnel profile and cluster, and the write
 * request is sent with a timer armed. A matching response, a failed step, a send error or a second
 * timeout concludes the operation, and OnCleanup then unsubscribes and delivers the result.
 */
using System;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.Proxies;
using ZigBee;
using ZigBee.Zcl.TunnelCluster;

namespace ZigbeeIoLib.Operations
{
    internal class WriteMemoryBankOperation : NetworkOperation
    {
        /// <summary>
        /// Each step's handler acts only while the state is the one it expects, so late or stray
        /// replies are ignored. Idle also marks the operation as concluded.
        /// </summary>
        enum State
        {
            Idle,
            ResolveNetworkAddress,
            FindDataTransferEndpoint,
            DeviceNetworkFound,
            MemoryBankWritten
        }

        const Byte IliMessageTunnelDataType = 0;
        const UInt16 MemoryBankWriteResponseOpCode = 0xBF0D;
        const Byte StatusSuccess = 0;
        /// <summary>
        /// Profile and cluster searched for by the match-descriptor query; TunnelEndpointId is the
        /// endpoint id passed with every send.
        /// </summary>
        const UInt16 TunnelProfileId = 0xC05F;
        const UInt16 TunnelClusterId = 0x1122;
        const Byte TunnelEndpointId = 0x14;

        readonly ZigBeeNode zigbeenode;
        readonly UInt16 targetBank;
        readonly UInt16 targetSubBank;
        readonly UInt16 targetAddress;
        readonly Byte[] targetPayload;

        State state;
        EventHandler<WriteMemoryBankDoneEventArgs> writeMemoryBankExecuted;
        Address deviceNetworkAddress;
        /// <summary>
        /// Sequence number of the latest write request; only a ZCL command carrying this number is
        /// treated as the reply.
        /// </summary>
        Byte sequenceNumber;
        /// <summary>
        /// Outcome recorded by ConcludeOperation or OnConnectFailure; OnCleanup reports success
        /// only when it is OperationCompleted.
        /// </summary>
        OperationEventType operationEventType;
        /// <summary>
        /// Allows exactly one resend after the first timeout.
        /// </summary>
        bool retry;

        public WriteMemoryBankOperation(IActionRunner actionRunner, IConnectionController connectionController,
                                   EventHandler<WriteMemoryBankDoneEventArgs> callback,
                                   ZigBeeNode node,
                                   UInt16 bank,
                                   UInt16 subbank,
                                   UInt16 address,
                                   Byte[] data)
            : base(actionRunner, connectionController, node.ExtendedPanId)
        {
            writeMemoryBankExecuted = callback;
            zigbeenode = node;
            state = State.Idle;
            targetBank = bank;
            targetSubBank = subbank;
            targetAddress = address;
            targetPayload = data;
        }

        protected override void OnInterrupt()
        {
        }

        protected override void OnCleanup()
        {
            state = State.Idle;
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived -= new EventHandler<ZclCommandReceivedEventArgs>(HandleZclCommandReceived);
            // The bank and sub-bank are packed into one 16-bit value with the bank in the high
            // byte: bank 2 with sub-bank 5 gives 0x0205.
            WriteMemoryBankDoneEventArgs e = new WriteMemoryBankDoneEventArgs(Error.ERR_OK, targetAddress, (UInt16)((targetBank << 8) + targetSubBank), zigbeenode, targetPayload);
            if (operationEventType != OperationEventType.OperationCompleted)
            {
                e.Errorcode = Error.ERR_FAILED;
            }
            writeMemoryBankExecuted.Invoke(this, e);
            writeMemoryBankExecuted = null;

            base.OnCleanup();
        }

        protected override void OnConnectSuccess()
        {
            // The subscription lasts until OnCleanup removes it; the handler filters incoming
            // commands by state and sequence number.
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived += new EventHandler<ZclCommandReceivedEventArgs>(HandleZclCommandReceived);
            // The address request is broadcast to devices that keep their receiver on when idle,
            // because the target's network address is not yet known.
            NwkAddressReq(Address.Broadcast(BroadcastMode.RxOnWhenIdle, 0), zigbeenode.IeeeAddress);
            state = State.ResolveNetworkAddress;
        }

        protected override void OnConnectFailure()
        {
            operationEventType = OperationEventType.OperationFailed;
        }

        private void HandleZclCommandReceived(object sender, ZclCommandReceivedEventArgs e)
        {
            if (state == State.DeviceNetworkFound && e.zclCommand.SequenceNumber == sequenceNumber)
            {
                // Any ZCL command with the request's sequence number stops the timer, and one that
                // is not a write response fails the operation.
                Timer.Stop(HandleZclTimeout);

                TransferData transferData = new TransferData(e.zclCommand);
                // The reply must be an ILI message tunnel carrying the memory-bank write response
                // opcode, and its status byte then decides success.
                if(transferData.dataType == IliMessageTunnelDataType &&
                   new ILIMessageTunnel(e.zclCommand).iliOpCode == MemoryBankWriteResponseOpCode)
                {
                    WriteMemoryBankResponse response = new WriteMemoryBankResponse(new ILIMessageTunnel(e.zclCommand));
                    if(response.Status == StatusSuccess)
                    {
                        state = State.MemoryBankWritten;
                        ConcludeOperation(OperationEventType.OperationCompleted);
                    }
                    else
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                }
                else
                {
                    ConcludeOperation(OperationEventType.OperationFailed);
                }
            }
        }

        private void NwkAddressRsp(object sender, ZdpAddressResponseCallbackEventArgs e)
        {
            switch (state)
            {
                case State.ResolveNetworkAddress:
                    if (e.Errorcode == Error.ERR_OK)
                    {
                        // The match-descriptor query is sent straight to the resolved short
                        // address and asks about that same address.
                        MatchDescReq(Address.Short(e.NetworkAddressRemoteDevice), e.NetworkAddressRemoteDevice, TunnelProfileId, TunnelClusterId);
                        state = State.FindDataTransferEndpoint;
                    }
                    else
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
                default:
                    break;
            }
        }

        private void MatchDescRsp(object sender, ZdpMatchDescriptorResponseCallbackEventArgs e)
        {
            if (state == State.FindDataTransferEndpoint)
            {
                if (e.Errorcode == Error.ERR_OK && e.MatchList.Count >= 1)
                {
                    // Only the first matching endpoint is used; the stored address combines the
                    // node's network address with that endpoint.
                    deviceNetworkAddress = Address.Short(e.NwkAddressOfInterest, e.MatchList[0]);
                    WriteMemoryBankRequest();
                    retry = true;
                    state = State.DeviceNetworkFound;
                }
                else
                {
                    ConcludeOperation(OperationEventType.OperationFailed);
                }
            }
        }

        /// <summary>
        /// The first timeout resends the request, which takes a fresh sequence number, so a late
        /// reply to the first attempt no longer matches. A second timeout fails the operation.
        /// </summary>
        private void HandleZclTimeout()
        {
            if (state == State.DeviceNetworkFound)
            {
                if(retry == true)
                {
                    WriteMemoryBankRequest();
                    retry = false;
                }
                else
                {
                    ConcludeOperation(OperationEventType.OperationFailed);                
                }
            }
        }

        /// <summary>
        /// A successful send status changes nothing; the operation keeps waiting for the response
        /// or the timer.
        /// </summary>
        private void ZclResultCallback(object sender, ZclResultCallbackEventArgs e)
        {
            if (e.zclStatus != ZigBee.Zcl.ZclStatus.Success)
            {
                ConcludeOperation(OperationEventType.OperationFailed);
            }
        }

        private void NwkAddressReq(Address destAddr, UInt64 ieeeAddrOfInterest)
        {
            ConnectionHandle.Dongle.Zdp.NwkAddrReq(destAddr, ieeeAddrOfInterest, ActionRunner.EventActionDelegate<ZdpAddressResponseCallbackEventArgs>(NwkAddressRsp));
        }

        private void MatchDescReq(Address destAddr, UInt16 nwkAddrOfInterest, UInt16 profileId, UInt16 clusterId)
        {
            ConnectionHandle.Dongle.Zdp.MatchDescReq(destAddr, nwkAddrOfInterest, profileId, clusterId, ActionRunner.EventActionDelegate<ZdpMatchDescriptorResponseCallbackEventArgs>(MatchDescRsp));
        }

        private void WriteMemoryBankRequest()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();
            Payload payload = new Payload(targetPayload);
            // Bank, sub-bank and address are narrowed to their low byte for the request, so
            // address 0x0123 is sent as 0x23.
            WriteMemoryBankRequest request = new WriteMemoryBankRequest(sequenceNumber, (Byte)targetBank, (Byte)targetSubBank, (Byte)targetAddress, payload);
            SendZclCommand(deviceNetworkAddress, request);
            Timer.Start(HandleZclTimeout,ZclTimeout);
        }

        /// <summary>
        /// Concludes at most once: the first call sets the state to Idle, and later calls return at
        /// once. The timer is stopped and the outcome recorded only while the completion handler is
        /// still set, which is before OnCleanup has run.
        /// </summary>
        private void ConcludeOperation(OperationEventType eventType)
        {
            if (state != State.Idle)
            {
                state = State.Idle;
                if (writeMemoryBankExecuted != null)
                {
                    Timer.Stop(HandleZclTimeout);
                    operationEventType = eventType;
                }
                OnOperationEvent(new OperationEventArgs(eventType));
            }
        }

        private void SendZclCommand(Address destAddr, ZigBee.Zcl.ZclCommand zclCommand)
        {
            ConnectionHandle.Dongle.Zcl.SendZclCommand(destAddr, TunnelEndpointId, zclCommand, ActionRunner.EventActionDelegate<ZclResultCallbackEventArgs>(ZclResultCallback));
        }
    }
}
