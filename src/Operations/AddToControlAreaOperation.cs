/*
 * Moves a ZigBee node into a control area by writing the profile's control area, heartbeat and
 * configuration group IDs to its commissioning cluster, then restarting it. Once connected, a
 * state machine takes four steps: broadcast a network address request for the node's IEEE address,
 * find its commissioning endpoint with a match descriptor request, write the three attributes,
 * then send RestartDevice. Every callback checks the current state, so replies that arrive in
 * another state are ignored. Failures and the final success both go through ConcludeOperation.
 * OnCleanup later reports ERR_OK or ERR_FAILED to the caller's callback and then drops it.
 */
using System;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.Proxies;
using ZigBee;
using ZigBee.Zcl;
using ZigBee.Zcl.CommissioningCluster;
using ZigBee.Zcl.Foundation;

namespace ZigbeeIoLib.Operations
{
    internal class AddToControlAreaOperation : NetworkOperation
    {
        /// <summary>
        /// Current step; it is Idle before the connection and after conclusion, which makes every
        /// handler ignore further events.
        /// </summary>
        private State state;
        private ControlAreaProfile controlAreaProfile;
        private ZigBeeNode zigBeeNode;
        private EventHandler<ResultEventArgs> addToControlAreaCallback;
        /// <summary>
        /// Outcome recorded by ConcludeOperation and read by OnCleanup; only OperationCompleted
        /// maps to ERR_OK.
        /// </summary>
        private OperationEventType operationEventType;
        private ushort deviceNetworkAddress;
        private byte targetCommissioningEndpoint;
        /// <summary>
        /// Sequence number of the last ZCL command sent; replies carrying any other number are
        /// ignored.
        /// </summary>
        private byte sequenceNumber;
        /// <summary>
        /// Allows one resend per ZCL step: it is set after the first send and cleared when a
        /// timeout triggers the resend, so a second timeout fails the operation.
        /// </summary>
        private bool retry;

        private enum State
        {
            Idle,
            ResolveNetworkAddress,
            FindEndpoint,
            WriteControlAreaAttributes,
            SendRestartDevice,
            Completed,
        }

        public AddToControlAreaOperation(IActionRunner actionRunner, IConnectionController connectionController,
            ZigBeeNode zigBeeNode, ControlAreaProfile controlAreaProfile, EventHandler<ResultEventArgs> callback)
            : base(actionRunner, connectionController, zigBeeNode.ExtendedPanId)
        {
            addToControlAreaCallback = callback;
            this.controlAreaProfile = controlAreaProfile;
            this.zigBeeNode = zigBeeNode;
            this.state = State.Idle;
        }

        #region NetworkOperation

        protected override void OnConnectSuccess()
        {
            // Subscribed before any request goes out so that ZCL replies are seen; OnCleanup
            // removes the subscription.
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived += HandleZclCommandReceived;

            // The node's short address is not yet known, so the request is broadcast to devices
            // whose receiver stays on when idle.
            NwkAddressReq(Address.Broadcast(BroadcastMode.RxOnWhenIdle), zigBeeNode.IeeeAddress);

            state = State.ResolveNetworkAddress;
        }

        protected override void OnConnectFailure()
        {
            // nothing to do here
        }

        protected override void OnInterrupt()
        {
        }

        protected override void OnCleanup()
        {
            state = State.Idle;
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived -= HandleZclCommandReceived;

            // The caller's callback is reported here, after the ZCL subscription is removed, not
            // in ConcludeOperation.
            if (operationEventType == OperationEventType.OperationCompleted)
            {
                addToControlAreaCallback(this, new ResultEventArgs(Error.ERR_OK));
            }
            else
            {
                addToControlAreaCallback(this, new ResultEventArgs(Error.ERR_FAILED));
            }

            // Cleared so the caller's callback is not kept alive, and so ConcludeOperation no
            // longer records an outcome or stops the timer.
            addToControlAreaCallback = null;
            base.OnCleanup();
        }

        #endregion

        private void NwkAddressRsp(object sender, ZdpAddressResponseCallbackEventArgs e)
        {
            switch (state)
            {
                case State.ResolveNetworkAddress:
                    // A failed lookup ends the operation; on success the node is asked, at its own
                    // short address, which endpoint supports the commissioning cluster.
                    if (e.Errorcode == Error.ERR_OK)
                    {
                        deviceNetworkAddress = e.NetworkAddressRemoteDevice;
                        MatchDescReq(Address.Short(deviceNetworkAddress),
                            deviceNetworkAddress,
                            ProfileidClsnpro,
                            (ushort)ZclClusterId.Commissioning);

                        state = State.FindEndpoint;
                    }
                    else
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
            }
        }

        private void MatchDescRsp(object sender, ZdpMatchDescriptorResponseCallbackEventArgs e)
        {
            switch (state)
            {
                case State.FindEndpoint:
                    // Only the first matching endpoint is used; an empty match list counts as
                    // failure.
                    if (e.Errorcode == Error.ERR_OK && e.MatchList.Count >= 1)
                    {
                        targetCommissioningEndpoint = e.MatchList[0];
                        WriteControlAreaConfigurationAttributes();
                        // The write has been sent once, so one retry remains for this step.
                        retry = true;
                        state = State.WriteControlAreaAttributes;
                    }
                    else
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
            }
        }

        private void ZclResultCallback(object sender, ZclResultCallbackEventArgs e)
        {
            switch (state)
            {
                case State.WriteControlAreaAttributes:
                case State.SendRestartDevice:
                    // Only a failed send ends the operation here; a successful send waits for the
                    // ZCL reply or the timeout.
                    if (e.zclStatus != ZclStatus.Success)
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
            }
        }

        private void HandleZclCommandReceived(object sender, ZclCommandReceivedEventArgs e)
        {
            switch (state)
            {
                case State.WriteControlAreaAttributes:
                    // Commands that are not a WriteAttributesResponse, or that answer another
                    // sequence number, leave the state unchanged.
                    WriteAttributesResponse writeResponseCommand = ZclCommand.As<WriteAttributesResponse>(e.zclCommand);
                    if (writeResponseCommand != null)
                    {
                        if (e.zclCommand.SequenceNumber == sequenceNumber)
                        {
                            // An empty attribute list is taken as success for all three writes;
                            // any listed record means a write failed.
                            if (writeResponseCommand.Attributes.Length == 0)
                            {
                                // reset device
                                SendRestartDevice();
                                // Gives the restart step a fresh retry budget.
                                retry = true;
                                state = State.SendRestartDevice;
                            }
                            else
                            {
                                // error: attribute write failed
                                ConcludeOperation(OperationEventType.OperationFailed);
                            }
                            break;
                        }
                    }
                    break;
                case State.SendRestartDevice:
                    RestartDeviceResponse restartDeviceResponse = ZclCommand.As<RestartDeviceResponse>(e.zclCommand);
                    if (restartDeviceResponse != null)
                    {
                        if (e.zclCommand.SequenceNumber == sequenceNumber)
                        {
                            // The restart reply's status decides the final outcome.
                            if (restartDeviceResponse.Status == ZclStatus.Success)
                            {
                                ConcludeOperation(OperationEventType.OperationCompleted);
                            }
                            else
                            {
                                // fail
                                ConcludeOperation(OperationEventType.OperationFailed);
                            }
                            break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Example: the write goes out with sequence number 5 and retry true. The first timeout
        /// resends it with a new number, say 6, and clears retry. A late reply to 5 is then
        /// ignored, and a second timeout fails the operation.
        /// </summary>
        private void HandleZclTimeout()
        {
            switch (state)
            {
                case State.WriteControlAreaAttributes:
                    if (retry)
                    {
                        WriteControlAreaConfigurationAttributes();
                        retry = false;
                    }
                    else
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
                case State.SendRestartDevice:
                    if (retry)
                    {
                        SendRestartDevice();
                        retry = false;
                    }
                    else
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
            }
        }

        private void NwkAddressReq(ZigBee.Address destAddr, ulong ieeeAddrOfInterest)
        {
            ConnectionHandle.Dongle.Zdp.NwkAddrReq(destAddr, ieeeAddrOfInterest,
                ActionRunner.EventActionDelegate<ZdpAddressResponseCallbackEventArgs>(NwkAddressRsp));
        }

        private void MatchDescReq(ZigBee.Address destAddr, ushort nwkAddrOfInterest, ushort profileId, ushort clusterId)
        {
            ConnectionHandle.Dongle.Zdp.MatchDescReq(destAddr, nwkAddrOfInterest, profileId, clusterId,
                ActionRunner.EventActionDelegate<ZdpMatchDescriptorResponseCallbackEventArgs>(MatchDescRsp));
        }

        private void SendZclCommand(ZigBee.Address destAddr, ZclCommand zclCommand)
        {
            // Commands go out from the local ZclEndpointUserControlMultione endpoint; the send
            // result comes back through ZclResultCallback.
            ConnectionHandle.Dongle.Zcl.SendZclCommand(destAddr, ZclEndpointUserControlMultione, zclCommand,
                ActionRunner.EventActionDelegate<ZclResultCallbackEventArgs>(ZclResultCallback));
        }

        private void WriteControlAreaConfigurationAttributes()
        {
            // A new number is taken for every send, resends included, so only replies to this
            // attempt match.
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();
            ZclCommand cmd = new WriteAttributes(sequenceNumber,
                new ZigBee.Zcl.Foundation.ZclAttribute[]
                {
                    new ControlAreaIdAttribute(controlAreaProfile.ControlAreaGroupId),
                    new HeartbeatIdAttribute(controlAreaProfile.HeartbeatGroupId),
                    new ConfigurationIdAttribute(controlAreaProfile.ConfigurationGroupId)
                });

            SendZclCommand(Address.Short(deviceNetworkAddress, targetCommissioningEndpoint), cmd);
            // Each send arms HandleZclTimeout, which resends or fails depending on retry.
            Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        private void SendRestartDevice()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();
            ZclCommand cmd = new RestartDevice(sequenceNumber,
                RestartDevice.StartupModeOption.RestartUsingCurrentParameterSet,
                RestartDevice.ImmediateOption.DeviceMustRestartImmediatelyAfterDelay,
                0, 0);

            SendZclCommand(Address.Short(deviceNetworkAddress, targetCommissioningEndpoint), cmd);
            Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        private void ConcludeOperation(OperationEventType eventType)
        {
            // Setting Idle first means only the first conclusion is acted on; later failures or
            // replies find the Idle state and do nothing.
            if (state != State.Idle)
            {
                state = State.Idle;

                if (addToControlAreaCallback != null)
                {
                    Timer.Stop(HandleZclTimeout);
                    operationEventType = eventType;
                }
                // The caller's callback is not invoked here; OnCleanup reports the recorded
                // outcome.
                OnOperationEvent(new OperationEventArgs(eventType));
            }
        }
    }
}
