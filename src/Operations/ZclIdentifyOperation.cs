/*
 * Sends a ZCL Identify command, first once to a group or broadcast address and then to each
 * reachable node in the unicast dispatch list. The broadcast phase can end the operation early: a
 * non-success ZCL result fails it, while a timer expiry starts the unicast phase. For each node,
 * the code resolves the network address from the IEEE address, finds an endpoint that supports the
 * Identify cluster, then sends Identify to that endpoint. A node that fails a step or has an
 * unhandled timeout is skipped. The state field filters late callbacks, and ConcludeOperation
 * records the outcome that OnCleanup reports through the callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.Proxies;
using ZigBee;
using ZigBee.Zcl;
using ZigBee.Zcl.IdentifyCluster;
using ZigbeeIoLib.Actions;

namespace ZigbeeIoLib.Operations
{
    /// <summary>
    /// Send an Identify ZCL command to an address group, or to each node of a unicast dispatch list.
    /// </summary>
    internal class ZclIdentifyOperation : NetworkOperation
    {
        private enum State
        {
            Idle,
            ZclIdentifying,
            ResolveNetworkAddress,
            FindEndpoint,
            SendUnicastIdentify,
        };

        private readonly ushort? identifyTimeout;
        private readonly ushort? groupId;
        private readonly IEnumerable<ControlAreaNode> unicastDispatchList;
        private IEnumerator<ControlAreaNode> currentUnicastDispatch;

        private OperationEventType operationEventType;
        private EventHandler<ResultEventArgs> identifiedCallback;
        private State state;
        private byte sequenceNumber;

        public ZclIdentifyOperation(IActionRunner actionRunner, IConnectionController connectionController, ulong extPanId, ushort? groupId, IEnumerable<ControlAreaNode> unicastDispatchList, ushort? identifyTimeout, EventHandler<ResultEventArgs> callback)
            :
            base(actionRunner, connectionController, extPanId)
        {
            this.groupId = groupId;
            this.unicastDispatchList = unicastDispatchList;
            // A null timeout becomes 0xffff, so every Identify command sent by this operation
            // carries an explicit timeout value.
            this.identifyTimeout = identifyTimeout ?? 0xffff;
            this.identifiedCallback = callback;
            this.state = State.Idle;
        }

        protected override void OnInterrupt()
        {
        }

        protected override void OnConnectSuccess()
        {
            var identifyAddress = groupId.HasValue
                ? Address.Group(groupId.Value)
                : Address.Broadcast(BroadcastMode.AllDevices, 255);
            // Group 0 skips the group send and goes straight to unicasts. The state is set first
            // so that ConcludeOperation, which ignores calls while the state is Idle, still fires
            // when the dispatch list is null or empty.
            if (identifyAddress.AddressingMode == AddressingMode.Group && identifyAddress.Target == 0)
            {
                state = State.ZclIdentifying;
                StartUnicastDispatches();
            }
            else
            {
                ZclIdentify(identifyAddress);
                state = State.ZclIdentifying;
            }
        }

        protected override void OnConnectFailure()
        {
        }

        protected override void OnCleanup()
        {
            state = State.Idle;
            // The callback gets ERR_OK only when ConcludeOperation recorded OperationCompleted.
            // Any other recorded event type is reported as ERR_FAILED.
            var result = operationEventType == OperationEventType.OperationCompleted
                ? new ResultEventArgs(Error.ERR_OK)
                : new ResultEventArgs(Error.ERR_FAILED);
            identifiedCallback(this, result);
            // The callback is cleared after its single call. ConcludeOperation checks it before
            // stopping the timer and recording the event type.
            identifiedCallback = null;
            
            base.OnCleanup();
        }

        private void NwkAddressRsp(object sender, ZdpAddressResponseCallbackEventArgs e)
        {
            // The state guard discards address responses that arrive in any other state, so they
            // cannot advance the dispatch sequence.
            if (state == State.ResolveNetworkAddress)
            {
                if (e.Errorcode == Error.ERR_OK) {
                    // We should get a match descriptor request next 
                    ushort networkAddress = e.NetworkAddressRemoteDevice;
                    // The resolved device is asked which of its endpoints support the Identify
                    // cluster under the ProfileidClsnpro profile.
                    MatchDescReq(Address.Short(networkAddress), networkAddress, ProfileidClsnpro, (ushort)ZclClusterId.Identify);
                    state = State.FindEndpoint;
                }
                else {
                    // A node whose address cannot be resolved is skipped.
                    NextDispatch();
                }
            }
        }

        private void MatchDescRsp(object sender, ZdpMatchDescriptorResponseCallbackEventArgs e)
        {
            if (state == State.FindEndpoint)
            {
                // Only the first matching endpoint gets the command. For example, if the match
                // list is [3, 7], Identify is sent only to endpoint 3.
                if (e.Errorcode == Error.ERR_OK && e.MatchList.Count >= 1)
                {
                    ZigBee.Address identifyAddress = ZigBee.Address.Short(e.NwkAddressOfInterest, e.MatchList[0]);
                    ZclIdentify(identifyAddress);
                    state = State.SendUnicastIdentify;
                }
                else
                {
                    // Set before NextDispatch, so the Idle it leaves on concluding the operation
                    // stays.
                    state = State.ResolveNetworkAddress;
                    // Move onto next node
                    NextDispatch();
                }
            }
        }

        private void ZclResultCallback(object sender, ZclResultCallbackEventArgs e)
        {
            // Only a non-success status during the group or broadcast send fails the whole
            // operation. Unicast results are ignored here, and unicast progress is driven by the
            // timeout.
            if (state == State.ZclIdentifying && e.zclStatus != ZclStatus.Success)
            {
                ConcludeOperation(OperationEventType.OperationFailed);
            }
        }

        private void HandleZclTimeout()
        {
            switch (state)
            {
                // When the broadcast or group wait expires without a failure, the unicast list is
                // still processed.
                case State.ZclIdentifying:
                    StartUnicastDispatches();
                    break;
                // The unicast wait has ended, so the code moves to the next node whether or not
                // this one identified.
                case State.SendUnicastIdentify:
                    state = State.ResolveNetworkAddress;
                    NextDispatch();
                    break;
            }
        }

        private void NextDispatch()
        {
            // Proceed to next potential destination
            while (currentUnicastDispatch.MoveNext())
            {
                if (currentUnicastDispatch.Current != null)
                {
                    // The IEEE address is resolved by broadcasting to receivers that stay on when
                    // idle. Null list entries are skipped by the loop.
                    NwkAddressReq(Address.Broadcast(BroadcastMode.RxOnWhenIdle, 0),
                                  currentUnicastDispatch.Current.ZigBeeNode.IeeeAddress);
                    state = State.ResolveNetworkAddress;
                    return;
                }
            }
            // No more left -- conclude operation
            ConcludeOperation(OperationEventType.OperationCompleted);
        }

        private void NwkAddressReq(Address destAddr, ulong ieeeAddrOfInterest)
        {
            ConnectionHandle.Dongle.Zdp.NwkAddrReq(destAddr, ieeeAddrOfInterest, ActionRunner.EventActionDelegate<ZdpAddressResponseCallbackEventArgs>(new EventHandler<ZdpAddressResponseCallbackEventArgs>(NwkAddressRsp)));
        }

        private void MatchDescReq(Address destAddr, ushort nwkAddrOfInterest, ushort profileId, ushort clusterId)
        {
            ConnectionHandle.Dongle.Zdp.MatchDescReq(destAddr, nwkAddrOfInterest, profileId, clusterId, ActionRunner.EventActionDelegate<ZdpMatchDescriptorResponseCallbackEventArgs>(MatchDescRsp));
        }

        private void SendZclCommand(Address destAddr, ZclCommand zclCommand)
        {
            ConnectionHandle.Dongle.Zcl.SendZclCommand(destAddr, ZclEndpointUserControlMultione, zclCommand, ActionRunner.EventActionDelegate<ZclResultCallbackEventArgs>(ZclResultCallback));
            // The delay depends on the addressing mode: Short addresses wait UnicastDelay, while
            // group and broadcast addresses wait BroadcastDelay. This timer is the only path that
            // advances a successful send.
            Timer.Start(HandleZclTimeout, destAddr.AddressingMode == AddressingMode.Short ? UnicastDelay : BroadcastDelay);
        }

        private void ZclIdentify(Address destAddress)
        {
            // construct sequence number and return it
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();
            // With default responses disabled except on error, a device replies only when
            // something goes wrong, so success is detected only when the timer runs out.
            ZclCommand cmd = new ZigBee.Zcl.IdentifyCluster.Identify(ZclDisableDefaultResponse.OnlyOnError, sequenceNumber, identifyTimeout);
            SendZclCommand(destAddress, cmd);
        }

        private void StartUnicastDispatches()
        {
            if (unicastDispatchList != null)
            {
                // Each start takes a fresh enumerator, so dispatch always begins at the first node
                // in the list.
                currentUnicastDispatch = unicastDispatchList.GetEnumerator();
                // Set before NextDispatch, which then sets its own state or concludes.
                state = State.ResolveNetworkAddress;
                NextDispatch();
            }
            else
            {
                // No unicast dispatches; conclude operation
                ConcludeOperation(OperationEventType.OperationCompleted);
            }
        }

        private void ConcludeOperation(OperationEventType eventType)
        {
            // The Idle guard makes the conclusion happen at most once, and any later calls do
            // nothing.
            if (state != State.Idle)
            {
                state = State.Idle;
                if (identifiedCallback != null)
                {
                    Timer.Stop(HandleZclTimeout);
                    this.operationEventType = eventType;
                }
                OnOperationEvent(new OperationEventArgs(eventType));
            }
        }
    }
}
