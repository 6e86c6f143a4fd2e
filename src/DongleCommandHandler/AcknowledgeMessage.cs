/*
 * Parses an acknowledgement command whose first two arguments are a signed return value and a
 * sequence number, and keeps the remaining arguments as Arguments. Parse turns any
 * ArgumentException from the constructor into a null result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Philips.FlexUnit;

namespace ZigbeeIoLib.DongleCommandHandler
{
    class AcknowledgeMessage : DeviceMessage
    {
        /// <summary>
        /// A return value of zero is the only value that callers treat as success.
        /// </summary>
        public const sbyte ACK_SUCCESS = 0;
		private sbyte returnValue;
        private byte sequenceNumber;
        private IList<string> arguments;

        public sbyte ReturnValue
        {
            get { return this.returnValue; }
        }

        public byte SequenceNumber
        {
            get { return this.sequenceNumber; }
        }

        public IList<string> Arguments
        {
            get { return this.arguments; }
        }

		public AcknowledgeMessage(DateTime timestamp, Command cmd) : base(timestamp)
        {                            
			if (cmd.Arguments.Count < 2) {
				throw new ArgumentException("Specified cmd not of type AcknowledgeMessage");
			}

            // The parse uses the invariant culture. For example, "-3" parses, while "200" is
            // outside the sbyte range of -128 to 127, so it throws and Parse returns null.
            if (!sbyte.TryParse(cmd.Arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out this.returnValue))
            {
                throw new ArgumentException("Eror while parsing result value");
            }

            if (!byte.TryParse(cmd.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out this.sequenceNumber))
            {
                throw new ArgumentException("Eror while parsing sequence number");
            }

            // The list is copied so that removing the two header values leaves the command's own
            // argument list untouched.
            this.arguments = new List<string>(cmd.Arguments);
            this.arguments.RemoveAt(0); //return value
            this.arguments.RemoveAt(0); //sequence nr
        }
        
		public static DeviceMessage Parse(DateTime timestamp, Command cmd)
        {
            try
            {
                return new AcknowledgeMessage(timestamp, cmd);
            }
            catch (ArgumentException)
            {
                // Null tells the caller that the command is not a well-formed acknowledgement.
                return null;
            }
        }
    }
}
