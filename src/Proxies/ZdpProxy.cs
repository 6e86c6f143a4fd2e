/*
 * Sends ZDP requests through the dongle command handler and turns each reply or timeout into a
 * callback delivered after a short delay. Each request increments SequenceNr, subscribes a parser
 * and reply handler for its message type, stores the caller's callback, picks the delay from the
 * destination's addressing mode and then sends. A reply or the response timer, whichever comes
 * first, unsubscribes and hands the args to a scheduling method that starts a Delayed method on
 * Timer. Only one request of each kind can be pending, since each kind has a single callback
 * field.
 */
using System;
using System.Collections.Generic;

using ZigBee;

using ZigbeeIoLib.Actions;
using ZigbeeIoLib.DongleCommandHandler;

namespace ZigbeeIoLib.Proxies
{
	internal class ZdpProxy : ProxyBase, IZdp
	{
		/// <summary>
		/// AckTimeout goes to SendRequest, and the other request timeouts go to Timer.Start as
		/// response timers.
		/// </summary>
		const int MgmtLqiReqTimerTimeout = 5000;
		const int IeeeAddressRequestTimerTimeout = 5000;
		const int NwkAddressRequestTimerTimeout = 5000;
		const int MatchDescReqTimerTimeout = 3000;
		/// <summary>
		/// Delivery delays picked by SetDelayTimeout: unicast modes get the shorter one and all
		/// other modes the longer one.
		/// </summary>
		const int ZdpUnicastDelayTimeout = 100;
		const int ZdpBroadcastDelayTimeout = 500;
		const int AckTimeout = 200;

		public ZdpProxy(IDongleCmdHandler dongleCmdHandler, IActionRunner actionRunner)
			: base(dongleCmdHandler, actionRunner, "Zdp")
		{
		}

		public void MgmtLqiReq(Address destAddress, byte startIndex, EventHandler<MgmtLqiResponseEventArgs> callback)
		{
			// The subscription and the stored callback are in place before sending, so a reply
			// handled during the send finds them.
			++SequenceNr;
			DongleCmdHandler.DoSubscribe(MgmtLqiMessage.Type, MgmtLqiMessage.Parse, MgmtLqiRsp);
			mgmtLqiRspCallback = callback;
			SetDelayTimeout(destAddress);

			// SendRequest also returns true when the handler is not open or sending fails, so that
			// case reports ERR_TIMEOUT at once instead of after the timer.
			if (!DongleCmdHandler.SendRequest(MgmtLqiMessage.SendMessage(SequenceNr, startIndex, destAddress), AckTimeout))
				Timer.Start(MgmtLqiReqTimerExpired, MgmtLqiReqTimerTimeout);
			else
				MgmtLqiReqTimerExpired();
		}

		public void IeeeAddrReq(Address destAddress, ushort nwkAddrOfInterest, EventHandler<ZdpAddressResponseCallbackEventArgs> callback)
		{
			++SequenceNr;
			DongleCmdHandler.DoSubscribe(IeeeAddressRequestMessage.Type, IeeeAddressRequestMessage.Parse, IeeeAddrReqCallback);
			ieeeAddrReqCallback = callback;
			SetDelayTimeout(destAddress);

			if (!DongleCmdHandler.SendRequest(IeeeAddressRequestMessage.SendMessage(SequenceNr, nwkAddrOfInterest, destAddress), AckTimeout))
				Timer.Start(IeeeAddrReqTimerExpired, IeeeAddressRequestTimerTimeout);
			else
				IeeeAddrReqTimerExpired();
		}

		public void NwkAddrReq(Address destAddress, ulong ieeeAddrOfInterest, EventHandler<ZdpAddressResponseCallbackEventArgs> callback)
		{
			++SequenceNr;
			DongleCmdHandler.DoSubscribe(NwkAddressRequestMessage.Type, NwkAddressRequestMessage.Parse, NwkAddrReqCallback);
			nwkAddrReqCallback = callback;
			SetDelayTimeout(destAddress);

			if (!DongleCmdHandler.SendRequest(NwkAddressRequestMessage.SendMessage(SequenceNr, ieeeAddrOfInterest, destAddress), AckTimeout))
				Timer.Start(NwkAddrReqTimerExpired, NwkAddressRequestTimerTimeout);
			else
				NwkAddrReqTimerExpired();
		}

		public void MatchDescReq(Address destAddress, ushort nwkAddrOfInterest, ushort profileId, ushort clusterId, EventHandler<ZdpMatchDescriptorResponseCallbackEventArgs> callback)
		{
			++SequenceNr;
			DongleCmdHandler.DoSubscribe(MatchDescReqMessage.Type, MatchDescReqMessage.Parse, MatchDescRsp);
			matchDescRspCallback = callback;
			SetDelayTimeout(destAddress);

			if (!DongleCmdHandler.SendRequest(MatchDescReqMessage.SendMessage(SequenceNr, nwkAddrOfInterest, profileId, clusterId, destAddress), AckTimeout))
				Timer.Start(MatchDescReqTimerExpired, MatchDescReqTimerTimeout);
			else
				MatchDescReqTimerExpired();
		}

		
		#region handle responses and events from dongle
		/// <summary>
		/// Clearing the field before invoking lets the callback start a new request of the same
		/// kind without its new callback being wiped.
		/// </summary>
		void MgmtLqiRspCallbackDelayed()
		{
			var tmp = mgmtLqiRspCallback;
			mgmtLqiRspCallback = null;
			tmp(this, mgmtLqiArgs);
		}

		void MgmtLqiRspCallback(MgmtLqiResponseEventArgs args)
		{
			// A null callback means no request is pending or its result was already delivered, so
			// these args are dropped.
			if (mgmtLqiRspCallback == null)
				return;

			mgmtLqiArgs = args;
			Timer.Start(MgmtLqiRspCallbackDelayed, delayTimeout);
		}

		void MgmtLqiReqTimerExpired()
		{
			// Once unsubscribed, a reply arriving after the timeout is no longer routed to
			// MgmtLqiRsp.
			DongleCmdHandler.UnSubscribe(MgmtLqiMessage.Type, MgmtLqiRsp);
			MgmtLqiRspCallback(new MgmtLqiResponseEventArgs(new List<NeighborTableEntry>(), 0, 0, 0, Error.ERR_TIMEOUT));
		}

		void MgmtLqiRsp(DeviceMessage message)
		{
			// Other message types are ignored, and a matching reply stops the timer so the timeout
			// path does not run.
			var mgmtLqi = message as MgmtLqiMessage;
			if (mgmtLqi == null) return;
			Timer.Stop(MgmtLqiReqTimerExpired);
			DongleCmdHandler.UnSubscribe(MgmtLqiMessage.Type, MgmtLqiRsp);
			MgmtLqiRspCallback(new MgmtLqiResponseEventArgs(mgmtLqi.NeighborTableFragment, mgmtLqi.NeighborTableEntries, mgmtLqi.StartIndex, mgmtLqi.NeighborTableListCount, Error.ERR_OK));
		}

		void SendIeeeAddrReqCallbackDelayed()
		{
			var tmp = ieeeAddrReqCallback;
			ieeeAddrReqCallback = null;
			tmp(this, ieeeAddrReqArgs);
		}

		void SendIeeeAddrReqCallback(ZdpAddressResponseCallbackEventArgs args)
		{
			if (ieeeAddrReqCallback == null)
				return;

			ieeeAddrReqArgs = args;
			Timer.Start(SendIeeeAddrReqCallbackDelayed, delayTimeout);
		}

		void IeeeAddrReqTimerExpired()
		{
			DongleCmdHandler.UnSubscribe(IeeeAddressRequestMessage.Type, IeeeAddrReqCallback);
			// Timeout result for both address requests: zero addresses with ERR_TIMEOUT.
			SendIeeeAddrReqCallback(new ZdpAddressResponseCallbackEventArgs(0, 0, Error.ERR_TIMEOUT));
		}

		void IeeeAddrReqCallback(DeviceMessage message)
		{
			var ieeeAddrReq = message as IeeeAddressRequestMessage;
			if (ieeeAddrReq == null) return;
			Timer.Stop(IeeeAddrReqTimerExpired);
			DongleCmdHandler.UnSubscribe(IeeeAddressRequestMessage.Type, IeeeAddrReqCallback);
			// Here the reply's own ErrorResult is forwarded, whereas MgmtLqi and match-descriptor
			// replies always report ERR_OK.
			SendIeeeAddrReqCallback(new ZdpAddressResponseCallbackEventArgs(ieeeAddrReq.IeeeAddress, ieeeAddrReq.NetworkAddress, ieeeAddrReq.ErrorResult));
		}

		void SendNwkAddrReqCallbackDelayed()
		{
			var tmp = nwkAddrReqCallback;
			nwkAddrReqCallback = null;
			tmp(this, nwkAddrReqArgs);
		}

		void SendNwkAddrReqCallback(ZdpAddressResponseCallbackEventArgs args)
		{
			if (nwkAddrReqCallback == null)
				return;

			nwkAddrReqArgs = args;
			Timer.Start(SendNwkAddrReqCallbackDelayed, delayTimeout);
		}

		void NwkAddrReqTimerExpired()
		{
			DongleCmdHandler.UnSubscribe(NwkAddressRequestMessage.Type, NwkAddrReqCallback);
			SendNwkAddrReqCallback(new ZdpAddressResponseCallbackEventArgs(0, 0, Error.ERR_TIMEOUT));
		}

		void NwkAddrReqCallback(DeviceMessage message)
		{
			var nwkAddrReq = message as NwkAddressRequestMessage;
			if (nwkAddrReq == null) return;
			Timer.Stop(NwkAddrReqTimerExpired);
			DongleCmdHandler.UnSubscribe(NwkAddressRequestMessage.Type, NwkAddrReqCallback);
			SendNwkAddrReqCallback(new ZdpAddressResponseCallbackEventArgs(nwkAddrReq.IeeeAddress, nwkAddrReq.NetworkAddress, nwkAddrReq.ErrorResult));
		}

		void MatchDescRspCallbackDelayed()
		{
			var tmp = matchDescRspCallback;
			matchDescRspCallback = null;
			tmp(this, matchDescArgs);
		}

		void MatchDescRspCallback(ZdpMatchDescriptorResponseCallbackEventArgs args)
		{
			if (matchDescRspCallback == null)
				return;

			matchDescArgs = args;
			Timer.Start(MatchDescRspCallbackDelayed, delayTimeout);
		}

		void MatchDescReqTimerExpired()
		{
			DongleCmdHandler.UnSubscribe(MatchDescReqMessage.Type, MatchDescRsp);
			// The timeout result reports address 0 and an empty endpoint list.
			MatchDescRspCallback(new ZdpMatchDescriptorResponseCallbackEventArgs(0, new List<byte>(), Error.ERR_TIMEOUT));
		}

		void MatchDescRsp(DeviceMessage message)
		{
			var matchDescReq = message as MatchDescReqMessage;
			if (matchDescReq == null) return;
			Timer.Stop(MatchDescReqTimerExpired);
			DongleCmdHandler.UnSubscribe(MatchDescReqMessage.Type, MatchDescRsp);
			MatchDescRspCallback(new ZdpMatchDescriptorResponseCallbackEventArgs(matchDescReq.NwkAddressOfInterest, matchDescReq.EndpointList, Error.ERR_OK));
		}

		#endregion

		void SetDelayTimeout(Address destAddress)
		{
			// Example: a Short destination sets delayTimeout to 100, and any mode not listed gets
			// 500.
			switch (destAddress.AddressingMode)
			{
				case AddressingMode.Long:
				case AddressingMode.Local:
				case AddressingMode.Short:
					delayTimeout = ZdpUnicastDelayTimeout;
					break;
				default:
					delayTimeout = ZdpBroadcastDelayTimeout;
					return;
			}
		}

		/// <summary>
		/// A second request of the same kind before the first completes replaces the first caller's
		/// callback.
		/// </summary>
		EventHandler<ZdpMatchDescriptorResponseCallbackEventArgs> matchDescRspCallback;
		EventHandler<MgmtLqiResponseEventArgs> mgmtLqiRspCallback;
		EventHandler<ZdpAddressResponseCallbackEventArgs> ieeeAddrReqCallback;
		EventHandler<ZdpAddressResponseCallbackEventArgs> nwkAddrReqCallback;

		/// <summary>
		/// Each holds a result from scheduling until the delayed invoke.
		/// </summary>
		private ZdpMatchDescriptorResponseCallbackEventArgs matchDescArgs;
		private MgmtLqiResponseEventArgs mgmtLqiArgs;
		private ZdpAddressResponseCallbackEventArgs ieeeAddrReqArgs;
		private ZdpAddressResponseCallbackEventArgs nwkAddrReqArgs;

		/// <summary>
		/// Shared by all request kinds and read when a result is scheduled, so the latest request's
		/// addressing mode decides the delay.
		/// </summary>
		private int delayTimeout;
	}
}
