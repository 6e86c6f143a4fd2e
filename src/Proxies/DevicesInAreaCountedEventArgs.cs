/*
 * Result event args that also carry a device count, limited to 0 through 255 by its byte type.
 */
namespace ZigbeeIoLib.Proxies
{
    internal class DevicesInAreaCountedEventArgs : ResultEventArgs
    {
        public byte numberOfDevices;

        public DevicesInAreaCountedEventArgs(byte nrOfDevices, Error error)
            : base(error)
        {
            this.numberOfDevices = nrOfDevices;
        }
    }
}
