/*
 * Links one device by its IEEE address, then configures it through the commissioning cluster, and
 * reports ERR_OK or ERR_FAILED to the caller's callback. Once the base class reports a connection,
 * asynchronous steps run in turn: the dongle's commissioning link yields the device's short
 * address, a match descriptor request finds its commissioning endpoint, the three control area
 * group ids are written, and a restart command ends the chain. The state field gates every
 * handler, so a reply is acted on only in the step that expects it. ConcludeOperation is the one
 * place the outcome is recorded for OnCleanup.
 */
namespace ZigbeeIoLib.Operations
{
    using System;
    using ConnectionController;
    using Actions;
    using Proxies;
    using ZigBee;
    using ZigBee.Zcl;
    using ZigBee.Zcl.CommissioningCluster;
    using ZigBee.Zcl.Foundation;

    internal class LinkDeviceOperation : NetworkOperation
    {
        /// <summary>
        /// Set to null in OnCleanup once the result has been delivered; ConcludeOperation records
        /// an outcome only while it is still set.
        /// </summary>
        private EventHandler<ResultEventArgs> deviceLinkedCallback;
        private ulong deviceIeeeAddress;
        private ushort deviceNetworkAddress;
        private ControlAreaProfile controlAreaProfile;
        /// <summary>
        /// Set only by ConcludeOperation; OnCleanup turns OperationCompleted into ERR_OK and any
        /// other value, including the default when nothing concluded, into ERR_FAILED.
        /// </summary>
        private OperationEventType operationEventType;

        private byte commissioningEndpoint;
        /// <summary>
        /// Sequence number of the latest ZCL command sent; replies with any other number, such as a
        /// late reply to the attempt before a retry, are ignored.
        /// </summary>
        private byte sequenceNumber;
        private State state;
        /// <summary>
        /// Allows one resend per ZCL step: set after the first send of a step and cleared when the
        /// timeout handler resends, so a second timeout fails the operation.
        /// </summary>
        private bool retry;

        public LinkDeviceOperation(IActionRunner actionRunner, IConnectionController connectionController, ulong extendedPanId, ulong deviceIeeeAddress, ControlAreaProfile controlAreaProfile, EventHandler<ResultEventArgs> callback)
            : base(actionRunner, connectionController, extendedPanId)
        {
            this.deviceIeeeAddress = deviceIeeeAddress;
            this.deviceLinkedCallback = callback;
            this.controlAreaProfile = controlAreaProfile;

            state = State.Idle;
        }

        protected override void OnConnectSuccess()
        {
            // ZCL reply commands arrive through this event, not through the send callback, which
            // carries only a status; the handler is removed in OnCleanup.
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived += HandleZclCommandReceived;

            LinkDevice(deviceIeeeAddress);
            state = State.LinkDevice;
        }

        protected override void OnConnectFailure()
        {
        }

        protected override void OnInterrupt()
        {
        }

        /// <summary>
        /// Setting Idle first makes the state-gated handlers ignore replies that arrive after
        /// cleanup. The callback receives ERR_OK only when ConcludeOperation recorded
        /// OperationCompleted; every other run reports ERR_FAILED.
        /// </summary>
        protected override void OnCleanup()
        {
            state = State.Idle;
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived -= HandleZclCommandReceived;
             
            if (operationEventType == OperationEventType.OperationCompleted)
            {
                deviceLinkedCallback(this, new ResultEventArgs(Error.ERR_OK));
            }
            else
            {
                deviceLinkedCallback(this, new ResultEventArgs(Error.ERR_FAILED));
            }
            
            deviceLinkedCallback = null;

            base.OnCleanup();
        }

        /// <summary>
        /// On success the short address from the link result is both the destination and the
        /// address of interest of the match descriptor request, so the device itself is asked which
        /// endpoint serves the commissioning cluster. Any error code ends the operation.
        /// </summary>
        private void LinkDeviceDone(object sender, DeviceLinkedEventArgs e)
        {
            if (state == State.LinkDevice)
            {
                if (e.Errorcode == Error.ERR_OK)
                {
                    this.deviceNetworkAddress = e.networkAddress;

                    this.MatchDescReq(
                        ZigBee.Address.Short(this.deviceNetworkAddress),
                        this.deviceNetworkAddress,
                        ProfileidClsnpro,
                        (ushort)ZclClusterId.Commissioning);

                    state = State.FindCommissioingEndpoint;
                }
                else
                {
                    ConcludeOperation(OperationEventType.OperationFailed);
                }
            }
        }

        /// <summary>
        /// Only the first matching endpoint is used: a match list of 8 and 11 makes 8 the
        /// commissioning endpoint. An error or an empty list fails the operation.
        /// </summary>
        private void MatchDescRsp(object sender, ZdpMatchDescriptorResponseCallbackEventArgs e)
        {
            if (state == State.FindCommissioingEndpoint)
            {
                if ((e.Errorcode == Error.ERR_OK) && (e.MatchList.Count >= 1))
                {
                    this.commissioningEndpoint = e.MatchList[0];

                    this.WriteControlAreaAttributes();
                    retry = true;
                    
                    state = State.WriteControlAreaAttributes;
                }
                else
                {
                    ConcludeOperation(OperationEventType.OperationFailed);
                }
            }
        }

        /// <summary>
        /// Only a non-success send status acts here, and it fails the operation; a successful send
        /// waits for the reply command or the timeout.
        /// </summary>
        private void ZclResultCallback(object sender, ZclResultCallbackEventArgs e)
        {
            if ((state == State.WriteControlAreaAttributes) || (state == State.SendRestartDevice))
            {
                if (e.zclStatus != ZclStatus.Success)
                {
                    ConcludeOperation(OperationEventType.OperationFailed);
                }
            }
        }

        private void HandleZclCommandReceived(object sender, ZclCommandReceivedEventArgs e)
        {
            switch (state)
            {
                case State.WriteControlAreaAttributes:
                    WriteAttributesResponse writeAttributesResponse = ZigBee.Zcl.ZclCommand.As<WriteAttributesResponse>(e.zclCommand);
                    
                    // A write attributes response with no attribute records is taken as every
                    // write accepted, and the restart follows; any returned record fails the
                    // operation.
                    if ((writeAttributesResponse != null) && (e.zclCommand.SequenceNumber == sequenceNumber))
                    {
                        if (writeAttributesResponse.Attributes.Length == 0)
                        {
                            SendRestartDevice();
                            retry = true;

                            state = State.SendRestartDevice;
                        }
                        else
                        {
                            ConcludeOperation(OperationEventType.OperationFailed);
                        }
                    }
                    break;

                case State.SendRestartDevice:
                    RestartDeviceResponse restartDeviceResponse = ZigBee.Zcl.ZclCommand.As<RestartDeviceResponse>(e.zclCommand);

                    if ((restartDeviceResponse != null) && (e.zclCommand.SequenceNumber == sequenceNumber) )
                    {
                        // Only a Success status in the restart reply completes the operation.
                        if (restartDeviceResponse.Status == ZclStatus.Success)
                        {
                            ConcludeOperation(OperationEventType.OperationCompleted);
                        }
                        else
                        {
                            ConcludeOperation(OperationEventType.OperationFailed);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs when the timer started by the last send fires. While retry is still set, it resends
        /// the same step once under a new sequence number; otherwise it fails the operation. Other
        /// states are ignored.
        /// </summary>
        private void HandleZclTimeout()
        {
            switch (state)
            {
                case State.WriteControlAreaAttributes:
                    if (retry)
                    {
                        WriteControlAreaAttributes();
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

        /// <summary>
        /// Takes a new sequence number so a reply to an earlier attempt cannot match, sends the
        /// three group ids from the profile to the commissioning endpoint and arms the reply timer.
        /// </summary>
        private void WriteControlAreaAttributes()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();

            ZigBee.Zcl.ZclCommand writeAttributes = new WriteAttributes(sequenceNumber,
                new ZclAttribute[] 
                {      
                    new ControlAreaIdAttribute(controlAreaProfile.ControlAreaGroupId),
                    new HeartbeatIdAttribute(controlAreaProfile.HeartbeatGroupId),
                    new ConfigurationIdAttribute(controlAreaProfile.ConfigurationGroupId) 
                });

            SendZclCommand(
               ZigBee.Address.Short(deviceNetworkAddress, commissioningEndpoint),
               writeAttributes);

            Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        /// <summary>
        /// Asks the device to restart with its current parameter set, using the same sequence
        /// number and timer pattern as the attribute write.
        /// </summary>
        private void SendRestartDevice()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();

            ZigBee.Zcl.ZclCommand restartDevice = new RestartDevice(sequenceNumber,
                RestartDevice.StartupModeOption.RestartUsingCurrentParameterSet,
                RestartDevice.ImmediateOption.DeviceMustRestartImmediatelyAfterDelay,
                0,
                0);
            
            SendZclCommand(
               ZigBee.Address.Short(deviceNetworkAddress, commissioningEndpoint),
               restartDevice);
            
            Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        private void LinkDevice(ulong deviceIeeeAddress)
        {
            ConnectionHandle.Dongle.Commissioning.LinkDevice(deviceIeeeAddress, ActionRunner.EventActionDelegate<DeviceLinkedEventArgs>(LinkDeviceDone));
        }

        private void MatchDescReq(ZigBee.Address destAddr, ushort nwkAddrOfInterest, ushort profileId, ushort clusterId)
        {
            ConnectionHandle.Dongle.Zdp.MatchDescReq(destAddr, nwkAddrOfInterest, profileId, clusterId, ActionRunner.EventActionDelegate<ZdpMatchDescriptorResponseCallbackEventArgs>(MatchDescRsp));
        }

        private void SendZclCommand(ZigBee.Address destAddr, ZigBee.Zcl.ZclCommand zclCommand)
        {
            ConnectionHandle.Dongle.Zcl.SendZclCommand(destAddr, ZclEndpointUserControlMultione, zclCommand, ActionRunner.EventActionDelegate<ZclResultCallbackEventArgs>(ZclResultCallback));
        }

        /// <summary>
        /// The Idle check lets only the first conclusion count, so later failures from stray
        /// replies or timeouts are dropped. The first one stops the reply timer, records the
        /// outcome for OnCleanup and raises the operation event.
        /// </summary>
        private void ConcludeOperation(OperationEventType eventType)
        {
            if (state != State.Idle)
            {
                state = State.Idle;

                if (deviceLinkedCallback != null)
                {
                    Timer.Stop(HandleZclTimeout);
                    operationEventType = eventType;
                }

                OnOperationEvent(new OperationEventArgs(eventType));
            }
        }

        /// <summary>
        /// Steps in the order they are entered; Idle is both the starting state and the state after
        /// any conclusion.
        /// </summary>
        private enum State
        {
            Idle,
            LinkDevice,
            FindCommissioingEndpoint,
            WriteControlAreaAttributes,
            SendRestartDevice,
            Completed
        }
    }
}
