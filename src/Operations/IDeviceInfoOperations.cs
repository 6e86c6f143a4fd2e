/*
 * Starts per-node software version and device info reads, returning an immediate Error; results
 * arrive through the callback.
 */
using System;

namespace ZigbeeIoLib.Operations
{
    internal interface IDeviceInfoOperations
    {
        Error StartGetSoftwareVersionOperation(ZigBeeNode zigBeeNode, EventHandler<StringEventArgs> callback);

        Error StartGetDeviceInfoOperation(ZigBeeNode zigBeeNode, EventHandler<DeviceInfoEventArgs> callback);
     }
}
