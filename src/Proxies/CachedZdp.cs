/*
 * Remembers the latest successful network address response and the latest successful match
 * descriptor response, each for up to MaxAge milliseconds, and answers identical requests from
 * them without sending anything. Management LQI and IEEE address requests pass straight to the
 * wrapped zdp. A miss replaces the single entry of that kind with an incomplete one and forwards
 * the request. Its response fills that entry only when it succeeds, and the caller's callback gets
 * the live response either way.
 */
namespace ZigbeeIoLib.Proxies
{
    using System;
    using Actions;
    using ZigBee;

    /// <summary>
    /// Caches used ZDP REQ messages
    /// </summary>
    internal class CachedZdp : ICachedZdp, IZdp
    {
        /// <summary>
        /// Lifetime of a cached response, in the milliseconds reported by the action runner.
        /// </summary>
        private const long MaxAge = 15000;

        private readonly IActionRunner actionRunner;

        private readonly IZdp zdp;

        /// <summary>
        /// Only one entry per request kind is kept, so a request with different parameters evicts
        /// the previous answer.
        /// </summary>
        private NwkAddrEntry nwkAddrCache;

        private MatchDescEntry matchDescCache;

        public CachedZdp(IActionRunner actionRunner, IZdp zdp)
        {
            this.actionRunner = actionRunner;
            this.zdp = zdp;
        }

        /// <summary>
        /// Incomplete entries are awaiting a response or got a failed one; only Alive entries
        /// answer requests; Expired is set by IsValid.
        /// </summary>
        private enum EntryState
        {
            Incomplete,
            Alive,
            Expired,
        }

        public void MgmtLqiReq(Address destAddress, byte startIndex, EventHandler<MgmtLqiResponseEventArgs> callback)
        {
            zdp.MgmtLqiReq(destAddress, startIndex, callback);
        }

        public void IeeeAddrReq(Address destAddress, ushort nwkAddrOfInterest, EventHandler<ZdpAddressResponseCallbackEventArgs> callback)
        {
            zdp.IeeeAddrReq(destAddress, nwkAddrOfInterest, callback);
        }

        public void NwkAddrReq(Address destAddress, ulong ieeeAddrOfInterest, EventHandler<ZdpAddressResponseCallbackEventArgs> callback)
        {
            if (IsValid(nwkAddrCache)
                && nwkAddrCache.DestAddress == destAddress
                && nwkAddrCache.IeeeAddrOfInterest == ieeeAddrOfInterest)
            {
                // A hit calls back synchronously, before NwkAddrReq returns, with the wrapped zdp
                // as sender and the stored response args.
                if (callback != null)
                {
                    callback(zdp, nwkAddrCache.EventArgs);
                }

                return;
            }

            // The destination is kept as a new Address built from the caller's fields, not as the
            // caller's instance.
            nwkAddrCache = new NwkAddrEntry()
            {
                State = EntryState.Incomplete,

                DestAddress = new Address(destAddress.AddressingMode, destAddress.Target, destAddress.Endpoint),
                IeeeAddrOfInterest = ieeeAddrOfInterest,
            };

            // The response goes to this entry and this caller, even when a later miss has replaced
            // the entry or ClearCache has dropped it.
            var entry = nwkAddrCache;

            zdp.NwkAddrReq(destAddress, ieeeAddrOfInterest, (sender, e) => NwkAddressRsp(entry, callback, sender, e));
        }

        public void MatchDescReq(Address destAddress, ushort nwkAddrOfInterest, ushort profileId, ushort clusterId, EventHandler<ZdpMatchDescriptorResponseCallbackEventArgs> callback)
        {
            if (IsValid(matchDescCache)
                && matchDescCache.DestAddress == destAddress
                && matchDescCache.NwkAddrOfInterest == nwkAddrOfInterest
                && matchDescCache.ProfileId == profileId
                && matchDescCache.ClusterId == clusterId)
            {
                if (callback != null)
                {
                    callback(zdp, matchDescCache.EventArgs);
                }

                return;
            }

            // Same miss handling as NwkAddrReq, keyed on all four request parameters.
            matchDescCache = new MatchDescEntry()
            {
                State = EntryState.Incomplete,

                DestAddress = new Address(destAddress.AddressingMode, destAddress.Target, destAddress.Endpoint),
                NwkAddrOfInterest = nwkAddrOfInterest,
                ProfileId = profileId,
                ClusterId = clusterId,
            };

            var entry = matchDescCache;

            zdp.MatchDescReq(destAddress, nwkAddrOfInterest, profileId, clusterId, (sender, e) => MatchDescRsp(entry, callback, sender, e));
        }

        /// <summary>
        /// The next request of each kind then goes to the wrapped zdp.
        /// </summary>
        public void ClearCache()
        {
            nwkAddrCache = null;
            matchDescCache = null;
        }

        private void NwkAddressRsp(NwkAddrEntry entry, EventHandler<ZdpAddressResponseCallbackEventArgs> callback, object sender, ZdpAddressResponseCallbackEventArgs e)
        {
            // A failed response leaves the entry Incomplete, so the next identical request is sent
            // again instead of being answered with the error.
            if (e.Errorcode == Error.ERR_OK)
            {
                // The cached args are a new object built from the response, and the creation time
                // is when the answer arrived, not when it was asked.
                entry.EventArgs = new ZdpAddressResponseCallbackEventArgs(e);
                entry.State = EntryState.Alive;
                entry.CreationTime = actionRunner.GetElapsedMilliseconds();
            }

            if (callback != null)
            {
                callback(sender, e);
            }
        }

        private void MatchDescRsp(MatchDescEntry entry, EventHandler<ZdpMatchDescriptorResponseCallbackEventArgs> callback, object sender, ZdpMatchDescriptorResponseCallbackEventArgs e)
        {
            if (e.Errorcode == Error.ERR_OK)
            {
                entry.EventArgs = new ZdpMatchDescriptorResponseCallbackEventArgs(e);
                entry.State = EntryState.Alive;
                entry.CreationTime = actionRunner.GetElapsedMilliseconds();
            }

            if (callback != null)
            {
                callback(sender, e);
            }
        }

        /// <summary>
        /// Null, incomplete and already expired entries are never valid.
        /// </summary>
        private bool IsValid(ZdpCacheEntry entry)
        {
            if (entry == null)
            {
                return false;
            }

            if (entry.State != EntryState.Alive)
            {
                return false;
            }

            // An entry created at 10000 ms is still valid at 25000 (age 15000, not greater than
            // MaxAge) and is marked Expired at 25001.
            if (actionRunner.GetElapsedMilliseconds() - entry.CreationTime > MaxAge)
            {
                entry.State = EntryState.Expired;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fields shared by both entry kinds and read by IsValid.
        /// </summary>
        private class ZdpCacheEntry
        {
            public long CreationTime { get; set; }

            public EntryState State { get; set; }
        }

        private class NwkAddrEntry : ZdpCacheEntry
        {
            public Address DestAddress { get; set; }

            public ulong IeeeAddrOfInterest { get; set; }

            public ZdpAddressResponseCallbackEventArgs EventArgs { get; set; }
        }

        private class MatchDescEntry : ZdpCacheEntry
        {
            public Address DestAddress { get; set; }

            public ushort NwkAddrOfInterest { get; set; }

            public ushort ProfileId { get; set; }

            public ushort ClusterId { get; set; }

            public ZdpMatchDescriptorResponseCallbackEventArgs EventArgs { get; set; }
        }
    }
}
