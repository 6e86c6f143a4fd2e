/*
 * Event args carrying the ZCL status that a send callback reports for one ZCL command.
 */
namespace ZigbeeIoLib.Proxies
{
    using System;

    using ZigBee.Zcl;

    internal class ZclResultCallbackEventArgs : EventArgs
    {
        public ZclStatus zclStatus;

        public ZclResultCallbackEventArgs(ZclStatus zclStatus)
        {
            this.zclStatus = zclStatus;
        }
    }
}
