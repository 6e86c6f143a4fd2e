/*
 * Event argument types that each carry a result code from ResultEventArgs plus one outcome value:
 * an extended PAN id, a control zone id or a control area profile. Each type also has an
 * error-only constructor for failures, which leaves the value at its default of 0 or null.
 */
using System;

namespace ZigbeeIoLib
{
    public class NetworkStartedEventArgs : ResultEventArgs
    {
        public UInt64 extendedPanId;

        public NetworkStartedEventArgs(Error error) :
            base(error)
        {
        }
        public NetworkStartedEventArgs(UInt64 value, Error error) :
            base(error)
        {
            this.extendedPanId = value;
        }
    }

    public class ControlZoneIdEventArgs : ResultEventArgs
    {
        public ushort controlZoneId;

        public ControlZoneIdEventArgs(Error error) :
            base(error)
        {
        }

        public ControlZoneIdEventArgs(ushort controlZoneId, Error error) :
            base(error)
        {
            this.controlZoneId = controlZoneId;
        }
    }

    public class ControlAreaProfileEventArgs : ResultEventArgs
    { 
        public ControlAreaProfile controlAreaProfile;

        public ControlAreaProfileEventArgs(Error error) :
            base(error)
        {
        }
        public ControlAreaProfileEventArgs(ControlAreaProfile controlAreaProfile, Error error) :
            base(error)
        {
            this.controlAreaProfile = controlAreaProfile;
        }
    }
}
