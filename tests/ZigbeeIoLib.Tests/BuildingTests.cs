/*
 * Tests the IBuilding jobs of ZigbeeIoLib against the simulated dongle from DongleFixture. Each
 * test starts the fixture, sometimes with an edited network, runs a job, and then checks both the
 * event the job raises and the state of the simulated nodes or dongle afterwards. Most jobs are
 * awaited through DongleFixture.Wait, which is given the subscribe and unsubscribe lambdas for the
 * job's event and the call that starts the job. Button linking raises several events, so
 * ButtonLink queues them in a BlockingCollection and Next takes them one at a time. The xUnit
 * collection "Dongle" keeps these tests from running in parallel with the other test classes that
 * share the dongle.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DongleSimulator;
using Xunit;

namespace ZigbeeIoLib.Tests
{
    /// <summary>
    /// The IBuilding jobs against the simulated dongle.
    /// </summary>
    [Collection("Dongle")]
    public class BuildingTests
    {
        /// <summary>
        /// Extended PAN id that the link calls target; AddToNetwork is expected to join a network
        /// with this id.
        /// </summary>
        const ulong Pan = 0x00178801CAFE0001;
        /// <summary>
        /// Node that LinkDevice commissions in the link tests.
        /// </summary>
        const ulong FactoryNewNode = 0x0017880100000201;
        /// <summary>
        /// Node that the button-link tests expect to be commissioned.
        /// </summary>
        const ulong PressedNode = 0x0017880100000202;
        /// <summary>
        /// Node that ResetDevice is expected to take out of its network, leaving it with PAN 0.
        /// </summary>
        const ulong LinkedNode = 0x0017880100000102;

        readonly DongleFixture fixture;
        /// <summary>
        /// Every job these tests start goes through this interface.
        /// </summary>
        readonly IBuilding building = ZigbeeIoLib.GetBuildingInterface();

        public BuildingTests(DongleFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Looks the node up in the simulated network, so assertions see the state the dongle left
        /// it in after a job.
        /// </summary>
        Node Node(ulong ieee)
        {
            return fixture.Dongle.Network.Find(ieee);
        }

        /// <summary>
        /// Describes a node as a scan finds it when it is in no network: the IEEE address, with PAN
        /// 0 and no device type.
        /// </summary>
        static ZigBeeNode Scanned(ulong ieee)
        {
            return new ZigBeeNode(ieee, 0, ZigBeeNode.DeviceType.DEVICETYPE_NONE, true);
        }

        /// <summary>
        /// Compares the profile's control area, heartbeat and configuration group ids with the
        /// node's, position by position, so a swapped pair fails.
        /// </summary>
        static void AssertGroups(ControlAreaProfile profile, Node node)
        {
            Assert.Equal(new[] { profile.ControlAreaGroupId, profile.HeartbeatGroupId, profile.ConfigurationGroupId },
                new[] { node.ControlArea, node.Heartbeat, node.Configuration });
        }

        ZigbeeNodeListEventArgs ScanArea()
        {
            return DongleFixture.Wait<ZigbeeNodeListEventArgs>(h => building.AreaScanned += h, h => building.AreaScanned -= h, building.ScanArea);
        }

        /// <summary>
        /// The link call is passed as an Action so each test can pick the LinkDevice overload it
        /// exercises.
        /// </summary>
        ResultEventArgs LinkDevice(Action link)
        {
            return DongleFixture.Wait<ResultEventArgs>(h => building.DeviceLinked += h, h => building.DeviceLinked -= h, link);
        }

        ResultEventArgs ResetDevice(ulong ieee)
        {
            return DongleFixture.Wait<ResultEventArgs>(h => building.DeviceResetted += h, h => building.DeviceResetted -= h,
                () => building.ResetDevice(Scanned(ieee)));
        }

        /// <summary>Collects the DeviceButtonLinked events of a button link started by start.</summary>
        BlockingCollection<DeviceButtonLinkedEventArgs> ButtonLink(Action start)
        {
            var events = new BlockingCollection<DeviceButtonLinkedEventArgs>();
            // The handler is declared before it is assigned so the lambda can unsubscribe itself
            // once the stop event arrives; no later button-link event reaches this collection.
            EventHandler<DeviceButtonLinkedEventArgs> handler = null;
            handler = (sender, e) =>
            {
                events.Add(e);
                if (e.buttonLinkStopped)
                {
                    building.DeviceButtonLinked -= handler;
                }
            };
            // Subscribed before start runs, so an event raised at once on another thread is not
            // missed.
            building.DeviceButtonLinked += handler;
            start();
            return events;
        }

        static DeviceButtonLinkedEventArgs Next(BlockingCollection<DeviceButtonLinkedEventArgs> events)
        {
            DeviceButtonLinkedEventArgs e;
            // Waits up to 30000 ms for the next event, then fails the test with a message instead
            // of blocking forever.
            Assert.True(events.TryTake(out e, 30000), "no DeviceButtonLinked");
            return e;
        }

        [Fact]
        public void ScanAreaListsTheNodesInRangeAndInNoNetwork()
        {
            fixture.Start();

            ZigbeeNodeListEventArgs result = ScanArea();

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            // The expected list holds the simulated nodes that are in range and have PAN 0. Both
            // lists are sorted by IEEE address because Assert.Equal compares sequences position by
            // position.
            var expected = fixture.Dongle.Network.Nodes.Where(n => n.InRange && n.Pan == 0)
                .Select(n => new ZigBeeNode(n.Ieee, n.Pan, ZigBeeNode.DeviceType.DEVICETYPE_NONE));
            Assert.Equal(expected.OrderBy(n => n.IeeeAddress), result.zigbeeNodeList.OrderBy(n => n.IeeeAddress));
            // Every reported node must carry the inter-PAN scan flag.
            Assert.All(result.zigbeeNodeList, n => Assert.True(n.InterPanScanResult));
        }

        [Fact]
        public void ScanAreaWithNoNodeInRangeGivesAnEmptyList()
        {
            Network network = DongleFixture.DefaultNetwork();
            // With every node out of range the scan finds nothing, but it must still end with
            // ERR_OK.
            network.Nodes.ForEach(n => n.InRange = false);
            fixture.Start(network);

            ZigbeeNodeListEventArgs result = ScanArea();

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            Assert.Empty(result.zigbeeNodeList);
        }

        [Fact]
        public void StartNetworkGivesThePanOfTheNetworkTheDongleForms()
        {
            fixture.Start();

            NetworkStartedEventArgs result = DongleFixture.Wait<NetworkStartedEventArgs>(h => building.NetworkStarted += h,
                h => building.NetworkStarted -= h, building.StartNetwork);

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            // The PAN must be non-zero and must equal the one the simulated dongle now holds.
            Assert.NotEqual(0UL, result.extendedPanId);
            Assert.Equal(fixture.Dongle.Pan, result.extendedPanId);
        }

        [Fact]
        public void LinkDeviceWithAProfileGivesTheNodeItsGroupIds()
        {
            fixture.Start();
            // These group ids differ from a default profile's, so AssertGroups shows that this
            // profile reached the node.
            var profile = new ControlAreaProfile(0x0300, 0x0301, 0x0302);

            ResultEventArgs result = LinkDevice(() => building.LinkDevice(Scanned(FactoryNewNode), Pan, profile));

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            Assert.Equal(Pan, Node(FactoryNewNode).Pan);
            AssertGroups(profile, Node(FactoryNewNode));
            // The node must restart exactly once during the link.
            Assert.Equal(1, Node(FactoryNewNode).Restarts);
        }

        [Fact]
        public void LinkDeviceWithoutAProfileIntoAStartedNetworkGivesTheDefaultGroupIds()
        {
            fixture.Start();
            // The PAN comes from StartNetwork, so the node is linked into the network the dongle
            // formed.
            ulong started = DongleFixture.Wait<NetworkStartedEventArgs>(h => building.NetworkStarted += h,
                h => building.NetworkStarted -= h, building.StartNetwork).extendedPanId;

            ResultEventArgs result = LinkDevice(() => building.LinkDevice(Scanned(FactoryNewNode), started));

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            Assert.Equal(started, Node(FactoryNewNode).Pan);
            // Without a profile, the node must get the group ids of a default ControlAreaProfile.
            AssertGroups(new ControlAreaProfile(), Node(FactoryNewNode));
        }

        [Fact]
        public void LinkDeviceOfAnUnknownNodeFails()
        {
            fixture.Start();

            // No simulated node has this IEEE address.
            ResultEventArgs result = LinkDevice(() => building.LinkDevice(Scanned(0x0017880100000999), Pan));

            Assert.Equal(Error.ERR_FAILED, result.Errorcode);
        }

        [Fact]
        public void AddToNetworkResetsTheDongleAndJoinsANetworkInTheAir()
        {
            fixture.Start();

            AddToNetworkEventArgs result = DongleFixture.Wait<AddToNetworkEventArgs>(h => building.AddedToNetwork += h,
                h => building.AddedToNetwork -= h, building.AddToNetwork);

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            Assert.Equal(Pan, result.ExtendedPanId);
            Assert.Equal(Pan, fixture.Dongle.Pan);
            // Requests is read under the dongle's lock, as in every test here that reads it.
            // GetVersionNumber calls are filtered out, so only the job's own requests and their
            // order are checked: the factory reset first, then the join.
            lock (fixture.Dongle)
            {
                Assert.Equal(new[] { "RestoreToFactoryNew", "BeginClassicJoin" },
                    fixture.Dongle.Requests.Select(r => r.Function).Where(f => f != "GetVersionNumber"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ButtonLinkDeviceCommissionsAPressedNodeUntilStopped(bool withProfile)
        {
            fixture.Start();
            // withProfile chooses between the overloads with and without a profile; either way the
            // pressed node must end with that profile's group ids.
            var profile = withProfile ? new ControlAreaProfile(0x0300, 0x0301, 0x0302) : new ControlAreaProfile();

            var events = ButtonLink(() =>
            {
                if (withProfile)
                {
                    building.ButtonLinkDevice(true, Pan, profile);
                }
                else
                {
                    building.ButtonLinkDevice(true, Pan);
                }
            });

            // The first event reports the pressed node commissioned while the link is still
            // running.
            DeviceButtonLinkedEventArgs linked = Next(events);
            Assert.Equal(Error.ERR_OK, linked.Errorcode);
            Assert.False(linked.buttonLinkStopped);
            Assert.Equal(PressedNode, linked.ieeeAddress);
            Assert.Equal(Pan, Node(PressedNode).Pan);
            AssertGroups(profile, Node(PressedNode));

            // Calling with false stops the link; the next event must report it stopped.
            building.ButtonLinkDevice(false, Pan);

            DeviceButtonLinkedEventArgs stopped = Next(events);
            Assert.Equal(Error.ERR_OK, stopped.Errorcode);
            Assert.True(stopped.buttonLinkStopped);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ButtonLinkDeviceEndsWhenItsLinkPeriodRunsOut(bool withProfile)
        {
            fixture.Start();
            var profile = withProfile ? new ControlAreaProfile(0x0300, 0x0301, 0x0302) : new ControlAreaProfile();

            var events = ButtonLink(() =>
            {
                if (withProfile)
                {
                    // 2 is the link period. No stop call follows, so the second event must come
                    // from the period running out within Next's 30000 ms.
                    building.ButtonLinkDevice(true, Pan, 2, profile);
                }
                else
                {
                    building.ButtonLinkDevice(true, Pan, 2);
                }
            });

            DeviceButtonLinkedEventArgs linked = Next(events);
            Assert.False(linked.buttonLinkStopped);
            Assert.Equal(PressedNode, linked.ieeeAddress);
            AssertGroups(profile, Node(PressedNode));

            DeviceButtonLinkedEventArgs stopped = Next(events);
            Assert.Equal(Error.ERR_OK, stopped.Errorcode);
            Assert.True(stopped.buttonLinkStopped);
        }

        [Fact]
        public void CloseWhileAButtonLinkStartsReturns()
        {
            fixture.Start();
            var events = ButtonLink(() => building.ButtonLinkDevice(true, Pan));
            // Closed during the wake-up settle, before the button link request is sent.
            SpinWait.SpinUntil(() => { lock (fixture.Dongle) { return fixture.Dongle.Requests.Any(r => r.Component == "Zcl"); } }, 10000);

            // Close runs on a task, so a Close that hangs fails the test after 10000 ms instead of
            // blocking it.
            Assert.True(Task.Run(() => ZigbeeIoLib.Close()).Wait(10000), "Close did not return");
            // Even when closed while starting, the button link still raises an event marked
            // stopped.
            Assert.True(Next(events).buttonLinkStopped);
        }

        [Fact]
        public void ResetDeviceTakesTheNodeOutOfItsNetwork()
        {
            fixture.Start();

            ResultEventArgs result = ResetDevice(LinkedNode);

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            // PAN 0 shows that the node is in no network.
            Assert.Equal(0UL, Node(LinkedNode).Pan);
        }

        [Fact]
        public void ResetDeviceOfAnUnknownNodeGivesTheDonglesError()
        {
            fixture.Start();

            // The failure the dongle reports for an address it does not know must come back as
            // ERR_FAILED.
            Assert.Equal(Error.ERR_FAILED, ResetDevice(0x0017880100000999).Errorcode);
        }
    }
}
