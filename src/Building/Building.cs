namespace ZigbeeIoLib.Building
{
    using System;
    using Operations;

    /// <summary>
    /// Used to scan areas, start networks and link or reset zigbee devices
    /// </summary>
    internal class Building : InterfacePort, IBuilding
    {
        private readonly IBuildingOperations buildingOperations;

        /// <summary>
        /// Initializes a new instance of the Building class 
        /// </summary>
        /// <param name="buildingOperations">
        /// The building operations to use.
        /// </param>
        public Building(IBuildingOperations buildingOperations)
        {
            this.buildingOperations = buildingOperations;
        }

        /// <summary>
        /// Event that is fired when the dongles has scanned an area
        /// </summary>
        public event EventHandler<ZigbeeNodeListEventArgs> AreaScanned;

        /// <summary>
        /// Event that is fired when a network has been started
        /// </summary>
        public event EventHandler<NetworkStartedEventArgs> NetworkStarted;

        /// <summary>
        /// Event that is fired when a deivce has been linked
        /// </summary>
        public event EventHandler<ResultEventArgs> DeviceLinked;

        /// <summary>
        /// Event that is fired when a deivce has been linked
        /// </summary>
        public event EventHandler<DeviceButtonLinkedEventArgs> DeviceButtonLinked;

        /// <summary>
        /// Event is fired when a device has been reseted
        /// </summary>
        public event EventHandler<ResultEventArgs> DeviceResetted;

        /// <summary>
        /// Event that is fired when a device has been added to the network by using classic join
        /// </summary>
        public event EventHandler<AddToNetworkEventArgs> AddedToNetwork;

        /// <summary>
        /// Starts scanning for ZigBee 3,0 devices      
        /// </summary>
        public void ScanArea()
        {
            // The same handler serves as the completion callback and as the failure path passed to
            // CallSafeOperationStart.
            this.CallSafeOperationStart<ZigbeeNodeListEventArgs>(
                () =>
                {
                    return this.buildingOperations.StartScanAreaOperation(this.OnAreaScanned);
                },
                this.OnAreaScanned);
        }

        /// <summary>
        /// Starts the dongles network
        /// </summary>
        public void StartNetwork()
        {
            this.CallSafeOperationStart<NetworkStartedEventArgs>(
                () =>
                {
                    return this.buildingOperations.StartStartNetworkOperation(this.OnNetworkStarted);
                },
                this.OnNetworkStarted);
        }

        /// <summary>
        /// Link a ZigBee3.0 device
        /// </summary>
        /// <param name="zigBeeNode">The device to be linked</param>
        /// <param name="extendedPanId">The extended PAN Id</param>
        /// <param name="controlAreaProfile">The control area profile, contains the group ids for Control Area, Heartbeat and Configuration</param>
        public void LinkDevice(ZigBeeNode zigBeeNode, ulong extendedPanId, ControlAreaProfile controlAreaProfile)
        {
            this.CallSafeOperationStart<ResultEventArgs>(
                () =>
                {
                    return this.buildingOperations.StartLinkDeviceOperation(extendedPanId, zigBeeNode.IeeeAddress, controlAreaProfile, this.OnDeviceLinked);
                },
                this.OnDeviceLinked);
        }

        /// <summary>
        /// Link a ZigBee3.0 device
        /// </summary>
        /// <param name="zigBeeNode">The device to be linked</param>
        /// <param name="extendedPanId">The extended PAN Id</param>
        public void LinkDevice(ZigBeeNode zigBeeNode, ulong extendedPanId)
        {
            this.CallSafeOperationStart<ResultEventArgs>(
                () =>
                {
                    // An empty ControlAreaProfile is used when the caller supplies no group ids.
                    return this.buildingOperations.StartLinkDeviceOperation(extendedPanId, zigBeeNode.IeeeAddress, new ControlAreaProfile(), this.OnDeviceLinked);
                },
                this.OnDeviceLinked);
        }

        /// <summary>
        /// Add the dongle to the network by using Classic Join
        /// </summary>
        public void AddToNetwork()
        {
            this.CallSafeOperationStart<AddToNetworkEventArgs>(
                () =>
                {
                    return this.buildingOperations.StartClassicJoinForTheDongle(this.OnClassicJoinFinished);
                },
                this.OnClassicJoinFinished);
        }

        /// <summary>
        /// Button link a ZigBee3.0 device with PanIdEnable and && linkIEEE enabled
        /// </summary>
        /// <param name="buttonLinkStart">Start or stop ButtonLinking</param>
        /// <param name="extendedPanId">The extended PAN Id that we will link to</param>
        public void ButtonLinkDevice(bool buttonLinkStart, ulong extendedPanId)
        {
            this.CallSafeOperationStart<DeviceButtonLinkedEventArgs>(
                () =>
                {
                    // With no link period given, int.MaxValue seconds is used, cast to uint.
                    return this.buildingOperations.StartButtonLinkOperation(buttonLinkStart, extendedPanId, (uint)int.MaxValue, new ControlAreaProfile(), this.OnDeviceButtonLinked);
                },
                this.OnDeviceButtonLinked);
        }

        /// <summary>
        /// Button link a ZigBee3.0 device with PanIdEnable and && linkIEEE enabled
        /// </summary>
        /// <param name="buttonLinkStart">Start or stop ButtonLinking</param>
        /// <param name="extendedPanId">The extended PAN Id that we will link to</param>
        /// <param name="controlAreaProfile">The control area profile, contains the group ids for Control Area, Heartbeat and Configuration</param>
        public void ButtonLinkDevice(bool buttonLinkStart, ulong extendedPanId, ControlAreaProfile controlAreaProfile)
        {
            this.CallSafeOperationStart<DeviceButtonLinkedEventArgs>(
                () =>
                {
                    return this.buildingOperations.StartButtonLinkOperation(buttonLinkStart, extendedPanId, (uint)int.MaxValue, controlAreaProfile, this.OnDeviceButtonLinked);
                },
                this.OnDeviceButtonLinked);
        }

        /// <summary>
        /// Button link a ZigBee3.0 device with PanIdEnable and && linkIEEE enabled
        /// </summary>
        /// <param name="buttonLinkStart">Start or stop ButtonLinking</param>
        /// <param name="extendedPanId">The extended PAN Id that we will link to</param>
        /// <param name="linkPeriod">For how long we will be allowing joining/linking in seconds</param>
        public void ButtonLinkDevice(bool buttonLinkStart, ulong extendedPanId, uint linkPeriod)
        {
            this.CallSafeOperationStart<DeviceButtonLinkedEventArgs>(
                () =>
                {
                    return this.buildingOperations.StartButtonLinkOperation(buttonLinkStart, extendedPanId, linkPeriod, new ControlAreaProfile(), this.OnDeviceButtonLinked);
                },
                this.OnDeviceButtonLinked);
        }

         /// <summary>
        /// Button link a ZigBee3.0 device with PanIdEnable and && linkIEEE enabled
        /// </summary>
        /// <param name="buttonLinkStart">Start or stop ButtonLinking</param>
        /// <param name="extendedPanId">The extended PAN Id that we will link to</param>
        /// <param name="linkPeriod">For how long we will be allowing joining/linking in seconds</param>
        /// <param name="controlAreaProfile">The control area profile, contains the group ids for Control Area, Heartbeat and Configuration</param>
        public void ButtonLinkDevice(bool buttonLinkStart, ulong extendedPanId, uint linkPeriod, ControlAreaProfile controlAreaProfile)
        {
            this.CallSafeOperationStart<DeviceButtonLinkedEventArgs>(
                () =>
                {
                    return this.buildingOperations.StartButtonLinkOperation(buttonLinkStart, extendedPanId, linkPeriod, controlAreaProfile, this.OnDeviceButtonLinked);
                },
                this.OnDeviceButtonLinked);
        }

        /// <summary>
        /// Resets a device
        /// </summary>
        /// <param name="node">The device to be reseted</param>
        public void ResetDevice(ZigBeeNode node)
        {
            this.CallSafeOperationStart<ResultEventArgs>(
                () =>
                {
                    return this.buildingOperations.StartUnlinkDeviceOperation(node.IeeeAddress, this.OnDeviceUnlinked);
                },
                this.OnDeviceUnlinked);
        }

        /// <summary>
        /// Called when an area has been scanned
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">contains a list of discovered zigbee nodes</param>
        private void OnAreaScanned(object sender, ZigbeeNodeListEventArgs e)
        {
            // Copied to a local so that a handler removed concurrently cannot cause a null call
            // between the check and the invoke.
            var eventHandler = this.AreaScanned;
            if (eventHandler != null)
            {
                // Subscribers are invoked asynchronously, so they do not run on the operation's
                // own callback thread.
                this.BeginAsyncEventHandlerInvoke<ZigbeeNodeListEventArgs>(eventHandler, e);
            }
        }

        /// <summary>
        /// Called when a new network has been created
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">contains needed data for the newtork</param>
        private void OnNetworkStarted(object sender, NetworkStartedEventArgs e)
        {
            var eventHandler = this.NetworkStarted;
            if (eventHandler != null)
            {
                this.BeginAsyncEventHandlerInvoke<NetworkStartedEventArgs>(eventHandler, e);
            }
        }

        /// <summary>
        /// Called when the dongle has been added to the network by using classic join
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">contains with the dongle Network Addess and MAC Address</param>
        private void OnClassicJoinFinished(object sender, AddToNetworkEventArgs e)
        {
            var eventHandler = this.AddedToNetwork;
            if (eventHandler != null)
            {
                this.BeginAsyncEventHandlerInvoke<AddToNetworkEventArgs>(eventHandler, e);
            }
        }

        /// <summary>
        /// Called when a device has been linked
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">contains the result for the link operation</param>
        private void OnDeviceLinked(object sender, ResultEventArgs e)
        {
            var eventHandler = this.DeviceLinked;
            if (eventHandler != null)
            {
                this.BeginAsyncEventHandlerInvoke<ResultEventArgs>(eventHandler, e);
            }
        }

        /// <summary>
        /// Called when a device has been interrupted ButtonLink
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">contains a list of handled devices</param>
        private void OnDeviceButtonLinked(object sender, DeviceButtonLinkedEventArgs e)
        {
            var eventHandler = this.DeviceButtonLinked;
            if (eventHandler != null)
            {
                this.BeginAsyncEventHandlerInvoke<DeviceButtonLinkedEventArgs>(eventHandler, e);
            }
        }

        /// <summary>
        /// Called when a device has been resetted
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">contains the result for the reset operation</param>
        private void OnDeviceUnlinked(object sender, ResultEventArgs e)
        {
            // The reset result is exposed through the DeviceResetted event.
            var eventHandler = this.DeviceResetted;
            if (eventHandler != null)
            {
                this.BeginAsyncEventHandlerInvoke<ResultEventArgs>(eventHandler, e);
            }
        }
    }
}
