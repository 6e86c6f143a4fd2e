/*
 * Per-node queries for software version and device info; the calls are void and their results come
 * through the paired events.
 */
using System;

namespace ZigbeeIoLib
{
    public interface IDeviceInfo
    {
        void GetSoftwareVersion(ZigBeeNode node);
        event EventHandler<StringEventArgs> SwVersionReturned;

        void GetDeviceInfo(ZigBeeNode node);
        event EventHandler<DeviceInfoEventArgs> DeviceInfoReturned;
    }
}
