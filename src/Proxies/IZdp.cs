namespace ZigbeeIoLib.Proxies
{
    using System;
    using ZigBee;

    /// <summary>
    /// Interface for the ZDP API.
    /// </summary>
    internal interface IZdp
    {
        /// <summary>
        /// Sends a Mngmt_Lqi_req.
        /// </summary>
        /// <param name="destAddress">Destination adress for the request.</param>
        /// <param name="startIndex">Index offset for which nighbours to start with.</param>
        /// <param name="callback">Handler function that will be called when the response is received, if any.</param>
        void MgmtLqiReq(Address destAddress, byte startIndex, EventHandler<MgmtLqiResponseEventArgs> callback);

        /// <summary>
        /// Sends a IEEE_addr_req.
        /// </summary>
        /// <param name="destAddress">The destination address for the request.</param>
        /// <param name="nwkAddrOfInterest">The network address of interest.</param>
        /// <param name="callback">Handler function that will be called when the response is received, if any.</param>
        void IeeeAddrReq(Address destAddress, ushort nwkAddrOfInterest, EventHandler<ZdpAddressResponseCallbackEventArgs> callback);

        /// <summary>
        /// Sends a NWK_addr_req.
        /// </summary>
        /// <param name="destAddress">The destination address for the request.</param>
        /// <param name="ieeeAddrOfInterest">The IEEE address of interest.</param>
        /// <param name="callback">Handler function that will be called when the response is received, if any.</param>
        void NwkAddrReq(Address destAddress, ulong ieeeAddrOfInterest, EventHandler<ZdpAddressResponseCallbackEventArgs> callback);

        /// <summary>
        /// Sends a Match_Desc_req.
        /// </summary>
        /// <param name="destAddress">The destination address for the request.</param>
        /// <param name="nwkAddrOfInterest">The network address of interest.</param>
        /// <param name="profileId">The profile identifier.</param>
        /// <param name="clusterId">The cluster identifier.</param>
        /// <param name="callback">Handler function that will be called when the response is received, if any.</param>
        void MatchDescReq(Address destAddress, ushort nwkAddrOfInterest, ushort profileId, ushort clusterId, EventHandler<ZdpMatchDescriptorResponseCallbackEventArgs> callback);
    }
}
