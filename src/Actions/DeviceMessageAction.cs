/*
 * Pairs a device-message callback with one message so the call can be run later as an IAction.
 */
using ZigbeeIoLib.DongleCommandHandler;

namespace ZigbeeIoLib.Actions
{
    internal class DeviceMessageAction : IAction
    {
        public DeviceMessageAction(DeviceMessageReceivedDelegate callback, DeviceMessage message)
        {
            this.callback = callback;
            this.message = message;
        }

        /// <summary>
        /// A null callback makes this do nothing. A non-null one receives the exact message
        /// captured at construction.
        /// </summary>
        public void Execute()
        {
            if (callback != null)
            {
                callback(message);
            }
        }

        private readonly DeviceMessageReceivedDelegate callback;
        private readonly DeviceMessage message;
    }
}
