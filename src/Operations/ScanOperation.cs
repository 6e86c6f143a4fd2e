/*
 * Scans the area around the dongle and collects the devices it reports. OnStart takes a connection
 * handle for network 0 and asks for a scan of up to NumberOfDevicesWanted devices. The count in
 * the reply drives requests for each device's data by index, one at a time. Each index may fail
 * once and be retried, and a second failure skips it. When the index reaches the count,
 * OperationCompleted is raised, and OnCleanup releases the handle and delivers the collected
 * nodes.
 */
using System;
using System.Collections.Generic;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.Proxies;

namespace ZigbeeIoLib.Operations
{
    internal class ScanOperation : Operation
    {
        /// <summary>
        /// Passed to ScanArea as the number of devices to look for.
        /// </summary>
        private const byte NumberOfDevicesWanted = 5;

        #region Member declarations
        private EventHandler<ZigbeeNodeListEventArgs> areaScannedCallback;
        private ZigbeeNodeListEventArgs args;
        private ConnectionHandle connectionHandle;

        /// <summary>
        /// Count reported by the scan. It stays 0 if the scan failed, which makes GetAllData finish
        /// at once.
        /// </summary>
        private byte numberOfDevicesFound;
        /// <summary>
        /// Index of the device whose data is requested next.
        /// </summary>
        private byte index;
        /// <summary>
        /// A node equal to one already stored is not added twice.
        /// </summary>
        private readonly HashSet<ZigBeeNode> nodes = new HashSet<ZigBeeNode>();

        // Retry count requests more than once
        private bool retry = true;
        #endregion Member declarations

        #region Constructors

        /// <summary>
        /// Constructs a ScanOperation
        /// </summary>
        /// <param name="callback">the registered scan callback method.</param>
        public ScanOperation(IActionRunner actionRunner, IConnectionController connectionController, EventHandler<ZigbeeNodeListEventArgs> callback)
            : base(actionRunner, connectionController)
        {
            areaScannedCallback = callback;
        }

        #endregion Constructors

        /// <summary>
        /// Nothing is interrupted. The operation ends only through completion and cleanup.
        /// </summary>
        protected override void OnInterrupt()
        {

        }

        protected override void OnStart()
        {
            numberOfDevicesFound = 0;
            // Network id 0 is passed for the scan's connection handle.
            connectionHandle = ConnectionController.GetConnectionHandleNetwork(0);
            connectionHandle.Dongle.Commissioning.ScanArea(NumberOfDevicesWanted, ActionRunner.EventActionDelegate<DevicesInAreaCountedEventArgs>(ScanAreaCallback));
        }

        /// <summary>
        /// Called by <see cref="Operation.Cleanup"/>. Cleans up the operation.
        /// </summary>
        protected override void OnCleanup()
        {
            ConnectionController.Release(connectionHandle);
            connectionHandle = null;

            // The nodes found so far are always reported with ERR_OK, even when the set is empty.
            args = new ZigbeeNodeListEventArgs(new List<ZigBeeNode>(nodes), Error.ERR_OK);
            areaScannedCallback(this, args);
            // The callback is delivered at most once.
            areaScannedCallback = null;

            numberOfDevicesFound = 0;
        }

        /// <summary>
        /// Callback of the scan data request; stores the found device and requests the next one.
        /// </summary>
        private void ScanDataCallback(object sender, DeviceDataEventArgs e)
        {

            // With no recorded count, such as after cleanup reset it to 0, the response is
            // ignored.
            if (numberOfDevicesFound <= 0)
            {
                return;
            }


            if (e.Errorcode != Error.ERR_OK)
            {
                // Retry example: index 2 fails, so retry becomes false and index 2 is requested
                // again. A second failure moves on to index 3.
                if (retry)
                {
                    retry = false;
                }
                else
                {
                    index++;
                    retry = true;
                }
            }
            
            else
            {
                index++;
                retry = true;
                // A successful read advances to the next device and restores the retry for it.
                nodes.Add(e.zigbeeNode);
            }

            GetAllData();
        }

        /// <summary>
        /// Callback of the area scan; obtains all data regarding the scan.
        /// </summary>
        private void ScanAreaCallback(object sender, DevicesInAreaCountedEventArgs e)
        {
            // After cleanup the callback is null and the scan result is ignored.
            if (areaScannedCallback == null)
            {
                return;
            }

            if (e.Errorcode == Error.ERR_OK)
            {
                // A failed scan leaves the count at 0, so GetAllData reports completion with no
                // nodes.
                numberOfDevicesFound = e.numberOfDevices;
                index = 0;
                retry = true;
            }

            GetAllData();
        }


        private void GetAllData()
        {
            // Example: with 3 devices, indexes 0, 1 and 2 are requested, and at index 3 the
            // operation completes.
            if (numberOfDevicesFound > index)
            {
                connectionHandle.Dongle.Commissioning.ScanData(index, ActionRunner.EventActionDelegate<DeviceDataEventArgs>(ScanDataCallback));
            }
            else
            {
                OnOperationEvent(OperationEventArgs.OperationCompleted);
            }
        }
    }
}
