/*
 * Base for messages received from the dongle; it records a timestamp and an optional ZigBee source
 * address that only subclasses can set.
 */
using System;

namespace ZigbeeIoLib.DongleCommandHandler
{
	internal abstract class DeviceMessage
	{
		private DateTime timestamp;
		public DateTime Timestamp
		{
			get { return this.timestamp; }
		}

		private int? zigbeeSource = null;
		public int? ZigbeeSource
		{
			get
			{
				return this.zigbeeSource;
			}
			protected set
			{
				this.zigbeeSource = value;
			}
		}

		protected DeviceMessage()
		{
			// Without an explicit timestamp, the local current time at construction is used.
			this.timestamp = DateTime.Now;
		}
		
		protected DeviceMessage(DateTime timestamp)
		{
			this.timestamp = timestamp;
		}
		
		protected DeviceMessage(DateTime timestamp, int? zigbeeSource)
			: this(timestamp)
		{
			this.zigbeeSource = zigbeeSource;
		}
	}
}
