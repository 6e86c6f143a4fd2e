/*
 * Builds the operation objects behind IOperationFactory: each Make method constructs a new
 * operation of the matching type and returns it as IOperation without calling anything on it.
 * Every operation receives the same action runner and connection controller that were given to the
 * factory's constructor, followed by the method's own arguments and the result callback. The
 * factory keeps no other state, so calls can come in any order and each call yields a separate
 * object.
 */
using System;
using System.Collections.Generic;

using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.DongleCommandHandler;

namespace ZigbeeIoLib.Operations
{
	class OperationFactory : IOperationFactory
	{
		/// <summary>
		/// There are no null checks, so whatever is passed here is handed on unchanged to every
		/// operation built later.
		/// </summary>
		public OperationFactory(IActionRunner actionRunner, IConnectionController connectionController)
		{
			this.actionRunner = actionRunner;
			this.connectionController = connectionController;
		}

		#region IOperationFactory Members
		
		/// <summary>
		/// The operations that take only a callback (version number, scan, start network, classic
		/// join, factory reset) get the two shared services and that callback and nothing else.
		/// </summary>
		public IOperation MakeGetVersionNumberOperation(EventHandler<StringEventArgs> callback)
		{
			return new GetVersionNumberOperation(actionRunner, connectionController, callback);
		}

		public IOperation MakeScanOperation(EventHandler<ZigbeeNodeListEventArgs> callback)
		{
			return new ScanOperation(actionRunner, connectionController, callback);
		}

		public IOperation MakeStartNetworkOperation(EventHandler<NetworkStartedEventArgs> callback)
		{
			return new StartNetworkOperation(actionRunner, connectionController, callback);
		}

		public IOperation MakeLinkDeviceOperation(ulong extendedPanId, ulong deviceIeeeAddress, ControlAreaProfile controlAreaProfile, EventHandler<ResultEventArgs> callback)
		{
			return new LinkDeviceOperation(actionRunner, connectionController, extendedPanId, deviceIeeeAddress, controlAreaProfile, callback);
		}

		public IOperation MakeClassicJoinOperation(EventHandler<AddToNetworkEventArgs> callback)
		{
			return new ClassicJoinOperation(actionRunner, connectionController, callback);
		}

		/// <summary>
		/// startButtonLink and linkPeriod go to ButtonLinkOperation unchanged, and the factory
		/// applies no range check to the period.
		/// </summary>
		public IOperation MakeButtonLinkOperation(bool startButtonLink, ulong extPanId, uint linkPeriod, ControlAreaProfile controlAreaProfile, EventHandler<DeviceButtonLinkedEventArgs> callback)
		{
			return new ButtonLinkOperation(actionRunner, connectionController, startButtonLink, extPanId, linkPeriod, controlAreaProfile, callback);
		}

		public IOperation MakeUnlinkDeviceOperation(ulong ieeeAddress, EventHandler<ResultEventArgs> callback)
		{
			return new UnlinkDeviceOperation(actionRunner, connectionController, ieeeAddress, callback);
		}

		public IOperation MakeQueryNetworkOperation(ulong extendedPanId, EventHandler<ZigbeeNodeListEventArgs> callback)
		{
			return new QueryNetworkOperation(actionRunner, connectionController, extendedPanId, callback);
		}

		public IOperation MakeQueryControlAreaOperation(ulong extendedPanId, ControlAreaProfile controlAreaProfile, uint capabilities, EventHandler<ControlAreaQueriedEventArgs> callback)
		{
			return new QueryControlAreaOperation(actionRunner, connectionController, extendedPanId, controlAreaProfile, capabilities, callback);
		}

		/// <summary>
		/// A null identifyTimeout is forwarded as is, and the factory picks no value for it.
		/// </summary>
		public IOperation MakeInterpanIdentifyOperation(ZigBeeNode target, ushort? identifyTimeout, EventHandler<ResultEventArgs> callback)
		{
			return new InterpanIdentifyOperation(actionRunner, connectionController, target, identifyTimeout, callback);
		}

		/// <summary>
		/// groupId and identifyTimeout may be null and are forwarded as is. The same
		/// unicastDispatchList reference is passed on and is not enumerated here.
		/// </summary>
		public IOperation MakeZclIdentifyOperation(ulong extPanId, ushort? groupId, IEnumerable<ControlAreaNode> unicastDispatchList, ushort? identifyTimeout, EventHandler<ResultEventArgs> callback)
		{
			return new ZclIdentifyOperation(actionRunner, connectionController, extPanId, groupId, unicastDispatchList, identifyTimeout, callback);
		}

		/// <summary>
		/// groupcount is not range-checked here, so zero or negative values reach
		/// CreateGroupIdOperation unchanged.
		/// </summary>
		public IOperation MakeCreateGroupIdOperation(ulong extendedPanId, int groupcount, EventHandler<GroupIdCreatedEventArgs> callback)
		{
			return new CreateGroupIdOperation(actionRunner, connectionController, extendedPanId, groupcount, callback);
		}

		public IOperation MakeObtainControlAreaProfileOperation(ZigBeeNode zigBeeNode, EventHandler<ControlAreaProfileEventArgs> callback)
		{
			return new ObtainControlAreaProfileOperation(actionRunner, connectionController, zigBeeNode, callback);
		}

		public IOperation MakeObtainControlZoneIdOperation(ControlAreaNode controlAreaNode, ControlZoneKind controlZoneKind, EventHandler<ControlZoneIdEventArgs> callback)
		{
			return new ObtainControlZoneIdOperation(actionRunner, connectionController, controlAreaNode, controlZoneKind, callback);
		}

		public IOperation MakeAddToControlZoneOperation(ZigBeeNode zigBeeNode, ControlZoneKind controlZoneKind, ushort controlZoneId, EventHandler<ResultEventArgs> callback)
		{
			return new AddToControlZoneOperation(actionRunner, connectionController, zigBeeNode, controlZoneKind, controlZoneId, callback);
		}

		public IOperation MakeAddToControlAreaOperation(ZigBeeNode zigBeeNode, ControlAreaProfile controlAreaProfile, EventHandler<ResultEventArgs> callback)
		{
			return new AddToControlAreaOperation(actionRunner, connectionController, zigBeeNode, controlAreaProfile, callback);
		}

		/// <summary>
		/// Builds GetSwVersionDeviceOperation, whose type name differs from this method's name.
		/// </summary>
		public IOperation MakeGetSoftwareVersionOperation(ZigBeeNode zigBeeNode, EventHandler<StringEventArgs> callback)
		{
			return new GetSwVersionDeviceOperation(actionRunner, connectionController, zigBeeNode, callback);
		}

		public IOperation MakeGetDeviceInfoOperation(ZigBeeNode zigBeeNode, EventHandler<DeviceInfoEventArgs> callback)
		{
			return new GetDeviceInfoOperation(actionRunner, connectionController, zigBeeNode, callback);
		}

		public IOperation MakeResetToFactoryNewOperation(EventHandler<StringEventArgs> callback)
		{
			return new ResetToFactoryNewOperation(actionRunner, connectionController, callback);
		}

		public IOperation MakeMemoryReadOperation(ZigBeeNode zigBeeNode, ushort bank, ushort subbank, ushort address, byte length, EventHandler<ReadMemoryBankDoneEventArgs> callback)
		{
			// Unlike the other constructors, the memory operations take the callback right after
			// the shared services and before the node, bank, subbank, address and length, so the
			// argument order differs from this method's own.
			return new ReadMemoryBankOperation(actionRunner, connectionController, callback, zigBeeNode, bank, subbank, address, length);
		}

		public IOperation MakeMemoryWriteOperation(ZigBeeNode zigBeeNode, ushort bank, ushort subbank, ushort address, byte[] data, EventHandler<WriteMemoryBankDoneEventArgs> callback)
		{
			// Same reordering as the read operation: the callback comes before the node, bank,
			// subbank, address and data.
			return new WriteMemoryBankOperation(actionRunner, connectionController, callback, zigBeeNode, bank, subbank, address, data);
		}

		#endregion

		/// <summary>
		/// Set once in the constructor and shared by every operation this factory creates.
		/// </summary>
		readonly IActionRunner actionRunner;
		readonly IConnectionController connectionController;
	}
}
