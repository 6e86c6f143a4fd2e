/*
 * Runs network operations one at a time for several operation interfaces; each public request
 * builds an operation through the injected factory and passes it to InvokeOperation.
 * CurrentOperation marks the single operation allowed to run, and a second request made while it
 * is set is refused with ERR_BUSY. Each operation's events drive its life cycle: starting adds it
 * to a locked set, completion or failure clears CurrentOperation and triggers cleanup, and the end
 * of cleanup removes it from the set. WaitForOperationsEmpty uses that set to block until every
 * started operation has finished cleaning up.
 */
using ZigbeeIoLib.ConnectionController;
using ZigBee;
using ZigBee.Zcl.TunnelCluster;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZigbeeIoLib.Operations
{
    internal sealed class NetworkOperationController : IBuildingOperations, IDiscoverOperations, IGroupingOperations, IDevicePropertiesOperations, IDeviceInfoOperations, IZigbeeMemoryBankOperations
    {
        /// <summary>
        /// Group id used when a single node is identified by unicast rather than as part of a
        /// group.
        /// </summary>
        private const UInt16 NoGroupId = 0;

        private readonly IOperationFactory operationFactory;

        /// <summary>
        /// Holds operations that have started but not yet finished cleanup. It is guarded by
        /// locking on the set itself, which is also the monitor WaitForOperationsEmpty waits on.
        /// </summary>
        readonly HashSet<IOperation> operations = new HashSet<IOperation>();

        public NetworkOperationController(IOperationFactory operationFactory)
        {
            this.operationFactory = operationFactory;
        }

        /// <summary>
        /// Set only by InvokeOperation and cleared on completion or failure; while it is non-null,
        /// every new request is refused.
        /// </summary>
        public IOperation CurrentOperation { get; private set; }

        /// <summary>
        /// Subscribed to each invoked operation. A timeout event changes nothing here, so the
        /// operation stays current until it reports completion or failure.
        /// </summary>
        public void HandleOperationEvent(object sender, OperationEventArgs args)
        {
            switch (args.type)
            {
                case OperationEventType.CleanupCompleted:
                    RemoveOperation((IOperation)sender);
                    break;

                case OperationEventType.OperationCompleted:
                case OperationEventType.OperationFailed:
                    {
                        // Cleanup is called on CurrentOperation rather than on sender. The slot is
                        // cleared first, so InvokeOperation can accept a new operation while the
                        // finished one is still cleaning up.
                        IOperation complete = CurrentOperation;
                        CurrentOperation = null;

                        complete.Cleanup();
                    } 
                    break;

                case OperationEventType.OperationStarted:
                    AddOperation((IOperation)sender);
                    break;

                case OperationEventType.OperationTimeout:
                    break;
            }
        }

        /// <summary>
        /// Returns ERR_BUSY both when another operation is current and when the factory returned
        /// null. The handler is attached before Start, so events raised from within Start already
        /// reach HandleOperationEvent.
        /// </summary>
        public Error InvokeOperation(IOperation operationToInvoke)
        {
            if (operationToInvoke != null && CurrentOperation == null)
            {
                CurrentOperation = operationToInvoke;
                operationToInvoke.OperationEvent += HandleOperationEvent;
                operationToInvoke.Start();
                return Error.ERR_OK;
            }

            return Error.ERR_BUSY;
        }

        public Error ReadMemoryBank(ZigBeeNode node, UInt16 bank, UInt16 subbank, UInt16 address, Byte length, EventHandler<ReadMemoryBankDoneEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeMemoryReadOperation(node, bank, subbank, address, length, callback));
        }

        public Error StartAddToControlAreaOperation(ZigBeeNode zigBeeNode, ControlAreaProfile controlAreaProfile, System.EventHandler<ResultEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeAddToControlAreaOperation(zigBeeNode, controlAreaProfile, callback));
        }

        public Error StartAddToControlZoneOperation(ControlAreaNode controlAreaNode, ControlZoneKind controlZoneKind, UInt16 controlZoneId, System.EventHandler<ResultEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeAddToControlZoneOperation(controlAreaNode.ZigBeeNode, controlZoneKind, controlZoneId, callback));
        }

        /// <summary>
        /// A true flag starts a button-link operation like any other request. A false flag is a
        /// stop request: with nothing running it succeeds at once, with a button-link operation
        /// current it interrupts it, and with any other operation current it returns ERR_FAILED and
        /// leaves that operation running.
        /// </summary>
        public Error StartButtonLinkOperation(bool startButtonLink, UInt64 extPanId, UInt32 linkPeriod, ControlAreaProfile controlAreaProfile, EventHandler<DeviceButtonLinkedEventArgs> callback)
        {
            if (startButtonLink == true)
            {
                return InvokeOperation(operationFactory.MakeButtonLinkOperation(startButtonLink, extPanId, linkPeriod, controlAreaProfile, callback));
            }
            else
            {
                if (CurrentOperation == null)
                {
                    return Error.ERR_OK;
                }
                else
                {
                    // The check compares the full runtime type name, so it matches only that exact
                    // class and not a subclass.
                    if (CurrentOperation.GetType().ToString() == "ZigbeeIoLib.Operations.ButtonLinkOperation")
                    {
                        CurrentOperation.Interrupt();
                        return Error.ERR_OK;
                    }
                    return Error.ERR_FAILED;
                }
            }
        }

        public Error StartClassicJoinForTheDongle(EventHandler<AddToNetworkEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeClassicJoinOperation(callback));
        }

        public Error StartCreateGroupIdOperation(UInt64 extendedPanId, int groupCount, EventHandler<GroupIdCreatedEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeCreateGroupIdOperation(extendedPanId, groupCount, callback));
        }

        public Error StartGetDeviceInfoOperation(ZigBeeNode zigBeeNode, System.EventHandler<DeviceInfoEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeGetDeviceInfoOperation(zigBeeNode, callback));
        }

        public Error StartGetSoftwareVersionOperation(ZigBeeNode zigBeeNode, EventHandler<StringEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeGetSoftwareVersionOperation(zigBeeNode, callback));
        }

        public Error StartGetVersionNumberOperation(EventHandler<StringEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeGetVersionNumberOperation(callback));
        }

        public Error StartIdentifyOperation(UInt64 extPanId, UInt16? groupId, UInt16? identifyTimeout, EventHandler<ResultEventArgs> callback)
        {
            // Same as the next overload, but with a null unicast list.
            return InvokeOperation(operationFactory.MakeZclIdentifyOperation(extPanId, groupId, null, identifyTimeout, callback));
        }

        public Error StartIdentifyOperation(UInt64 extPanId, UInt16? groupId, IEnumerable<ControlAreaNode> unicastDispatchList, UInt16? identifyTimeout, EventHandler<ResultEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeZclIdentifyOperation(extPanId, groupId, unicastDispatchList, identifyTimeout, callback));
        }

        /// <summary>
        /// Nodes found by an inter-PAN scan are identified through the inter-PAN operation. Any
        /// other node is identified by ZCL within its own extended PAN, using group id zero and a
        /// one-entry unicast list that wraps the target with null as its second constructor
        /// argument.
        /// </summary>
        public Error StartIdentifyOperation(ZigBeeNode target, UInt16? identifyTimeout, EventHandler<ResultEventArgs> callback)
        {
            if (target.InterPanScanResult == true)
            {
                return InvokeOperation(operationFactory.MakeInterpanIdentifyOperation(target, identifyTimeout, callback));
            }
            UInt16? groupId = NoGroupId;
            ControlAreaNode[] controlAreaNodeList = new ControlAreaNode[] { new ControlAreaNode(target, null) };
            return InvokeOperation(operationFactory.MakeZclIdentifyOperation(target.ExtendedPanId, groupId, controlAreaNodeList, identifyTimeout, callback));
        }

        public Error StartLinkDeviceOperation(UInt64 extendedPanId, UInt64 ieeeAddress, ControlAreaProfile controlAreaProfile, EventHandler<ResultEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeLinkDeviceOperation(extendedPanId, ieeeAddress, controlAreaProfile, callback));
        }

        public Error StartObtainControlAreaProfileOperation(ZigBeeNode zigBeeNode, System.EventHandler<ControlAreaProfileEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeObtainControlAreaProfileOperation(zigBeeNode, callback));
        }

        public Error StartObtainControlZoneIdOperation(ControlAreaNode controlAreaNode, ControlZoneKind controlZoneKind, System.EventHandler<ControlZoneIdEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeObtainControlZoneIdOperation(controlAreaNode, controlZoneKind, callback));
        }

        public Error StartQueryControlAreaOperation(UInt64 extendedPanId, ControlAreaProfile controlAreaProfile, UInt32 capabilities, EventHandler<ControlAreaQueriedEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeQueryControlAreaOperation(extendedPanId, controlAreaProfile, capabilities, callback));
        }

        public Error StartQueryNetworkOperation(UInt64 extendedPanId, EventHandler<ZigbeeNodeListEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeQueryNetworkOperation(extendedPanId, callback));
        }

        public Error StartResetToFactoryNewOperation(EventHandler<StringEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeResetToFactoryNewOperation(callback));
        }

        public Error StartScanAreaOperation(EventHandler<ZigbeeNodeListEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeScanOperation(callback));
        }

        public Error StartStartNetworkOperation(EventHandler<NetworkStartedEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeStartNetworkOperation(callback));
        }

        public Error StartUnlinkDeviceOperation(UInt64 ieeeAddress, EventHandler<ResultEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeUnlinkDeviceOperation(ieeeAddress, callback));
        }

        /// <summary>
        /// Interrupts the current operation, then blocks the caller until the set of started
        /// operations is empty. Copying CurrentOperation to a local keeps the null check and the
        /// Interrupt call on the same object, even if the property is cleared in between. If an
        /// operation never reports cleanup completion, this call waits indefinitely.
        /// </summary>
        public void WaitForOperationsEmpty()
        {
            IOperation currentOperation = CurrentOperation;
            if (currentOperation != null)
            {
                currentOperation.Interrupt();
            }

            lock (operations)
            {
                while (operations.Count != 0)
                {
                    // Wait releases the lock while blocked, which lets RemoveOperation take the
                    // lock and pulse; the loop rechecks the count after every wake-up.
                    Monitor.Wait(operations);
                }
            }
        }

        public Error WriteMemoryBank(ZigBeeNode node, UInt16 bank, UInt16 submemorybank, UInt16 address, Byte[] data, EventHandler<WriteMemoryBankDoneEventArgs> callback)
        {
            return InvokeOperation(operationFactory.MakeMemoryWriteOperation(node, bank, submemorybank, address, data, callback));
        }

        void AddOperation(IOperation operation)
        {
            lock (operations)
            {
                operations.Add(operation);
            }
        }

        /// <summary>
        /// Removing an operation that is not in the set does nothing and pulses no one. Pulse wakes
        /// a single waiting thread, which then rechecks the count.
        /// </summary>
        void RemoveOperation(IOperation operation)
        {
            lock (operations)
            {
                if (operations.Contains(operation))
                {
                    operations.Remove(operation);
                    Monitor.Pulse(operations);
                }
            }
        }
    }
}
