/*
 * Holds a node's capability bit mask together with its software version, model identifier and
 * memory-bank support, and derives a device type from the mask. The Capabilities setter recomputes
 * TypeOfDevice on every assignment, and both constructors go through that setter, so the type
 * always matches the current mask. Strings start empty rather than null.
 */
using System;

namespace ZigbeeIoLib
{
    [Serializable]
    public class DeviceInfoData
    {
        /// <summary>
        /// Each flag is a single bit, so flags combine with OR. Sensing flags sit in the low byte,
        /// switches in the second byte, lights in the third, and network and behaviour flags in the
        /// top byte.
        /// </summary>
        public const uint CAPABILITIES_NONE = 0x00000000;
        public const uint CAPABILITIES_OCCUPANCY_SENSING = 0x00000001;
        public const uint CAPABILITIES_ILLUMINANCE_MEASURING = 0x00000002;
        public const uint CAPABILITIES_ILLUMINANCE_LEVEL_SENSING = 0x00000004;
        public const uint CAPABILITIES_ONOFF_SWITCH = 0x00000100;
        public const uint CAPABILITIES_DIMMER_SWITCH = 0x00000200;
        public const uint CAPABILITIES_ONOFF_LIGHT = 0x00010000;
        public const uint CAPABILITIES_DIMMABLE_LIGHT = 0x00020000;
        public const uint CAPABILITIES_AREA_MONITORING = 0x01000000;
        public const uint CAPABILITIES_MULTIWAY_OPERATION = 0x02000000;
        public const uint CAPABILITIES_HEARTBEAT = 0x04000000;
        public const uint CAPABILITIES_NEEDS_WAKEUP = 0x08000000;
        public const uint CAPABILITIES_FAST_POLLING = 0x10000000;
        public const uint CAPABILITIES_ENDDEVICE = 0x20000000;
        public const uint CAPABILITIES_ROUTER = 0x40000000;
        public const uint CAPABILITIES_RESERVED = 0x80000000;

        public enum DeviceType
        {
            DeviceType_Actuator,
            DeviceType_ActiLume,
            DeviceType_CombiSensor,
            DeviceType_OccupancySensor,
            DeviceType_Remote,
            DeviceType_Unknown
        }

        uint capabilities;
        
		public DeviceInfoData() : this(CAPABILITIES_NONE, false)
        {
        }
        
		public DeviceInfoData(uint capabilities, bool deviceSupportsMemoryBanks)
        {
            this.Capabilities = capabilities;
            this.DeviceSupportsMemoryBanks = deviceSupportsMemoryBanks;
            this.SoftwareVersion = string.Empty;
            this.ModelIdentifier = string.Empty;
        }

        public uint Capabilities
        {
            get
            {
                return this.capabilities;
            }
            set
            {
                this.capabilities = value;                
				// TypeOfDevice has a private setter and is set only here, which keeps it derived
				// from the mask rather than stored independently.
				this.TypeOfDevice = InferDeviceType();
            }
        }

		public DeviceType TypeOfDevice
		{ 
			get; private set; 
		}

		public bool DeviceSupportsMemoryBanks
        {
			get; set;
        }

        public string SoftwareVersion
        {
            get; set;
        }

        public string ModelIdentifier
        {
			get; set;
        }

		public override string ToString()
		{
			return string.Format ("Capabilities: {0}, TypeOfDevice: {1}, SoftwareVersion: {2}, ModelIdentifier: {3}, DeviceSupportsMemoryBanks: {4}", 
			                      Capabilities, TypeOfDevice, SoftwareVersion, ModelIdentifier, DeviceSupportsMemoryBanks);
		}
		
		bool Match(uint flag)
		{
            // This is true only when every bit of flag is set. A flag of zero always matches.
            return (this.Capabilities & flag) == flag;
		}

		bool MatchNot(uint flag)
		{
			return ! Match(flag);
		}

		/// <summary>
		/// The rules are tried in order and the first match wins. For example, 0x00010001 (on/off
		/// light plus occupancy) fails the first rule and becomes ActiLume. 0x00000201 (occupancy
		/// plus dimmer switch) becomes OccupancySensor before the Remote rule is reached.
		/// 0x00000003 gives CombiSensor.
		/// </summary>
		DeviceType InferDeviceType()
		{
            if (Match(CAPABILITIES_ONOFF_LIGHT) && MatchNot(CAPABILITIES_OCCUPANCY_SENSING))
			{
				return DeviceType.DeviceType_Actuator;
			}

            // A dimmable light counts as ActiLume even without occupancy sensing.
            if (Match(CAPABILITIES_DIMMABLE_LIGHT) || 
			    (Match(CAPABILITIES_ONOFF_LIGHT) && Match(CAPABILITIES_OCCUPANCY_SENSING)))
			{
				return DeviceType.DeviceType_ActiLume;
			}
			
			if (Match(CAPABILITIES_OCCUPANCY_SENSING) && Match(CAPABILITIES_ILLUMINANCE_MEASURING))
			{
				return DeviceType.DeviceType_CombiSensor;
			}
							
			if (Match(CAPABILITIES_OCCUPANCY_SENSING) && MatchNot(CAPABILITIES_ONOFF_LIGHT) && MatchNot(CAPABILITIES_ILLUMINANCE_MEASURING))
			{
				return DeviceType.DeviceType_OccupancySensor;
			}
			
			if (Match(CAPABILITIES_DIMMER_SWITCH))
			{
				return DeviceType.DeviceType_Remote;
			}
			
			// Any mask that no rule matches ends up here, including CAPABILITIES_NONE.
			return DeviceType.DeviceType_Unknown;
		}
    }
}
