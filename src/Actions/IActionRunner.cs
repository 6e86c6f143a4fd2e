/*
 * Declares how callbacks are dispatched: an event handler with its sender and args, a bare
 * delegate, or a device message, plus timer managers and a clock.
 */
using System;
using ZigbeeIoLib.DongleCommandHandler;

namespace ZigbeeIoLib.Actions
{
    internal delegate void SelfActionDelegate();

    internal interface IActionRunner
    {
        void EventAction<TEventArgs>(EventHandler<TEventArgs> callback, object sender, TEventArgs e) where TEventArgs : EventArgs;

        void SelfAction(SelfActionDelegate d);

        void DeviceMessageAction(DeviceMessageReceivedDelegate callback, DeviceMessage message);

        /// <summary>
        /// Operations pass the returned wrapper, not their own handler, to dongle proxies.
        /// </summary>
        EventHandler<TEventArgs> EventActionDelegate<TEventArgs>(EventHandler<TEventArgs> callback) where TEventArgs : EventArgs;

        IZigBeeIoTimerManager NewZigBeeIoTimerManager();

        long GetElapsedMilliseconds();
    }
}
