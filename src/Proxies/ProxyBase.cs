/*
 * Shared base for dongle proxies. It holds the command handler, the action runner, the component
 * name and a timer manager from the runner, and registers an acknowledgement handler for the
 * component. That handler accepts only acks whose sequence number equals the proxy's current
 * SequenceNr.
 */
using Philips.FlexUnit;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.DongleCommandHandler;

namespace ZigbeeIoLib.Proxies
{
	internal class ProxyBase
	{
        /// <summary>
        /// Request timeout passed with dongle requests; subclasses such as ZclProxy use it.
        /// </summary>
        internal const int ShortTimeout = 200;

        public ProxyBase(IDongleCmdHandler dongleCmdHandler, IActionRunner actionRunner, string component)
		{
			this.DongleCmdHandler = dongleCmdHandler;
			this.ActionRunner = actionRunner;
			this.Component = component;
			this.Timer = actionRunner.NewZigBeeIoTimerManager();

			// The handler is registered during construction, so acks for this component are routed
			// here from the moment the proxy exists.
			dongleCmdHandler.RegisterAckHandler(Component, ParseAckCommand);
		}
		
		internal string Component
		{
			get; private set;
		}

		internal IDongleCmdHandler DongleCmdHandler
		{
			get; private set;
		}
		
		internal IActionRunner ActionRunner
		{
			get; private set;
		}
		
		internal IZigBeeIoTimerManager Timer
		{
			get; private set;
		}
		
		internal AcknowledgeMessage AckMessage
		{
			get; private set;
		}

		protected byte SequenceNr
		{
			get; set;
		}

		/// <summary>
		/// An ack with any other sequence number clears AckMessage, so a stale ack cannot be read
		/// as the result of the current request.
		/// </summary>
		bool ParseAckCommand(AcknowledgeMessage ackMessage)
		{
			if (ackMessage.SequenceNumber == SequenceNr)
			{
				AckMessage = ackMessage;
				return true;
			}
			else
			{
				AckMessage = null;
				return false;
			}
		}
	}
}
