/*
 * Describes a ZigBee device by its IEEE address, extended PAN id, device type and an inter-PAN
 * scan flag. It provides value equality and an invariant hexadecimal string form.
 */
using System;
using System.Globalization;

namespace ZigbeeIoLib
{
    [Serializable]
    public class ZigBeeNode : IEquatable<ZigBeeNode>
    {
        public enum DeviceType
        {
            DEVICETYPE_COORDINATOR,
            DEVICETYPE_ROUTER,
            DEVICETYPE_ENDDEVICE,
            DEVICETYPE_NONE
        };

        public ZigBeeNode(ulong ieeeAddress, ulong extendedPanId, DeviceType deviceType)
            : this(ieeeAddress, extendedPanId, deviceType, false)
        {
        }

        public ZigBeeNode(ulong ieeeAddress, ulong extendedPanId, DeviceType devicetype, bool interPanScanResult)
        {
            this.Devicetype = devicetype;
            this.IeeeAddress = ieeeAddress;
            this.ExtendedPanId = extendedPanId;
            this.InterPanScanResult = interPanScanResult;
        }
        public DeviceType Devicetype { get; set; }
        public ulong IeeeAddress { get; set; }
        public ulong ExtendedPanId { get; set; }
        public bool InterPanScanResult { get; set; }

        public bool Equals( ZigBeeNode other )
        {   
            if( other == null )
            {
                return false;
            }

            // InterPanScanResult is not compared, so a node found by an inter-PAN scan equals the
            // same node found another way.
            return (Devicetype == other.Devicetype && IeeeAddress == other.IeeeAddress && ExtendedPanId == other.ExtendedPanId);
        }

        public override bool Equals(object obj)
        {
            // A null argument or an object that is not a ZigBeeNode becomes null here, and the
            // typed Equals then returns false.
            return Equals(obj as ZigBeeNode);
        }

        public override int GetHashCode()
        {
            // Only IeeeAddress is hashed, and Equals also compares it, so equal nodes hash alike.
            // Because the properties are settable, changing IeeeAddress on a node already used as
            // a dictionary key changes its hash.
            return IeeeAddress.GetHashCode();
        }

        public override string ToString()
        {
            // X16 pads to sixteen hex digits, so an IeeeAddress of 0x1A prints as
            // 000000000000001A, regardless of the current culture.
            return
                string.Format(
                    CultureInfo.InvariantCulture,
                    "(Devicetype: {0}, IeeeAddress: {1:X16}, ExtendedPanId: {2:X16})",
                    Devicetype,
                    IeeeAddress,
                    ExtendedPanId);
        }
    };
}
