/*
 * Version and factory-reset requests are answered through string events, while the firmware-update
 * check answers directly as a bool.
 */
using System;

namespace ZigbeeIoLib
{
    public interface IDeviceProperties
    {
        void GetVersionNumber();
        event EventHandler<StringEventArgs> VersionNumber;
        void ResetToFactoryNew();
        event EventHandler<StringEventArgs> ResetToFactoryResult;
        bool CheckFirmwareUpdateRequired();
    }
}
