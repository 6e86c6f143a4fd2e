/*
 * Builds reset-device requests addressed to a long IEEE address and parses the status returned in
 * the response. Matching uses the sequence number that the last SendMessage stored in a static
 * field.
 */
using System;
using Philips.FlexUnit;
using ZigBee;

namespace ZigbeeIoLib.DongleCommandHandler
{
	internal class ResetDeviceMessage : DeviceMessage
	{
		private static readonly string component = "Commissioning";
		private static readonly string function = "ResetDevice";
		private static readonly string request = "REQ";
		private static readonly string response = "RSP";

		private static Command COMMAND_MESSAGE = new Command(CommandOptions.Partial, component, function, response);

		public static Command Type
		{
			get { return COMMAND_MESSAGE; }
		}
		
		/// <summary>
		/// The sequence number is shared by all instances, so after a new SendMessage, a response
		/// to an earlier reset no longer matches.
		/// </summary>
		static byte sequenceNr;
		Command command;
		Error errorResult;
		
		public ResetDeviceMessage(DateTime timestamp, Command cmd) : base(timestamp)
		{
			if (cmd != COMMAND_MESSAGE) {
				throw new ArgumentException("Specified cmd not of type " + GetType().Name);
			}
			if (cmd.Arguments.Count > 2) {
				if (byte.Parse(cmd.Arguments[1]) == sequenceNr) {
					this.command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);
					// The status argument is taken as given, with no further check on the argument
					// count.
					this.errorResult = (Error)byte.Parse(cmd.Arguments[2]);
				}
			}
		}

		public static DeviceMessage Parse(DateTime timestamp, Command cmd)
        {            
			return new ResetDeviceMessage(timestamp, cmd);
		}

		public static Command SendMessage(byte sequenceNr, ulong deviceIeeeAddress)
		{
			// Store the number before building the request so the response it produces can be
			// matched.
			ResetDeviceMessage.sequenceNr = sequenceNr;
			return new Command(component, function, request, sequenceNr, Address.Long(deviceIeeeAddress));
		}

		public Error ErrorResult
		{
			get { return this.errorResult; }
		}
	}
}
