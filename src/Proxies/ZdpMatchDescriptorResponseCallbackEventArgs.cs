/*
 * Carries a match descriptor reply: the queried network address, the matching endpoints and an
 * error code.
 */
using System.Collections.Generic;

namespace ZigbeeIoLib.Proxies
{
    internal class ZdpMatchDescriptorResponseCallbackEventArgs : ResultEventArgs
    {
        public readonly ushort NwkAddressOfInterest;
        public readonly List<byte> MatchList;

        public ZdpMatchDescriptorResponseCallbackEventArgs(ushort nwkAddressOfInterest, IEnumerable<byte> matchList, Error error)
            : base(error)
        {
            this.NwkAddressOfInterest = nwkAddressOfInterest;
            this.MatchList = new List<byte>(matchList);
        }

        /// <summary>
        /// Copies the list, and the primary constructor copies it again, so the copy never shares
        /// MatchList with the source.
        /// </summary>
        public ZdpMatchDescriptorResponseCallbackEventArgs(ZdpMatchDescriptorResponseCallbackEventArgs e)
            : this(e.NwkAddressOfInterest, new List<byte>(e.MatchList), e.Errorcode)
        {
        }
    }
}
