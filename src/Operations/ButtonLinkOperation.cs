/*
 * Runs dongle button-link commissioning as a state machine. After connecting, it opens button-link
 * for a period, or closes it at once in stop mode. For each device the dongle reports, it finds
 * the commissioning endpoint, writes the control area, heartbeat and configuration group IDs, then
 * restarts the device. Dongle callbacks are wrapped with the action runner's EventActionDelegate,
 * so handlers run as queued actions. After each device, evaluateStartStopButtonLink reopens
 * button-link while the period lasts and closes it once linkPeriodExpired is set. A stop result
 * with button-link stopped completes the operation, and cleanup reports the final result.
 */
using System;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.Proxies;
using ZigBee;
using ZigBee.Zcl;
using ZigBee.Zcl.Foundation;
using ZigBee.Zcl.CommissioningCluster;

namespace ZigbeeIoLib.Operations
{
    internal class ButtonLinkOperation: NetworkOperation
    {
        /// <summary>
        /// Each state says which reply the operation is waiting for; handlers ignore replies that
        /// don't match the current state.
        /// </summary>
        enum State
        {
            Idle,
            StartButtonLinkDevice,
            StopButtonLinkDevice,
            FindCommissioingEndpoint,
            WriteControlAreaAttributes,
            SendRestartDevice,
        }

        private EventHandler<DeviceButtonLinkedEventArgs> deviceButtonLinkedCallback;
        private ulong deviceIeeeAddress;
        private uint linkPeriod;
        private ushort deviceNetworkAddress;
        private ControlAreaProfile controlAreaProfile;
        private OperationEventType operationEventType;

        /* state machine */
        private State state;
        /// <summary>
        /// Set from the first entry of the match descriptor response; it is the target endpoint for
        /// both ZCL commands.
        /// </summary>
        private byte commissioningEndpoint;
        /// <summary>
        /// Holds the sequence number of the last ZCL command sent, so replies to other commands are
        /// not taken for ours.
        /// </summary>
        private byte sequenceNumber;
        /// <summary>
        /// Allows one second attempt per step: a second match request with the ZLL profile, or a
        /// resend of the write or restart after a timeout.
        /// </summary>
        private bool retry;
        private bool startButtonLink;
        /// <summary>
        /// Copied from the dongle's button-link result; OnCleanup reports it, and in stop mode a
        /// true value ends the operation.
        /// </summary>
        private bool buttonLinkStopped;
        /// <summary>
        /// Set by the period timer, an interrupt or a start in stop mode. Checked after each device
        /// to decide whether to reopen or close button-link.
        /// </summary>
        private bool linkPeriodExpired;

        public ButtonLinkOperation(IActionRunner actionRunner, IConnectionController connectionController, bool startButtonLink, ulong extendedPanId, uint linkPeriod, ControlAreaProfile controlAreaProfile, EventHandler<DeviceButtonLinkedEventArgs> callback)
            : base(actionRunner, connectionController, extendedPanId)
        {
            this.startButtonLink = startButtonLink;
            this.linkPeriod = linkPeriod;
            deviceButtonLinkedCallback = callback;
            this.controlAreaProfile = controlAreaProfile;
            this.state = State.Idle;
        }

        protected override void OnConnectSuccess()
        {
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived += HandleZclCommandReceived;

            if(startButtonLink && !linkPeriodExpired)
            {
                StartButtonLink();

                // The period is in seconds and the timer takes milliseconds, capped at
                // int.MaxValue: 30 gives 30000, while 3000000 gives 3000000000, which is cut to
                // 2147483647.
                Timer.Start(ButtonLinkPeriodTimerElapsed, (int)Math.Min(linkPeriod * 1000UL, int.MaxValue));
                state = State.StartButtonLinkDevice;
            }
            else
            {
                // No link period runs in stop mode, so a device that the stop result reports is
                // followed by closing button-link, not by reopening it.
                linkPeriodExpired = true;
                StopButtonLink();
                state = State.StopButtonLinkDevice;
            }
        }

        protected override void OnConnectFailure()
        {
        }

        /// <summary>
        /// An interrupt acts like the link period running out: the current device is finished, then
        /// button-link is closed.
        /// </summary>
        protected override void OnInterrupt()
        {
            ButtonLinkPeriodTimerElapsed();
        }
        /// <summary>
        /// Sets Idle first so replies that come in late are ignored, then unsubscribes before the
        /// final callback.
        /// </summary>
        protected override void OnCleanup()
        {
            state = State.Idle;

            ConnectionHandle.Dongle.Zcl.ZclCommandReceived -= HandleZclCommandReceived;

            // operationEventType is only set by ConcludeOperation; any other end, such as a failed
            // start result, reports address 0 with ERR_FAILED.
            if(operationEventType == OperationEventType.OperationCompleted)
            {
                deviceButtonLinkedCallback(this, new DeviceButtonLinkedEventArgs(deviceIeeeAddress, buttonLinkStopped, Error.ERR_OK));
            }
            else
            {
                deviceButtonLinkedCallback(this, new DeviceButtonLinkedEventArgs(0, true, Error.ERR_FAILED));
            }

            deviceButtonLinkedCallback = null;
            base.OnCleanup();
        }


        /* -- private methods ------------------------------------------------------------------ */
        private void ButtonLinkPeriodTimerElapsed()
        {
            linkPeriodExpired = true;

            // If a device is being handled, only the flag is set; evaluateStartStopButtonLink
            // closes button-link once that device is done.
            if (state == State.StartButtonLinkDevice)
            {
                StopButtonLink();
                state = State.StopButtonLinkDevice;
            }
        }
        

        /// <summary>
        /// Handles the dongle's button-link result. A linked device starts the endpoint search in
        /// both modes. In stop mode, a stopped button-link ends the operation. Any error ends it as
        /// failed.
        /// </summary>
        private void ButtonLinkDeviceDone(object sender, DeviceButtonLinkedExtEventArgs e)
        {
            switch (state)
            {
                case State.StartButtonLinkDevice:
                    if (e.Errorcode == Error.ERR_OK)
                    {
                        deviceIeeeAddress = e.ieeeAddress;
                        deviceNetworkAddress = e.networkAddress;
                        buttonLinkStopped = e.buttonLinkStopped;
                        retry = true;

                        // Asks the device itself for an endpoint with the Commissioning cluster,
                        // trying ProfileidClsnpro first.
                        MatchDescReq(Address.Short(deviceNetworkAddress), deviceNetworkAddress, ProfileidClsnpro, (ushort)ZclClusterId.Commissioning);
                        state = State.FindCommissioingEndpoint;
                    }
                    else
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;

                case State.StopButtonLinkDevice:
                    if (e.Errorcode == Error.ERR_OK)
                    {
                        deviceIeeeAddress = e.ieeeAddress;
                        deviceNetworkAddress = e.networkAddress;
                        buttonLinkStopped = e.buttonLinkStopped;

                        // In stop mode the dongle can still report a device; if button-link isn't
                        // stopped yet, that device is commissioned and evaluate then closes
                        // button-link again.
                        if (buttonLinkStopped)
                        {
                            ConcludeOperation(OperationEventType.OperationCompleted);
                        }
                        else
                        {
                            retry = true;

                            MatchDescReq(Address.Short(deviceNetworkAddress), deviceNetworkAddress, ProfileidClsnpro, (ushort)ZclClusterId.Commissioning);
                            state = State.FindCommissioingEndpoint;
                        }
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
            if (state == State.FindCommissioingEndpoint)
            {
                if (e.Errorcode == Error.ERR_OK && e.MatchList.Count >= 1)
                {
                    // When several endpoints match, only the first is used.
                    commissioningEndpoint = e.MatchList[0];

                    state = State.WriteControlAreaAttributes;
                    WriteControlAreaAttributes();

                    // Set after the write is sent; it gives the write step its one resend on
                    // timeout.
                    retry = true;
                }
                else
                {
                    // If the first profile finds no endpoint, the same query is tried once with
                    // ProfileIdZll. If that fails too, the device is reported as failed and the
                    // cycle moves on.
                    if (retry)
                    {
                        retry = false;

                        MatchDescReq(Address.Short(deviceNetworkAddress), deviceNetworkAddress, ProfileIdZll, (ushort)ZclClusterId.Commissioning);
                    }
                    else
                    {
                        deviceButtonLinkedCallback(this, new DeviceButtonLinkedEventArgs(0, false, Error.ERR_FAILED));
                        evaluateStartStopButtonLink();
                    }
                }
            }
            
        }


        /// <summary>
        /// Handles the send result of a ZCL command. A failed send counts as a failed device, and
        /// the operation moves on to the next start or stop.
        /// </summary>
        private void ZclResultCallback(object sender, ZclResultCallbackEventArgs e)
        {
            if(state == State.WriteControlAreaAttributes || state == State.SendRestartDevice)
            {
                if (e.zclStatus != ZclStatus.Success)
                {
                    deviceButtonLinkedCallback(this, new DeviceButtonLinkedEventArgs(0, false, Error.ERR_FAILED));
                    evaluateStartStopButtonLink();
                }
            }
        }

        private void HandleZclCommandReceived(object sender, ZclCommandReceivedEventArgs e)
        {
            switch (state)
            {
                case State.WriteControlAreaAttributes:
                    WriteAttributesResponse writeAttrResp = ZclCommand.As<WriteAttributesResponse>(e.zclCommand);
                    // The reply must be a WriteAttributesResponse and carry the sequence number we
                    // sent; other ZCL traffic on the dongle is ignored.
                    if (writeAttrResp != null && e.zclCommand.SequenceNumber == sequenceNumber)
                    {
                        // An empty attribute list is taken as success, which moves on to the
                        // restart. Any returned attribute records count as failure.
                        if (writeAttrResp.Attributes.Length == 0)
                        {
                            SendRestartDevice();
                            retry = true;
                            state = State.SendRestartDevice;
                        }
                        else
                        {
                            deviceButtonLinkedCallback(this, new DeviceButtonLinkedEventArgs(0, false, Error.ERR_FAILED));
                            evaluateStartStopButtonLink();
                        }
                    }
                    break;

                case State.SendRestartDevice:
                    RestartDeviceResponse restartResp = ZclCommand.As<RestartDeviceResponse>(e.zclCommand);
                    if (restartResp != null && e.zclCommand.SequenceNumber == sequenceNumber)
                    {
                        if (restartResp.Status == ZclStatus.Success)
                        {
                            // Only this path reports a device as linked with ERR_OK; the stopped
                            // flag is always false here.
                            deviceButtonLinkedCallback(this, new DeviceButtonLinkedEventArgs(deviceIeeeAddress, false, Error.ERR_OK));
                        }
                        else
                        {
                            deviceButtonLinkedCallback(this, new DeviceButtonLinkedEventArgs(0, false, Error.ERR_FAILED));
                        }
                        evaluateStartStopButtonLink();
                    }
                    break;
            }
        }

        /// <summary>
        /// Fired by the timer started with each ZCL command. The first timeout resends the command;
        /// the second gives up on the device without a per-device callback.
        /// </summary>
        private void HandleZclTimeout()
        {
            switch(state)
            {
                case State.WriteControlAreaAttributes:
                    if (retry)
                    {
                        WriteControlAreaAttributes();
                        retry = false;
                    }
                    else
                    {
                        evaluateStartStopButtonLink();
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
                        evaluateStartStopButtonLink();
                    }
                    break;
            }
        }
        

        /// <summary>
        /// A new sequence number is taken on each call, so a resend after a timeout expects a reply
        /// with the new number.
        /// </summary>
        private void WriteControlAreaAttributes()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();

            ZclCommand zclCmd = new WriteAttributes(sequenceNumber,
                new ZclAttribute[] { new ControlAreaIdAttribute(controlAreaProfile.ControlAreaGroupId),
                                     new HeartbeatIdAttribute(controlAreaProfile.HeartbeatGroupId),
                                     new ConfigurationIdAttribute(controlAreaProfile.ConfigurationGroupId)});

            SendZclCommand(Address.Short(deviceNetworkAddress, commissioningEndpoint), zclCmd);

            Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        private void SendRestartDevice()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();

            // Asks the device to restart right away with its current parameter set, which now
            // includes the written group IDs.
            ZclCommand zclCmd = new RestartDevice(sequenceNumber, RestartDevice.StartupModeOption.RestartUsingCurrentParameterSet, RestartDevice.ImmediateOption.DeviceMustRestartImmediatelyAfterDelay, 0, 0);

            SendZclCommand(Address.Short(deviceNetworkAddress, commissioningEndpoint), zclCmd);

            Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        /// <summary>
        /// Called after every per-device outcome. It decides whether to reopen button-link (period
        /// still running) or close it (period expired or stop mode).
        /// </summary>
        private void evaluateStartStopButtonLink()
        {
            System.Console.WriteLine("Evaluate " + this.state.ToString());

            // Sets the state before the call, so a result that comes back through the action queue
            // finds the state it expects.
            if(linkPeriodExpired)
            {
                state = State.StopButtonLinkDevice;
                StopButtonLink();
            }
            else
            {
                state = State.StartButtonLinkDevice;
                StartButtonLink();
            }
        }

        private void StartButtonLink()
        {
            ConnectionHandle.Dongle.Commissioning.ButtonLinkDevice(true, ActionRunner.EventActionDelegate<DeviceButtonLinkedExtEventArgs>(ButtonLinkDeviceDone));
        }

        private void StopButtonLink()
        {
            ConnectionHandle.Dongle.Commissioning.ButtonLinkDevice(false, ActionRunner.EventActionDelegate<DeviceButtonLinkedExtEventArgs>(ButtonLinkDeviceDone));
        }

        private void MatchDescReq(Address destAddr, ushort nwkAddrOfInterest, ushort profileId, ushort clusterId)
        {
            ConnectionHandle.Dongle.Zdp.MatchDescReq(destAddr, nwkAddrOfInterest, profileId, clusterId, ActionRunner.EventActionDelegate<ZdpMatchDescriptorResponseCallbackEventArgs>(MatchDescRsp));
        }


        private void SendZclCommand(Address destAddr, ZclCommand zclCommand)
        {
            ConnectionHandle.Dongle.Zcl.SendZclCommand(destAddr, ZclEndpointUserControlMultione, zclCommand, ActionRunner.EventActionDelegate<ZclResultCallbackEventArgs>(ZclResultCallback));
        }

        /// <summary>
        /// The Idle check makes this run only once, and OnCleanup also sets Idle. Timers are
        /// stopped and the event type is kept only while the callback is still set, that is, before
        /// cleanup.
        /// </summary>
        private void ConcludeOperation(OperationEventType eventType)
        {
            if ( state != State.Idle)
            {
                state = State.Idle;

                if(deviceButtonLinkedCallback != null)
                {
                    Timer.Stop(HandleZclTimeout);
                    Timer.Stop(ButtonLinkPeriodTimerElapsed);
                    operationEventType = eventType;
                }
                OnOperationEvent(new OperationEventArgs(eventType));
            }
        }
    }
}
