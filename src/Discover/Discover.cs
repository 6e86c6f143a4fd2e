/*
 * Exposes identify requests (by group, by dispatch list or by single node), a network query and a
 * control area query, and reports their outcomes through three public events. Each API method
 * hands CallSafeOperationStart a lambda that starts the matching IDiscoverOperations call. The
 * private wrapper is given twice: inside the lambda as the operation's completion callback, and as
 * the second argument. The wrappers raise the public event through BeginAsyncEventHandlerInvoke
 * instead of invoking the handler inline.
 */
using System;
using System.Collections.Generic;
using ZigbeeIoLib.Operations;

namespace ZigbeeIoLib.Discover
{
    //
    // EventPort sequence :
    //
    // user (through API) ---> [port (queueComand)] ---> port (incomingCommand) 
    //                                |                     |
    //                                |                     +---> command.Execute -
    // user (through API) <------------------------------------------------------+
    //                                                               
    // command execute is done in the port's thread
    //
    internal class Discover : InterfacePort, IDiscover
    {
        /// <summary>
        /// Performs the actual work; this class only starts operations and relays their results.
        /// </summary>
        private readonly IDiscoverOperations discoverOperations;

        public Discover(IDiscoverOperations discoverOperations)
        {
            this.discoverOperations = discoverOperations;
        }

        #region events

        /// <summary>
        /// All three Identify overloads report through this one event.
        /// </summary>
        public event EventHandler<ResultEventArgs> Identified;
        public event EventHandler<ZigbeeNodeListEventArgs> NetworkQueried;
        public event EventHandler<ControlAreaQueriedEventArgs> ControlAreaQueryResult;

        #endregion


        #region API

        public void Identify(ulong extendedPanId, ushort? groupId, ushort? identifyTimeout)
        {
            CallSafeOperationStart<ResultEventArgs>(() => discoverOperations.StartIdentifyOperation(extendedPanId, groupId,
                identifyTimeout, OnIdentified), OnIdentified);
        }

        public void Identify(ulong extendedPanId, ushort? groupId, IEnumerable<ControlAreaNode> dispatchList, ushort? identifyPeriod)
        {
            CallSafeOperationStart<ResultEventArgs>(() => discoverOperations.StartIdentifyOperation(extendedPanId, groupId,
                dispatchList, identifyPeriod, OnIdentified), OnIdentified);
        }

        public void Identify(ZigBeeNode target, ushort? identifyTimeout)
        {
            CallSafeOperationStart<ResultEventArgs>(() => discoverOperations.StartIdentifyOperation(target,
                identifyTimeout, OnIdentified), OnIdentified);
        }

        /// <summary>
        /// The method returns no data; results arrive later through NetworkQueried.
        /// </summary>
        public void QueryNetwork(ulong extendedPanId)
        {
            CallSafeOperationStart<ZigbeeNodeListEventArgs>(() => discoverOperations.StartQueryNetworkOperation(extendedPanId,
                OnNetworkQueried), OnNetworkQueried);
        }

        public void QueryControlArea(ulong extendedPanId, ControlAreaProfile profile, uint capabilities)
        {
            CallSafeOperationStart<ControlAreaQueriedEventArgs>(() => discoverOperations.StartQueryControlAreaOperation(extendedPanId,
                profile, capabilities, OnControlAreaQueried), OnControlAreaQueried);
        }

        #endregion


        #region event wrappers

        private void OnIdentified(object sender, ResultEventArgs e)
        {
            // Copying the delegate to a local before the null check keeps an unsubscribe on
            // another thread, between the check and the call, from causing a null invocation.
            var handler = Identified;
            if (handler != null)
            {
                BeginAsyncEventHandlerInvoke(handler, e);
            }
        }

        private void OnNetworkQueried(object sender, ZigbeeNodeListEventArgs e)
        {
            // Same copy-then-check pattern as OnIdentified.
            var handler = NetworkQueried;
            if (handler != null)
            {
                BeginAsyncEventHandlerInvoke(handler, e);
            }
        }

        private void OnControlAreaQueried(object sender, ControlAreaQueriedEventArgs e)
        {
            var handler = ControlAreaQueryResult;
            if (handler != null)
            {
                BeginAsyncEventHandlerInvoke(handler, e);
            }
        }

        #endregion

    }
}
