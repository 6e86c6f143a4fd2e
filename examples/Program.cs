using System;
using System.Threading;
using ZigbeeIoLib;

namespace Example
{
    /// <summary>
    /// Opens the dongle on the port given as the only argument, runs a few jobs in turn, prints what
    /// each event returns, and closes.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Exit codes: 2 for a wrong argument count, 1 when Initialize fails, 0 after the jobs
            // have run.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Example.exe <serial port of the dongle>");
                return 2;
            }
            bool opened = ZigbeeIoLib.ZigbeeIoLib.Initialize(args[0]);
            Console.WriteLine("Initialize({0}): {1}", args[0], opened);
            if (!opened)
            {
                return 1;
            }

            IDeviceProperties properties = ZigbeeIoLib.ZigbeeIoLib.GetDevicePropertiesInterface();
            IBuilding building = ZigbeeIoLib.ZigbeeIoLib.GetBuildingInterface();
            IDiscover discover = ZigbeeIoLib.ZigbeeIoLib.GetDiscoverInterface();
            IDeviceInfo deviceInfo = ZigbeeIoLib.ZigbeeIoLib.GetDeviceInfoInterface();

            // Each job answers through an event rather than a return value, so every call goes
            // through Await, which subscribes before it starts the job.
            StringEventArgs version = Await<StringEventArgs>(h => properties.VersionNumber += h, properties.GetVersionNumber);
            Console.WriteLine("Dongle firmware version: {0} ({1})", version.str, version.Errorcode);

            ZigbeeNodeListEventArgs scanned = Await<ZigbeeNodeListEventArgs>(h => building.AreaScanned += h, building.ScanArea);
            Console.WriteLine("Scanned nodes ({0}):", scanned.Errorcode);
            scanned.zigbeeNodeList.ForEach(node => Console.WriteLine("  {0}", node));

            // The extended PAN id returned here is what the link and the query below use, so
            // StartNetwork has to run before them.
            NetworkStartedEventArgs started = Await<NetworkStartedEventArgs>(h => building.NetworkStarted += h, building.StartNetwork);
            Console.WriteLine("Network started: {0:X16} ({1})", started.extendedPanId, started.Errorcode);

            // Only the first scanned node is linked; an empty scan skips linking but still queries
            // the network.
            if (scanned.zigbeeNodeList.Count > 0)
            {
                ZigBeeNode node = scanned.zigbeeNodeList[0];
                ResultEventArgs linked = Await<ResultEventArgs>(h => building.DeviceLinked += h,
                    () => building.LinkDevice(node, started.extendedPanId));
                Console.WriteLine("Linked {0:X16}: {1}", node.IeeeAddress, linked.Errorcode);
            }

            ZigbeeNodeListEventArgs queried = Await<ZigbeeNodeListEventArgs>(h => discover.NetworkQueried += h,
                () => discover.QueryNetwork(started.extendedPanId));
            Console.WriteLine("Nodes in network {0:X16} ({1}):", started.extendedPanId, queried.Errorcode);
            queried.zigbeeNodeList.ForEach(node => Console.WriteLine("  {0}", node));

            foreach (ZigBeeNode node in queried.zigbeeNodeList)
            {
                DeviceInfoEventArgs info = Await<DeviceInfoEventArgs>(h => deviceInfo.DeviceInfoReturned += h, () => deviceInfo.GetDeviceInfo(node));
                Console.WriteLine("Device info of {0:X16} ({1}): {2}", node.IeeeAddress, info.Errorcode, info.deviceInfoData);
            }

            Console.WriteLine("Close: {0}", ZigbeeIoLib.ZigbeeIoLib.Close());
            return 0;
        }

        /// <summary>Subscribes to a job's event, starts the job and waits for the event.</summary>
        static T Await<T>(Action<EventHandler<T>> subscribe, Action start) where T : EventArgs
        {
            // The handler stores the event before it sets the signal, so result is already filled
            // in when WaitOne returns true.
            T result = null;
            var raised = new ManualResetEvent(false);
            // Subscribing before start() matters because an event raised during start() would
            // otherwise be missed and the wait would time out.
            subscribe((sender, e) =>
            {
                result = e;
                raised.Set();
            });
            start();
            // 60000 ms is the one minute named in the message; a job that never raises its event
            // ends the program with a TimeoutException.
            if (!raised.WaitOne(60000))
            {
                throw new TimeoutException("No " + typeof(T).Name + " within a minute");
            }
            return result;
        }
    }
}
