/*
 * Adds a mutable 16-bit network address to a ZigBee node. Equality is defined over device type,
 * extended PAN id, IEEE address and network address, with a hash built from the same fields so
 * that equal entries hash alike.
 */
using System;

namespace ZigbeeIoLib.Proxies
{
    /// <summary>
    /// This NeighborTableEntry extends the ZigBeeNode class with a network address.
    /// </summary>
    internal class NeighborTableEntry : ZigBeeNode
    {
        private UInt16 networkAddress;
        public UInt16 NetworkAddress
        {
            get { return networkAddress; }
            set { networkAddress = value; }
        }

        public NeighborTableEntry(UInt64 ieeeAddress, UInt64 extendedPanId, ZigBeeNode.DeviceType deviceType, UInt16 networkAddress)
            : base(ieeeAddress, extendedPanId, deviceType)
        {
            this.networkAddress = networkAddress;
        }

        public override bool Equals(object obj)
        {
            // Comparing exact runtime types means an entry never equals a plain ZigBeeNode or
            // another subclass, even with the same fields, which keeps Equals symmetric.
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            NeighborTableEntry other = (NeighborTableEntry)obj;

            if (this.Devicetype != other.Devicetype)
                return false;
            
            if (this.ExtendedPanId != other.ExtendedPanId)
                return false;
            
            if (this.IeeeAddress != other.IeeeAddress)
                return false;
            
            if (this.NetworkAddress != other.NetworkAddress)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Uses the same four fields as Equals, so equal entries always hash alike; XOR can
            // make different entries collide, which costs only lookup speed.
            return Devicetype.GetHashCode() ^
                   ExtendedPanId.GetHashCode() ^
                   IeeeAddress.GetHashCode() ^
                   networkAddress.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("DeviceType: {0}, ExtendedPanId: {1}, IeeeAddress: {2}, NetworkAddress: {3}", 
                Devicetype, 
                ExtendedPanId, 
                IeeeAddress,
                NetworkAddress
            );
        }
    }
}
