/*
 * Holds the control-area, heartbeat and configuration group ids as a serializable value object.
 * Equality and hashing compare all three ids, and the parameterless constructor fills them from
 * the default constants.
 */
namespace ZigbeeIoLib
{
    [System.Serializable]
    public class ControlAreaProfile
    {
        public const ushort DefaultControlAreaGroupId = 0x0a;
        public const ushort DefaultConfigurationGroupId = 0x0b;
        public const ushort DefaultHeartbeatGroupId = 0x0c;

        private ushort controlAreaGroupId;
        private ushort heartbeatGroupId;
        private ushort configurationGroupId;

        public ushort ControlAreaGroupId
        {
            set => controlAreaGroupId = value;
            get => controlAreaGroupId;
        }
        public ushort HeartbeatGroupId
        {
            set => heartbeatGroupId = value;
            get => heartbeatGroupId;
        }
        public ushort ConfigurationGroupId
        {
            set => configurationGroupId = value;
            get => configurationGroupId;
        }

        public ControlAreaProfile(ushort controlAreaGroupId, ushort heartbeatGroupId, ushort configurationGroupId)
        {
            this.controlAreaGroupId = controlAreaGroupId;
            this.heartbeatGroupId = heartbeatGroupId;
            this.configurationGroupId = configurationGroupId;
        }

        /// <summary>
        /// The defaults go in constructor parameter order (control area, heartbeat, configuration),
        /// so heartbeat gets 0x0c and configuration gets 0x0b, even though the constants are
        /// declared in a different order.
        /// </summary>
        public ControlAreaProfile()
            :
            this(DefaultControlAreaGroupId, DefaultHeartbeatGroupId, DefaultConfigurationGroupId)
        {
        }

        public override bool Equals(object obj)
        {
            // Because the runtime types must match exactly, a subclass instance never equals a
            // base instance, even when all three ids agree.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var other = (ControlAreaProfile)obj;

            return (controlAreaGroupId == other.controlAreaGroupId &&
                    heartbeatGroupId == other.heartbeatGroupId &&
                    configurationGroupId == other.configurationGroupId);
        }

        /// <summary>
        /// Equal profiles give equal hashes, as Equals requires. Because the three hashes are
        /// XORed, swapped ids hash alike, but Equals still tells those profiles apart.
        /// </summary>
        public override int GetHashCode()
        {
            return heartbeatGroupId.GetHashCode() ^
                configurationGroupId.GetHashCode() ^
                controlAreaGroupId.GetHashCode();
        }
    }
}
