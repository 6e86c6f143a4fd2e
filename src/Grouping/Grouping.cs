/*
 * Exposes grouping requests (defining and obtaining control zone ids and control area profiles,
 * and adding nodes to zones or areas) as calls whose results arrive as events. Each public method
 * passes a start call to CallSafeOperationStart along with a second delegate routing to the same
 * private handler. The start call gives that handler to the operations object as its completion
 * callback. The two Define handlers turn a created group-id list into zone or profile event args;
 * the other handlers forward the args they receive unchanged. Every handler raises its event
 * through BeginAsyncEventHandlerInvoke, and event subscription is synchronized on the instance.
 */
using System;
using System.Runtime.CompilerServices;
using ZigbeeIoLib.Operations;

namespace ZigbeeIoLib.Grouping
{
	internal class Grouping : InterfacePort, IGrouping
	{
		readonly IGroupingOperations groupingOperations;

		/// <summary>
		/// Each backing delegate is changed only inside its synchronized accessor, and each is read
		/// once into a local before it is raised.
		/// </summary>
		EventHandler<ControlZoneIdEventArgs> controlZoneIdDefined;
		EventHandler<ControlAreaProfileEventArgs> controlAreaProfileDefined;
		EventHandler<ControlZoneIdEventArgs> controlZoneIdObtained;
		EventHandler<ControlAreaProfileEventArgs> controlAreaProfileObtained;
		EventHandler<ResultEventArgs> addedToControlZone;
		EventHandler<ResultEventArgs> addedToControlArea;
		
		public Grouping (IGroupingOperations groupingOperations)
		{
			this.groupingOperations = groupingOperations;
		}
		
		#region events
		
		public event EventHandler<ControlZoneIdEventArgs> ControlZoneIdDefined {
			// Synchronized accessors lock the instance, so concurrent subscribe and unsubscribe
			// calls cannot lose an update to the combined delegate.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				controlZoneIdDefined += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				controlZoneIdDefined -= value;
			}
		}
		
		public event EventHandler<ControlAreaProfileEventArgs> ControlAreaProfileDefined {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				controlAreaProfileDefined += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				controlAreaProfileDefined -= value;
			}
		}
		
		public event EventHandler<ControlZoneIdEventArgs> ControlZoneIdObtained {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				controlZoneIdObtained += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				controlZoneIdObtained -= value;
			}
		}
		
		public event EventHandler<ControlAreaProfileEventArgs> ControlAreaProfileObtained {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				controlAreaProfileObtained += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				controlAreaProfileObtained -= value;
			}
		}
		
		public event EventHandler<ResultEventArgs> AddedToControlZone {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				addedToControlZone += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				addedToControlZone -= value;
			}
		}
		
		public event EventHandler<ResultEventArgs> AddedToControlArea {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				addedToControlArea += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				addedToControlArea -= value;
			}
		}
		#endregion events
		
		#region methods
		
		public void DefineControlZoneId (ulong extendedPanId)
		{
			// A control zone needs a single group id, so one id is requested for the given
			// extended PAN id.
			CallSafeOperationStart<GroupIdCreatedEventArgs>(() => 
				groupingOperations.StartCreateGroupIdOperation(
					extendedPanId, 
					1, 
					OnControlZoneIdDefined),
				(sender, e) => OnControlZoneIdDefined(sender, e));
		}

		public void DefineControlAreaProfile (ulong extendedPanId)
		{
			// A control area profile is built from three group ids, so three are requested; the
			// handler later consumes them in list order.
			CallSafeOperationStart<GroupIdCreatedEventArgs>(() => 
				groupingOperations.StartCreateGroupIdOperation(
					extendedPanId, 
					3, 
					OnControlAreaProfileDefined),
				(sender, e) => OnControlAreaProfileDefined(sender, e));
		}
		
		/// <summary>
		/// The result is reported as ControlZoneIdEventArgs from the operation itself, with no
		/// conversion, unlike the Define calls.
		/// </summary>
		public void ObtainControlZoneId (ControlAreaNode controlAreaNode, ControlZoneKind controlZoneKind)
		{
			CallSafeOperationStart<ControlZoneIdEventArgs>(() => 
				groupingOperations.StartObtainControlZoneIdOperation(
					controlAreaNode, 
					controlZoneKind, 
					OnControlZoneIdObtained),
				(sender, e) => OnControlZoneIdObtained(sender, e));
		}

		public void ObtainControlAreaProfile (ZigBeeNode zigBeeNode)
		{
			CallSafeOperationStart<ControlAreaProfileEventArgs>(() => 
				groupingOperations.StartObtainControlAreaProfileOperation(
					zigBeeNode, 
					OnControlAreaProfileObtained),
				(sender, e) => OnControlAreaProfileObtained(sender, e));
		}

		/// <summary>
		/// The zone id passed in is forwarded as is; the outcome is only a result code in
		/// ResultEventArgs.
		/// </summary>
		public void AddToControlZone (ControlAreaNode controlAreaNode, ControlZoneKind controlZoneKind, ushort controlZoneId)
		{
			CallSafeOperationStart<ResultEventArgs>(() => 
				groupingOperations.StartAddToControlZoneOperation(
					controlAreaNode, 
					controlZoneKind, 
					controlZoneId,
					OnAddedToControlZone),
				(sender, e) => OnAddedToControlZone(sender, e));
		}

		public void AddToControlArea (ZigBeeNode zigBeeNode, ControlAreaProfile controlAreaProfile)
		{
			CallSafeOperationStart<ResultEventArgs>(() => 
				groupingOperations.StartAddToControlAreaOperation(
					zigBeeNode, 
					controlAreaProfile,
					OnAddedToControlArea),
				(sender, e) => OnAddedToControlArea(sender, e));
		}

		#endregion methods
		
		#region event handlers
		
		/// <summary>
		/// The first created id becomes the zone id. With an empty list, the event still fires with
		/// id 0 and the operation's error code, so subscribers must check the error code.
		/// </summary>
		void OnControlZoneIdDefined (object sender, GroupIdCreatedEventArgs e)
		{
			ushort controlZoneId = 0;
			if (e.groupIdList.Count > 0) {
				controlZoneId = e.groupIdList[0];
			}
			
			ControlZoneIdEventArgs cze = new ControlZoneIdEventArgs (controlZoneId, e.Errorcode);
			// The local copy keeps a subscriber that unsubscribes after the null check from
			// causing a null invocation.
			var controlZoneIdDefinedCopy = controlZoneIdDefined;
			if (controlZoneIdDefinedCopy != null) {
				BeginAsyncEventHandlerInvoke<ControlZoneIdEventArgs>(controlZoneIdDefinedCopy, cze);
			}
		}
		
		void OnControlAreaProfileDefined (object sender, GroupIdCreatedEventArgs e)
		{
			// With fewer than three ids the event still fires, carrying a null profile with the
			// operation's error code.
			ControlAreaProfile controlAreaProfile = null;
			if (e.groupIdList.Count >= 3) {
				// The profile takes the first three ids in order; any further ids in the list are
				// ignored.
				controlAreaProfile = new ControlAreaProfile (e.groupIdList[0], e.groupIdList[1], e.groupIdList[2]);
			}
			ControlAreaProfileEventArgs cape = new ControlAreaProfileEventArgs (controlAreaProfile, e.Errorcode);

			var controlAreaProfileDefinedCopy = controlAreaProfileDefined;
			if (controlAreaProfileDefinedCopy != null) {
				BeginAsyncEventHandlerInvoke<ControlAreaProfileEventArgs>(controlAreaProfileDefinedCopy, cape);
			}
		}
		
		void OnControlZoneIdObtained (object sender, ControlZoneIdEventArgs e)
		{
			// Events that need no conversion pass the operation's args straight through to
			// subscribers.
			var controlZoneIdObtainedCopy = controlZoneIdObtained;
			if (controlZoneIdObtainedCopy != null) {
				BeginAsyncEventHandlerInvoke<ControlZoneIdEventArgs>(controlZoneIdObtainedCopy, e);
			}
		}
		
		void OnControlAreaProfileObtained (object sender, ControlAreaProfileEventArgs e)
		{
			var controlAreaProfileObtainedCopy = controlAreaProfileObtained;
			if (controlAreaProfileObtainedCopy != null) {
				BeginAsyncEventHandlerInvoke<ControlAreaProfileEventArgs>(controlAreaProfileObtainedCopy, e);
			}
		}
		
		void OnAddedToControlZone (object sender, ResultEventArgs e)
		{
			var addedToControlZoneCopy = addedToControlZone;
			if (addedToControlZoneCopy != null) {
				BeginAsyncEventHandlerInvoke<ResultEventArgs>(addedToControlZoneCopy, e);
			}
		}

		void OnAddedToControlArea (object sender, ResultEventArgs e)
		{
			var addedToControlAreaCopy = addedToControlArea;
			if (addedToControlAreaCopy != null) {
				BeginAsyncEventHandlerInvoke<ResultEventArgs>(addedToControlAreaCopy, e);
			}
		}
		
		#endregion event handlers
	}
}
