/*
 * Result event argument types that carry either a ZigBee node list or device info alongside the
 * Error code passed to ResultEventArgs. The error-only constructors leave the payload field null.
 */
using System.Collections.Generic;
using ZigbeeIoLib.Proxies;

namespace ZigbeeIoLib
{
    public class ZigbeeNodeListEventArgs : ResultEventArgs
    {
        /// <summary>
        /// Public field; stays null when the error-only constructor is used.
        /// </summary>
        public List<ZigBeeNode> zigbeeNodeList;

        public ZigbeeNodeListEventArgs(Error error) : base(error)
		{
        }

        public ZigbeeNodeListEventArgs(List<ZigBeeNode> value, Error error) : base(error)
		{
        	this.zigbeeNodeList = value;
        }
    }

    public class DeviceInfoEventArgs : ResultEventArgs
    {
        public DeviceInfoData deviceInfoData;

        public DeviceInfoEventArgs(Error error) : base(error)
		{
        }

        public DeviceInfoEventArgs(DeviceInfoData deviceInfoData, Error err) : base(err)
        {
            this.deviceInfoData = deviceInfoData;
        }

        /// <summary>
        /// Reads and writes the same storage as the public deviceInfoData field.
        /// </summary>
        public DeviceInfoData DeviceInfoData
        {
            get { return deviceInfoData; }
            set { deviceInfoData = value; }
        }
    }
}
