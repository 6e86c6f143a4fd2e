/*
 * Exposes software-version and device-info queries for a node as requests whose results arrive
 * later as events. Each Get method passes a start call to CallSafeOperationStart along with a
 * second delegate that routes to the same private handler. The start call hands that handler to
 * the operations object as its completion callback. The handler then forwards the event args to
 * the public event through BeginAsyncEventHandlerInvoke. Subscribing and unsubscribing are
 * synchronized on the instance.
 */
using System;
using System.Runtime.CompilerServices;
using ZigbeeIoLib.Operations;

namespace ZigbeeIoLib.DeviceInfo
{
	internal class DeviceInfo : InterfacePort, IDeviceInfo
	{
		readonly IDeviceInfoOperations deviceInfoOperations;
		
		/// <summary>
		/// Backing delegates for the public events; they are changed only inside the synchronized
		/// accessors below.
		/// </summary>
		EventHandler<StringEventArgs> swVersionReturned;
		EventHandler<DeviceInfoEventArgs> deviceInfoReturned;
		
		public DeviceInfo (IDeviceInfoOperations deviceInfoOperations)
		{
			this.deviceInfoOperations = deviceInfoOperations;
		}
		
		#region events
		
		public event EventHandler<StringEventArgs> SwVersionReturned {
			// Synchronized locks the instance, so two threads subscribing at once cannot lose one
			// of the combined delegate updates.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				swVersionReturned += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				swVersionReturned -= value;
			}
		}
		
		public event EventHandler<DeviceInfoEventArgs> DeviceInfoReturned {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				deviceInfoReturned += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				deviceInfoReturned -= value;
			}
		}
		
		#endregion events
		
		#region methods
		
		public void GetSoftwareVersion (ZigBeeNode node)
		{
			// The second lambda gives CallSafeOperationStart a way to report through the same
			// handler as a normal completion.
			CallSafeOperationStart<StringEventArgs>(() => 
				deviceInfoOperations.StartGetSoftwareVersionOperation(
					node, 
					OnSoftwareVersionReturned),
				(sender, e) => OnSoftwareVersionReturned(sender, e));
		}

		public void GetDeviceInfo(ZigBeeNode node)
		{
			CallSafeOperationStart<DeviceInfoEventArgs>(() => 
				deviceInfoOperations.StartGetDeviceInfoOperation(
					node, 
					OnDeviceInfoReturned),
				(sender, e) => OnDeviceInfoReturned(sender, e));
		}
		#endregion methods
		
		#region event handlers
		
		void OnSoftwareVersionReturned(object sender, StringEventArgs e)
		{
			// Reading the delegate into a local first means a subscriber removed after the null
			// check cannot leave a null to invoke.
			var swVersionReturnedCopy = swVersionReturned;
			if (swVersionReturnedCopy != null) {
				BeginAsyncEventHandlerInvoke<StringEventArgs>(swVersionReturnedCopy, e);
			}
		}
		
		void OnDeviceInfoReturned(object sender, DeviceInfoEventArgs e)
		{
			var deviceInfoReturnedCopy = deviceInfoReturned;
			if (deviceInfoReturnedCopy != null) {
				BeginAsyncEventHandlerInvoke<DeviceInfoEventArgs>(deviceInfoReturnedCopy, e);
			}
		}
		
		#endregion event handlers
	}
}
