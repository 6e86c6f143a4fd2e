/*
 * Sends ZCL commands through the dongle and republishes ZCL commands received from the network.
 * Two independent byte counters are in play. GetNextSequenceNumber hands out ZCL frame sequence
 * numbers, while the inherited SequenceNr numbers dongle requests so that the base class can match
 * their acknowledgements. Incoming ZCL messages reach ZclMessageReceived through the subscription
 * made in the constructor and are raised through the action runner.
 */
using System;
using System.Runtime.CompilerServices;

using ZigBee;
using ZigBee.Zcl;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.DongleCommandHandler;

namespace ZigbeeIoLib.Proxies
{
	internal class ZclProxy : ProxyBase, IZcl
	{
		byte zclSeqenceNr;
		
		EventHandler<ZclCommandReceivedEventArgs> zclCommandReceived;
		
		public ZclProxy(IDongleCmdHandler dongleCmdHandler, IActionRunner actionRunner)
			: base(dongleCmdHandler, actionRunner, "Zcl")
		{
			dongleCmdHandler.DoSubscribe(ZclReceivedMessage.Type, ZclReceivedMessage.Parse, ZclMessageReceived);
		}	
		
		#region events		

		public event EventHandler<ZclCommandReceivedEventArgs> ZclCommandReceived {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				zclCommandReceived += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				zclCommandReceived -= value;
			}
		}
		#endregion events
		
		public byte GetNextSequenceNumber()
		{
			// Pre-increment on a byte means the first call returns 1 and the value wraps from 255
			// to 0.
			return ++zclSeqenceNr;
		}
		
		public void SendZclCommand(Address messageDestination, byte sourceEndpoint, ZclCommand zclCommand, EventHandler<ZclResultCallbackEventArgs> callback)
		{
			// SequenceNr must advance before sending, because the ack handler keeps only an ack
			// whose number matches the current value.
			SequenceNr++;
			
			ZclStatus zclStatus = ZclStatus.Failure;
			// Success is reported only when SendRequest returns false and the ack stored for this
			// sequence number has return value zero; every other path reports Failure.
			if (! DongleCmdHandler.SendRequest(
                ZclSendMessage.SendMessage(
                    SequenceNr, 
                    messageDestination, 
                    sourceEndpoint, 
                    zclCommand), 
                ShortTimeout))
			{
				if (AckMessage != null) {
					if (AckMessage.ReturnValue == AcknowledgeMessage.ACK_SUCCESS) {
						zclStatus = ZclStatus.Success;
					}
				}
			}
			// The callback runs synchronously on the calling thread on every path, including
			// failure.
			callback(this, new ZclResultCallbackEventArgs(zclStatus));
		}

		#region private handling of ZCL commands
		
		void OnZclCommandReceived(ZclCommandReceivedEventArgs e)
		{
			if (zclCommandReceived != null) {
				ActionRunner.EventAction<ZclCommandReceivedEventArgs>(zclCommandReceived, this, e);
			}
		}
		
		void ZclMessageReceived(DeviceMessage message)
        {
            // Messages of any other type are ignored without raising the event.
            ZclReceivedMessage zclReceivedMessage = message as ZclReceivedMessage;

            if (zclReceivedMessage == null)
            {
                return;
            }

            ZclCommandReceivedEventArgs e = new ZclCommandReceivedEventArgs(
                zclReceivedMessage.SourceAddress,
                zclReceivedMessage.DestinationEndpoint,
                zclReceivedMessage.ZclCommand);

			OnZclCommandReceived(e);
        }
        #endregion private handling of ZCL commands
	}
}
