/*
 * Builds ZDP IEEE-address requests and parses the matching responses. SendMessage stores its
 * sequence number in a static field shared by all instances, and the constructor fills in results
 * only for a response carrying that number. As a result, only the most recently sent request can
 * be matched.
 */
using System;
using System.Globalization;
using Philips.FlexUnit;
using ZigBee;

namespace ZigbeeIoLib.DongleCommandHandler
{
	internal class IeeeAddressRequestMessage : DeviceMessage
	{
		private static readonly string component = "Zdp";
		private static readonly string function = "IeeeAddrReq";
		private static readonly string request = "REQ";
		private static readonly string response = "RSP";

		private static Command COMMAND_MESSAGE = new Command(CommandOptions.Partial, component, function, response);

		public static Command Type
		{
			get { return COMMAND_MESSAGE; }
		}

		private static byte sequenceNr;
		Command command;
		Error errorResult;
		ulong ieeeAddress;
		ushort networkAddress;
		
		public IeeeAddressRequestMessage(DateTime timestamp, Command cmd) : base(timestamp)
		{
			if (cmd != COMMAND_MESSAGE) {
				throw new ArgumentException("Specified cmd not of type " + GetType().Name);
			}
			// A response with three or fewer arguments, or one with a different sequence number,
			// leaves every field at its default.
			if (cmd.Arguments.Count > 2) {
				// byte.Parse throws on non-numeric text, and Parse does not catch the exception.
				if (byte.Parse(cmd.Arguments[1]) == sequenceNr) {
					this.command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);
					this.errorResult = (Error)byte.Parse(cmd.Arguments[2]);
					if (this.errorResult == Error.ERR_OK)
					{
						if (cmd.Arguments.Count > 4) {
							// The fourth argument is read as hexadecimal after its first two
							// characters are dropped, so "0x1A" yields 26.
							this.ieeeAddress = ulong.Parse(cmd.Arguments[3].Substring(2), NumberStyles.HexNumber);						
							// Unlike the IEEE address, the network address is parsed as decimal.
							this.networkAddress = ushort.Parse(cmd.Arguments[4]);						
						}
						else
						{
							// An OK status that comes without the two address arguments is
							// reported as a failure.
							this.errorResult = Error.ERR_FAILED;
						}
					}	
				}
			}
		}
		
		public static DeviceMessage Parse(DateTime timestamp, Command cmd)
        {            
			return new IeeeAddressRequestMessage(timestamp, cmd);
		}
		
		public static Command SendMessage(byte sequenceNr, ushort nwkAddrOfInterest, Address targetAddress)
		{
			IeeeAddressRequestMessage.sequenceNr = sequenceNr;
			return new Command(component, function, request, sequenceNr, targetAddress, nwkAddrOfInterest);
		}

		public ulong IeeeAddress
		{
			get { return this.ieeeAddress; }
		}
		
		public ushort NetworkAddress
		{
			get { return this.networkAddress; }
		}

		public Error ErrorResult
		{
			get { return this.errorResult; }
		}
	}
}
