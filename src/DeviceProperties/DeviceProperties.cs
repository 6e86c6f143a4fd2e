/*
 * Exposes the device's version query and factory reset as events. Each public call starts an
 * operation on the injected IDevicePropertiesOperations through the base class's
 * CallSafeOperationStart. The operation's completion reaches a private handler, which forwards the
 * StringEventArgs to the matching public event through BeginAsyncEventHandlerInvoke.
 * CheckFirmwareUpdateRequired skips the operations object and asks ZigbeeIoLib directly.
 */
using System;
using ZigbeeIoLib.Operations;
using System.Runtime.CompilerServices;

namespace ZigbeeIoLib.DeviceProperties
{
    class DeviceProperties : InterfacePort, IDeviceProperties
    {
        private readonly IDevicePropertiesOperations devicePropertiesOperations;

        public DeviceProperties(IDevicePropertiesOperations devicePropertiesOperations)
        {
            this.devicePropertiesOperations = devicePropertiesOperations;
        }

        public event EventHandler<StringEventArgs> VersionNumber;
        public event EventHandler<StringEventArgs> ResetToFactoryResult;

        public void GetVersionNumber()
        {
            // The same completion handler is passed twice: once inside the start lambda and once
            // as the second argument to CallSafeOperationStart.
            CallSafeOperationStart<StringEventArgs>(() => devicePropertiesOperations.StartGetVersionNumberOperation(OnVersionNumberReceived), OnVersionNumberReceived);
        }

        public void ResetToFactoryNew()
        {
            CallSafeOperationStart<StringEventArgs>(() => devicePropertiesOperations.StartResetToFactoryNewOperation(OnResetToFactoryNewCommandProcessed), OnResetToFactoryNewCommandProcessed);
        }

        public bool CheckFirmwareUpdateRequired()
        {
            return ZigbeeIoLib.CheckFirmwareUpdateRequired();
        }

        private void OnResetToFactoryNewCommandProcessed(object sender, StringEventArgs e)
        {
            // The event is copied to a local first, so a subscriber removed between the null check
            // and the call cannot leave a null delegate. With no subscribers the result is
            // dropped.
            EventHandler<StringEventArgs> handler = ResetToFactoryResult;
            if (handler != null)
            {
                BeginAsyncEventHandlerInvoke(handler, e);
            }
        }

        private void OnVersionNumberReceived(object sender, StringEventArgs e)
        {
            EventHandler<StringEventArgs> handler = VersionNumber;
            if (handler != null)
            {
                BeginAsyncEventHandlerInvoke(handler, e);
            }
        }
    }
}
