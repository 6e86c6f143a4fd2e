/*
 * Builds inter-PAN identify requests aimed at a long IEEE address and parses the response status.
 * Responses are matched against the sequence number that the last SendMessage stored in a static
 * field.
 */
using System;
using Philips.FlexUnit;
using ZigBee;

namespace ZigbeeIoLib.DongleCommandHandler
{
	internal class InterpanIdentifyMessage : DeviceMessage
	{	
		private static string component = "Commissioning";
		private static string function = "InterpanIdentify";
		private static readonly string request = "REQ";
		private static readonly string response = "RSP";

		private static readonly Command COMMAND_MESSAGE = new Command(CommandOptions.Partial, component, function, response);

		public static Command Type
		{
			get { return COMMAND_MESSAGE; }
		}
		
		static byte sequenceNr;
		Command command;
		Error errorResult;
		
		public InterpanIdentifyMessage(DateTime timestamp, Command cmd) : base(timestamp)
		{
			if (cmd != COMMAND_MESSAGE) {
				throw new ArgumentException("Specified cmd not of type " + GetType().Name);
			}
			if (cmd.Arguments.Count > 2) {
				if (byte.Parse(cmd.Arguments[1]) == sequenceNr) {
					this.command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);
					this.errorResult = (Error)byte.Parse(cmd.Arguments[2]);
					// An OK status is downgraded to a failure when the response carries more than
					// three arguments.
					if (this.errorResult == Error.ERR_OK && cmd.Arguments.Count > 3)
					{
						this.errorResult = Error.ERR_FAILED;
					}
				}
			}
		}
		
		public static DeviceMessage Parse(DateTime timestamp, Command cmd)
        {            
			return new InterpanIdentifyMessage(timestamp, cmd);
		}
		
		public static Command SendMessage(byte sequenceNr, ulong ieeeAddress, ushort? identifyTimeout)
		{
			InterpanIdentifyMessage.sequenceNr = sequenceNr;
			// The timeout is appended only when one is given; otherwise the request ends after the
			// address.
			if (identifyTimeout.HasValue) {
				return new Command(component, function, request, sequenceNr, Address.Long(ieeeAddress), identifyTimeout);
			} else {
				return new Command(component, function, request, sequenceNr, Address.Long(ieeeAddress));
			}
		}
				
		public Error ErrorResult
		{
			get { return this.errorResult; }
		}
	}
}
