/*
 * Starts version-number and factory-reset operations, returning an immediate Error; string results
 * arrive through the callback.
 */
using System;

namespace ZigbeeIoLib.Operations
{
    internal interface IDevicePropertiesOperations
    {
        Error StartGetVersionNumberOperation(EventHandler<StringEventArgs> callback);

        Error StartResetToFactoryNewOperation(EventHandler<StringEventArgs> callback);
    }
}
