/*
 * Assigns a ZigBee node to a control zone by running a state machine over ZDP and ZCL messages
 * once the connection succeeds. It resolves the node's network address by broadcast, then finds
 * its Commissioning endpoint. For occupancy zones it reads the current area and zone ids, may
 * broadcast to see whether other devices still use the old zone, collects and rewrites the area's
 * additional-area list, and writes the new zone id. Other kinds write the multiway id. Both paths
 * end by restarting the device. Each ZCL step stores a fresh sequence number and ignores replies
 * that do not match it or the current state; ConcludeOperation ends the run and OnCleanup reports
 * ERR_OK or ERR_FAILED to the caller.
 */
using System;
using System.Collections.Generic;
using ZigBee;
using ZigBee.Zcl;
using ZigBee.Zcl.AreaAssignmentCluster;
using ZigBee.Zcl.CommissioningCluster;
using ZigBee.Zcl.Foundation;
using ZigBee.Zcl.MonitorConfigurationCluster;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.Proxies;

namespace ZigbeeIoLib.Operations
{
    internal class AddToControlZoneOperation : NetworkOperation
    {
        // Constants
        private const int ZCL_MULTICAST_TIMEOUT = 1500;
        /// <summary>
        /// Marker for toBeRemovedId meaning no old zone id is to be dropped from the area list.
        /// </summary>
        private const int INVALID_GROUP_ID = 0;

        // typedefs ---------------------------------------------------------------------------------------------------
        private enum State
        {
            /// <summary>
            /// Initial and final state; ConcludeOperation does nothing while in it, and every
            /// handler ignores events in it.
            /// </summary>
            Idle,
            ResolveNetworkAddress,
            FindEndpoint,
            ReadControlAreaAndZoneAttribute,
            /// <summary>
            /// Broadcast query for devices still assigned to the old zone; ends on the multicast
            /// timeout.
            /// </summary>
            GetAreaAssignment,
            /// <summary>
            /// Group query for the area's additional-area lists; replies accumulate until the
            /// multicast timeout.
            /// </summary>
            ReadMonitorConfiguration,
            WriteControlZoneAttribute,
            WriteMonitorConfiguration,
            SendRestartDevice,
            /// <summary>
            /// Only set when the zone kind is Undefined, so ConcludeOperation sees a non-Idle state
            /// and still raises its event.
            /// </summary>
            Completed,
        }


        // Variables --------------------------------------------------------------------------------------------------
        private AddToControlZoneOperation.State state = AddToControlZoneOperation.State.Idle;
        private ControlZoneKind controlZoneKind = ControlZoneKind.Undefined;   // ControlZoneKind.Undefined has value zero
        private ZigBeeNode zigBeeNode;
        /// <summary>
        /// Cleared by OnCleanup after it is called; ConcludeOperation records the result and stops
        /// the timer only while it is still set.
        /// </summary>
        private EventHandler<ResultEventArgs> addToControlZoneCallback = null;
        /// <summary>
        /// OnCleanup maps OperationCompleted to ERR_OK and every other value to ERR_FAILED.
        /// </summary>
        private OperationEventType operationEventType;
        private UInt16 deviceNetworkAddress;
        private UInt16 controlZoneId;
        /// <summary>
        /// Zone id read back from the device before the write; 0 means the device had no zone.
        /// </summary>
        private UInt16 controlZoneIdOld;
        private UInt16 controlAreaId;
        private Byte targetCommissioningEndpoint;
        private Byte sequenceNumber;
        /// <summary>
        /// One-retry flag for unicast steps: set when a step is first sent and cleared after its
        /// single resend on timeout.
        /// </summary>
        private Boolean retry;
        private Byte endPoint;
        /// <summary>
        /// Old zone id to remove from areaList, or INVALID_GROUP_ID when another device still uses
        /// it or there is none.
        /// </summary>
        private UInt16 toBeRemovedId;
        /// <summary>
        /// Union of the additional-area lists reported by the control area's group; created in
        /// OnConnectSuccess.
        /// </summary>
        private HashSet<UInt16> areaList;


        #region function ctor

        /// <summary>
        /// The base receives the node's extended PAN id; no request is sent until OnConnectSuccess.
        /// </summary>
        public AddToControlZoneOperation(Actions.IActionRunner actionRunner, ConnectionController.IConnectionController connectionController, ZigBeeNode zigBeeNode, ControlZoneKind controlZoneKind, UInt16 controlZoneId, EventHandler<ResultEventArgs> callback)
    : base(actionRunner, connectionController, zigBeeNode.ExtendedPanId)
        {
            this.addToControlZoneCallback = callback;
            this.controlZoneKind = controlZoneKind;
            this.controlZoneId = controlZoneId;

            this.zigBeeNode = zigBeeNode;
            this.state = State.Idle;
        }

        #endregion function ctor


        // INetworkOperation virtual functions ------------------------------------------------------------------------
        #region function OnConnectSuccess

        protected override void OnConnectSuccess()
        {
            // An Undefined kind fails before any subscription or request is made.
            if (this.controlZoneKind == ControlZoneKind.Undefined)
            {
                // Left Idle, ConcludeOperation would do nothing.
                this.state = State.Completed;
                this.ConcludeOperation(OperationEventType.OperationFailed);
                return;
            }

            // Subscribed before the first request so no ZCL reply is missed; OnCleanup
            // unsubscribes.
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived += HandleZclCommandReceived;

            // Asks the rx-on-when-idle devices for the network address of the node's IEEE address;
            // the reply arrives in NwkAddressRsp.
            NwkAddressReq(Address.Broadcast(BroadcastMode.RxOnWhenIdle, 0), this.zigBeeNode.IeeeAddress);

            this.areaList = new HashSet<UInt16>();

            this.state = State.ResolveNetworkAddress;
        }

        #endregion function OnConnectSuccess


        #region function OnConnectFailure

        protected override void OnConnectFailure()
        {
        }

        #endregion function OnConnectFailure


        #region function OnInterrupt

        protected override void OnInterrupt()
        {
        }

        #endregion function OnInterrupt


        #region function OnCleanup

        /// <summary>
        /// Resets to Idle, unsubscribes, reports the recorded outcome to the caller exactly as
        /// ERR_OK or ERR_FAILED, then drops the callback reference before base cleanup.
        /// </summary>
        protected override void OnCleanup()
        {
            this.state = AddToControlZoneOperation.State.Idle;

            this.ConnectionHandle.Dongle.Zcl.ZclCommandReceived -= HandleZclCommandReceived;

            if (this.operationEventType == OperationEventType.OperationCompleted)
            {
                addToControlZoneCallback(this, new ResultEventArgs(Error.ERR_OK));
            }
            else
            {
                addToControlZoneCallback(this, new ResultEventArgs(Error.ERR_FAILED));
            }

            this.addToControlZoneCallback = null;

            base.OnCleanup();
        }

        #endregion function OnCleanup


        // Private functions ------------------------------------------------------------------------------------------
        #region function NwkAddressRsp

        private void NwkAddressRsp(object sender, ZdpAddressResponseCallbackEventArgs e)
        {
            // Late or repeated address responses are ignored once the state has moved on.
            if (this.state == State.ResolveNetworkAddress)
            {
                if (e.Errorcode == Error.ERR_OK)
                {
                    this.deviceNetworkAddress = e.NetworkAddressRemoteDevice;

                    // Asks the node itself which endpoint supports the Commissioning cluster under
                    // ProfileidClsnpro.
                    this.MatchDescReq(Address.Short(this.deviceNetworkAddress), this.deviceNetworkAddress, ProfileidClsnpro, (ushort)ZclClusterId.Commissioning);

                    this.state = State.FindEndpoint;
                }
                else
                {
                    this.ConcludeOperation(OperationEventType.OperationFailed);
                }
            }
        }

        #endregion function NwkAddressRsp


        #region function MatchDescRsp

        private void MatchDescRsp(object sender, ZdpMatchDescriptorResponseCallbackEventArgs e)
        {
            if (this.state == State.FindEndpoint)
            {
                if (e.Errorcode == Error.ERR_OK && e.MatchList.Count >= 1)
                {
                    // Only the first matching endpoint is used when several are reported.
                    this.targetCommissioningEndpoint = e.MatchList[0];

                    // Occupancy zones first need the current area and zone ids; other kinds go
                    // straight to the write.
                    if (this.controlZoneKind == ControlZoneKind.OccupancyControlZone)
                    {
                        this.ReadControlAreaAndZoneAttribute();
                        this.retry = true;
                        this.state = State.ReadControlAreaAndZoneAttribute;
                    }
                    else
                    {
                        this.WriteControlZoneAttribute();
                        this.retry = true;
                        this.state = State.WriteControlZoneAttribute;
                    }
                }
                else
                {
                    this.ConcludeOperation(OperationEventType.OperationFailed);
                }
            }
        }

        #endregion function MatchDescRsp


        #region function ZclResultCallback

        private void ZclResultCallback(object sender, ZclResultCallbackEventArgs e)
        {
            // Only a failed send status ends the operation here; successful sends wait for a reply
            // in HandleZclCommandReceived or for a timer.
            if (this.state == State.ReadControlAreaAndZoneAttribute ||
                this.state == State.GetAreaAssignment ||
                this.state == State.ReadMonitorConfiguration ||
                this.state == State.WriteControlZoneAttribute ||
                this.state == State.WriteMonitorConfiguration ||
                this.state == State.SendRestartDevice)
            {
                if (e.zclStatus != ZclStatus.Success)
                {
                    this.ConcludeOperation(OperationEventType.OperationFailed);
                }
            }
        }

        #endregion function ZclResultCallback


        #region function HandleZclMulticastTimeout

        /// <summary>
        /// Broadcast and group steps cannot know how many replies will arrive, so they wait
        /// ZCL_MULTICAST_TIMEOUT (1500 ms) and then advance unconditionally.
        /// </summary>
        private void HandleZclMulticastTimeout()
        {
            switch (this.state)
            {
                case State.GetAreaAssignment:
                    this.ReadMonitorConfiguration();
                    this.state = State.ReadMonitorConfiguration;
                    break;

                case State.ReadMonitorConfiguration:
                    // Arms the single retry for the next unicast step.
                    this.retry = true;
                    this.WriteControlZoneAttribute();
                    this.state = State.WriteControlZoneAttribute;
                    break;

                case State.WriteMonitorConfiguration:
                    // The list write itself needs no reply; the restart step gets the single
                    // retry.
                    this.retry = true;
                    this.SendRestartDevice();
                    this.state = State.SendRestartDevice;
                    break;
            }
        }

        #endregion function HandleZclMulticastTimeout


        #region function HandleZclCommandReceived

        private void HandleZclCommandReceived(object sender, ZclCommandReceivedEventArgs e)
        {
            switch (this.state)
            {
                case State.ReadControlAreaAndZoneAttribute:

                    // Replies of another type or with a stale sequence number fall through and
                    // leave the step to its timer.
                    ReadAttributesResponse readAttributesResponse = ZclCommand.As<ReadAttributesResponse>(e.zclCommand);
                    if (readAttributesResponse != null && e.zclCommand.SequenceNumber == this.sequenceNumber)
                    {

                        Boolean controlZoneIdFound = false;
                        // Reset before parsing so a missing attribute leaves its found flag false.
                        controlZoneIdOld = 0;
                        Boolean controlAreaIdFound = false;
                        controlAreaId = 0;

                        foreach (ZclAttribute zclAttribute in readAttributesResponse.Attributes)
                        {
                            if (zclAttribute.Value != null && zclAttribute.ClusterId == ZclClusterId.Commissioning)
                            {
                                UInt16 value;
                                // Values are parsed from their string form; a non-numeric or
                                // out-of-range value is skipped and makes the step fail below.
                                Boolean isUInt16 = UInt16.TryParse(zclAttribute.Value.ToString(), out value);
                                if (isUInt16)
                                {
                                    switch (zclAttribute.AttributeId)
                                    {
                                        case 0x4030: // control area id
                                            controlAreaId = value;
                                            controlAreaIdFound = true;
                                            break;

                                        case 0x4040: // control zone id
                                            controlZoneIdOld = value;
                                            controlZoneIdFound = true;
                                            break;
                                    }
                                }
                            }
                        }

                        if (controlZoneIdFound && controlAreaIdFound) // we found the information we need
                        {
                            // Example: device has zone 5 and the new zone is 7, so 5 becomes
                            // toBeRemovedId and a broadcast checks who still uses 5; if the device
                            // had 0 or already 7, nothing is removed and the area list is read
                            // directly.
                            if (controlZoneIdOld != 0 && controlZoneIdOld != controlZoneId)
                            {
                                this.toBeRemovedId = controlZoneIdOld;
                                this.GetAreaAssignment();
                                this.state = State.GetAreaAssignment;
                            }
                            else
                            {
                                this.toBeRemovedId = INVALID_GROUP_ID;
                                this.ReadMonitorConfiguration();
                                this.state = State.ReadMonitorConfiguration;
                            }
                        }
                        else
                        {
                            this.ConcludeOperation(OperationEventType.OperationFailed);
                        }
                    }
                    break;


                case State.GetAreaAssignment:
                    GetAreaAssignmentResponse getAreaAssignmentResponse = ZclCommand.As<GetAreaAssignmentResponse>(e.zclCommand);
                    if (getAreaAssignmentResponse != null && e.zclCommand.SequenceNumber == this.sequenceNumber)
                    {
                        this.endPoint = e.sourceAddress.Endpoint.Value;
                        // A short-addressed reply from a device other than the target that is
                        // still assigned to the old zone keeps that zone in the list, so removal
                        // is cancelled.
                        if (this.deviceNetworkAddress != (UInt16)e.sourceAddress.Target &&
                            e.sourceAddress.AddressingMode == AddressingMode.Short &&
                            getAreaAssignmentResponse.Area == this.controlZoneIdOld)
                        {
                            this.toBeRemovedId = INVALID_GROUP_ID;
                        }
                    }
                    break;


                case State.ReadMonitorConfiguration:
                    GetAdditionalAreaListResponse getAdditionalAreaListResponse = ZclCommand.As<GetAdditionalAreaListResponse>(e.zclCommand);
                    // Only lists for this device's control area are merged; duplicates across
                    // several replies collapse in the HashSet.
                    if (getAdditionalAreaListResponse != null
                        && e.zclCommand.SequenceNumber == this.sequenceNumber
                        && getAdditionalAreaListResponse.AssignedArea == this.controlAreaId)
                    {
                        this.areaList.UnionWith(getAdditionalAreaListResponse.AreaList);
                    }
                    break;


                case State.WriteControlZoneAttribute:
                    WriteAttributesResponse writeAttributesResponse = ZclCommand.As<WriteAttributesResponse>(e.zclCommand);
                    if (writeAttributesResponse != null && e.zclCommand.SequenceNumber == this.sequenceNumber)
                    {
                        // Only an empty attribute list in the write response counts as success;
                        // any listed attribute fails the operation.
                        if (writeAttributesResponse.Attributes.Length == 0)
                        {
                            if (this.controlZoneKind == ControlZoneKind.OccupancyControlZone)
                            {
                                this.retry = true;

                                Boolean isModified = false;

                                // Example: areaList {3,5}, toBeRemovedId 5, controlZoneId 7 gives
                                // {3,7} and a list write; areaList {7} with toBeRemovedId 0 is
                                // unchanged and goes straight to restart.
                                isModified |= this.areaList.Remove(this.toBeRemovedId);                    // yes, Remove returns false if the toBeRemovedId does not exist
                                isModified |= this.areaList.Add(this.controlZoneId);

                                if (isModified)
                                {
                                    this.WriteMonitorConfiguration();
                                    this.state = State.WriteMonitorConfiguration;
                                }
                                else
                                {
                                    this.SendRestartDevice();
                                    this.state = State.SendRestartDevice;
                                }
                            }
                            else
                            {
                                this.retry = true;
                                this.SendRestartDevice();
                                this.state = State.SendRestartDevice;
                            }
                        }
                        else
                        {
                            this.ConcludeOperation(OperationEventType.OperationFailed);
                        }
                    }
                    break;

                case State.SendRestartDevice:
                    RestartDeviceResponse restartDeviceResponse = ZclCommand.As<RestartDeviceResponse>(e.zclCommand);
                    if (restartDeviceResponse != null && e.zclCommand.SequenceNumber == this.sequenceNumber)
                    {
                        // Any non-success restart status fails the operation.
                        if (restartDeviceResponse.Status == ZclStatus.Success)
                        {
                            this.ConcludeOperation(OperationEventType.OperationCompleted);
                        }
                        else
                        {
                            this.ConcludeOperation(OperationEventType.OperationFailed);
                        }
                    }
                    break;
            }
        }

        #endregion function HandleZclCommandReceived


        #region function HandleZclTimeout

        /// <summary>
        /// Unicast steps resend once on their first timeout and fail on the second, e.g.
        /// WriteControlZoneAttribute times out, resends with retry now false, then times out again
        /// and concludes with OperationFailed.
        /// </summary>
        private void HandleZclTimeout()
        {
            switch (this.state)
            {
                case State.ReadControlAreaAndZoneAttribute:
                    if (this.retry)
                    {
                        // The resend takes a new sequence number, so a late reply to the first
                        // attempt is ignored.
                        this.ReadControlAreaAndZoneAttribute();
                        this.retry = false;
                    }
                    else
                    {
                        this.ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;


                case State.WriteControlZoneAttribute:
                    if (this.retry)
                    {
                        this.WriteControlZoneAttribute();
                        this.retry = false;
                    }
                    else
                    {
                        this.ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;


                case State.SendRestartDevice:
                    if (this.retry)
                    {
                        this.SendRestartDevice();
                        this.retry = false;
                    }
                    else
                    {
                        this.ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
            }
        }

        #endregion function HandleZclTimeout


        #region function NwkAddressReq

        private void NwkAddressReq(Address destAddr, ulong ieeeAddrOfInterest)
        {
            // The response is wrapped by ActionRunner.EventActionDelegate before reaching
            // NwkAddressRsp.
            ConnectionHandle.Dongle.Zdp.NwkAddrReq(destAddr, ieeeAddrOfInterest, ActionRunner.EventActionDelegate<ZdpAddressResponseCallbackEventArgs>(NwkAddressRsp));
        }

        #endregion function NwkAddressReq


        #region function MatchDescReq

        private void MatchDescReq(Address destAddr, ushort nwkAddrOfInterest, ushort profileId, ushort clusterId)
        {
            ConnectionHandle.Dongle.Zdp.MatchDescReq(destAddr, nwkAddrOfInterest, profileId, clusterId, ActionRunner.EventActionDelegate<ZdpMatchDescriptorResponseCallbackEventArgs>(MatchDescRsp));
        }
        #endregion function MatchDescReq


        #region function SendZclCommand

        private void SendZclCommand(Address destAddr, ZclCommand zclCommand)
        {
            // Every ZCL command is sent from ZclEndpointUserControlMultione, and its send status
            // goes to ZclResultCallback.
            ConnectionHandle.Dongle.Zcl.SendZclCommand(destAddr, ZclEndpointUserControlMultione, zclCommand, ActionRunner.EventActionDelegate<ZclResultCallbackEventArgs>(ZclResultCallback));
        }

        #endregion function SendZclCommand


        #region function ReadControlAreaAndZoneAttribute

        private void ReadControlAreaAndZoneAttribute()
        {
            // A new sequence number per send; HandleZclCommandReceived accepts only replies
            // carrying it.
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();

            ZclCommand readAttributes = new ReadAttributes(sequenceNumber,
                new ZclAttribute[] {
                    new ControlAreaIdAttribute(),
                    new ControlZoneIdAttribute(),
                });

            SendZclCommand(Address.Short(this.deviceNetworkAddress, this.targetCommissioningEndpoint), readAttributes);

            // Keyed by HandleZclTimeout, so restarting it replaces any pending unicast timeout.
            Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        #endregion function ReadControlAreaAndZoneAttribute


        #region function GetAreaAssignment

        private void GetAreaAssignment()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();

            ZclCommand getAreaAssignment = new GetAreaAssignment(sequenceNumber, this.controlZoneIdOld);
            // Broadcast so that every device assigned to the old zone can answer.
            SendZclCommand(Address.Broadcast(BroadcastMode.RxOnWhenIdle, 0xFF), getAreaAssignment);

            // Keyed by HandleZclMulticastTimeout, which ConcludeOperation does not stop; if the
            // operation already ended, the handler finds Idle and does nothing.
            Timer.Start(HandleZclMulticastTimeout, ZCL_MULTICAST_TIMEOUT);
        }

        #endregion function GetAreaAssignment


        #region function ReadMonitorConfiguration

        private void ReadMonitorConfiguration()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();

            ZclCommand getAdditionalAreaList = new GetAdditionalAreaList(sequenceNumber);
            // Sent to the control area's group address, so every member of the area can reply.
            SendZclCommand(Address.Group(this.controlAreaId), getAdditionalAreaList);

            Timer.Start(HandleZclMulticastTimeout, ZCL_MULTICAST_TIMEOUT);
        }

        #endregion function ReadMonitorConfiguration


        #region function WriteControlZoneAttribute

        private void WriteControlZoneAttribute()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();

            ZclCommand writeAttributes;
            // Occupancy zones write ControlZoneId; every other kind writes the same value as
            // MultiwayId.
            if (this.controlZoneKind == ControlZoneKind.OccupancyControlZone)
            {
                writeAttributes = new WriteAttributes(sequenceNumber, new ZclAttribute[] { new ControlZoneIdAttribute(controlZoneId) });
            }
            else
            {
                writeAttributes = new WriteAttributes(sequenceNumber, new ZclAttribute[] { new MultiwayIdAttribute(controlZoneId) });
            }

            SendZclCommand(Address.Short(this.deviceNetworkAddress, this.targetCommissioningEndpoint), writeAttributes);

            Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        #endregion function WriteControlZoneAttribute


        #region function WriteMonitorConfiguration

        private void WriteMonitorConfiguration()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();

            // Default responses are sent only on error, so a successful write produces no reply
            // and the step advances on the multicast timeout.
            ZclCommand setAdditionalAreaList = new SetAdditionalAreaList(ZclDisableDefaultResponse.OnlyOnError, sequenceNumber, this.controlAreaId, (Byte)this.areaList.Count, new List<UInt16>(this.areaList).ToArray());
            SendZclCommand(Address.Group(this.controlAreaId), setAdditionalAreaList);

            Timer.Start(HandleZclMulticastTimeout, ZCL_MULTICAST_TIMEOUT);
        }

        #endregion function WriteMonitorConfiguration


        #region function SendRestartDevice

        private void SendRestartDevice()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();

            ZclCommand restartDevice = new RestartDevice(sequenceNumber, RestartDevice.StartupModeOption.RestartUsingCurrentParameterSet, RestartDevice.ImmediateOption.DeviceMustRestartImmediatelyAfterDelay, 0, 0);
            // Unicast to the commissioning endpoint with the current parameter set; success is
            // confirmed by a RestartDeviceResponse.
            SendZclCommand(Address.Short(this.deviceNetworkAddress, this.targetCommissioningEndpoint), restartDevice);

            Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        #endregion function SendRestartDevice


        #region function ConcludeOperation

        private void ConcludeOperation(OperationEventType eventType)
        {
            // Guards against concluding twice; later events find Idle and are ignored.
            if (this.state != State.Idle)
            {
                this.state = State.Idle;
                // The timer is stopped and the result recorded only while the callback is still
                // set, that is before OnCleanup has run.
                if (this.addToControlZoneCallback != null)
                {
                    Timer.Stop(HandleZclTimeout);
                    operationEventType = eventType;
                }
                OnOperationEvent(new OperationEventArgs(eventType));
            }
        }

        #endregion function ConcludeOperation
    }
}
