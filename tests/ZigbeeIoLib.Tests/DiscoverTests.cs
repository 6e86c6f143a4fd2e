/*
 * Tests the discovery jobs end to end against the simulated dongle. Each test resets the shared
 * dongle through the fixture's Start, sometimes from an edited copy of the default network. It
 * then runs one job and blocks on that job's completion event through DongleFixture.Wait. Query
 * results are checked against the simulator's own network model. Identify results are checked by
 * reading which simulated nodes were given an identify time, not just the reply code.
 */
using System.Collections.Generic;
using System.Linq;
using DongleSimulator;
using Xunit;

namespace ZigbeeIoLib.Tests
{
    /// <summary>
    /// The IDiscover jobs against the simulated dongle.
    /// </summary>
    [Collection("Dongle")]
    public class DiscoverTests
    {
        /// <summary>
        /// Extended PAN id that the tests query, give to added nodes and stamp on the node
        /// descriptors they build.
        /// </summary>
        const ulong Pan = 0x00178801CAFE0001;
        /// <summary>
        /// Group id that one node joins before the group tests, so exactly that node should
        /// identify.
        /// </summary>
        const ushort Group = 0x0300;

        readonly DongleFixture fixture;
        /// <summary>
        /// Every test calls fixture.Start before using this, because Start closes and reopens the
        /// single library these jobs run on.
        /// </summary>
        readonly IDiscover discover = ZigbeeIoLib.GetDiscoverInterface();

        public DiscoverTests(DongleFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Starts the query and returns the first NetworkQueried args; Wait fails the test if none
        /// arrive within its 30 second default.
        /// </summary>
        ZigbeeNodeListEventArgs QueryNetwork(ulong pan)
        {
            return DongleFixture.Wait<ZigbeeNodeListEventArgs>(h => discover.NetworkQueried += h, h => discover.NetworkQueried -= h,
                () => discover.QueryNetwork(pan));
        }

        /// <summary>
        /// Takes the start action rather than a node because Identify has node, group, and
        /// group-plus-list overloads that all end in the same Identified event.
        /// </summary>
        ResultEventArgs Identify(System.Action start)
        {
            return DongleFixture.Wait<ResultEventArgs>(h => discover.Identified += h, h => discover.Identified -= h, start);
        }

        /// <summary>The nodes that were told to identify, by IEEE address, with the time asked.</summary>
        Dictionary<ulong, ushort> Identifying()
        {
            // Reads the simulator's state, so this shows what the nodes were actually told; after
            // a fresh Start the tests expect it to be empty unless the job reached a node.
            return fixture.Dongle.Network.Nodes.Where(n => n.IdentifyTime.HasValue).ToDictionary(n => n.Ieee, n => n.IdentifyTime.Value);
        }

        ZigBeeNode InNetwork(ulong ieee)
        {
            // Always typed as a router in Pan, since the Identify jobs here only need the address
            // and PAN.
            return new ZigBeeNode(ieee, Pan, ZigBeeNode.DeviceType.DEVICETYPE_ROUTER);
        }

        [Fact]
        public void QueryNetworkListsEveryNodeOfTheNetworkButTheDongle()
        {
            Network network = DongleFixture.DefaultNetwork();
            // A third router beside the dongle makes its table longer than one reply.
            network.Nodes.Add(new Node { Ieee = 0x0017880100000105, Nwk = 0x1005, Pan = Pan });
            fixture.Start(network);

            ZigbeeNodeListEventArgs result = QueryNetwork(Pan);

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            // Expected pairs come from the simulator's nodes of Pan, mapping Router to
            // DEVICETYPE_ROUTER and anything else to DEVICETYPE_ENDDEVICE.
            var expected = network.InNetwork(Pan).Select(n => n.Ieee + ":" + (n.Type == NodeType.Router
                ? ZigBeeNode.DeviceType.DEVICETYPE_ROUTER : ZigBeeNode.DeviceType.DEVICETYPE_ENDDEVICE));
            // Both sides are sorted strings of address and type, so reply order and paging order
            // do not matter.
            Assert.Equal(expected.OrderBy(s => s), result.zigbeeNodeList.Select(n => n.IeeeAddress + ":" + n.Devicetype).OrderBy(s => s));
            Assert.All(result.zigbeeNodeList, n => Assert.Equal(Pan, n.ExtendedPanId));
        }

        [Fact]
        public void QueryNetworkOfAPanWithNoNodesGivesAnEmptyList()
        {
            Network network = DongleFixture.DefaultNetwork();
            // Registers a second PAN in the network table with no node in it.
            network.Networks[0x00178801CAFE0002] = 0x3C4D;
            fixture.Start(network);

            ZigbeeNodeListEventArgs result = QueryNetwork(0x00178801CAFE0002);

            // An empty PAN is reported as ERR_BAD_STATE, yet the list is still an empty, non-null
            // collection.
            Assert.Equal(Error.ERR_BAD_STATE, result.Errorcode);
            Assert.Empty(result.zigbeeNodeList);
        }

        [Fact]
        public void QueryControlAreaListsTheAreasNodesWithTheCapabilities()
        {
            fixture.Start();
            var profile = new ControlAreaProfile(0x0100, 0x0101, 0x0102);

            ControlAreaQueriedEventArgs result = DongleFixture.Wait<ControlAreaQueriedEventArgs>(h => discover.ControlAreaQueryResult += h,
                h => discover.ControlAreaQueryResult -= h, () => discover.QueryControlArea(Pan, profile, 0x2));

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            // Matches on the profile's first id and on any bit of the capability mask passed in:
            // with mask 0x2, a node with capabilities 0x3 is listed and one with 0x1 is not.
            var expected = fixture.Dongle.Network.InNetwork(Pan).Where(n => n.ControlArea == 0x0100 && (n.Capabilities & 0x2) != 0).Select(n => n.Ieee);
            Assert.Equal(expected.OrderBy(i => i), result.controlAreaNodeList.Select(n => n.ZigBeeNode.IeeeAddress).OrderBy(i => i));
            // Each listed node must carry back the profile that was queried.
            Assert.All(result.controlAreaNodeList, n => Assert.Equal(profile, n.ControlAreaProfile));
        }

        [Fact]
        public void IdentifyAScannedNodeIdentifiesItOverInterPan()
        {
            fixture.Start();
            // A node known only from a scan: PAN 0 and no device type.
            var scanned = new ZigBeeNode(0x0017880100000201, 0, ZigBeeNode.DeviceType.DEVICETYPE_NONE, true);

            ResultEventArgs result = Identify(() => discover.Identify(scanned, 5));

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            // Only the scanned node identifies, for the 5 asked.
            Assert.Equal(new Dictionary<ulong, ushort> { { 0x0017880100000201, 5 } }, Identifying());
        }

        [Fact]
        public void IdentifyANodeInANetworkIdentifiesItAlone()
        {
            fixture.Start();

            ResultEventArgs result = Identify(() => discover.Identify(InNetwork(0x0017880100000103), 7));

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            // Other nodes of the same PAN must stay untouched.
            Assert.Equal(new Dictionary<ulong, ushort> { { 0x0017880100000103, 7 } }, Identifying());
        }

        [Fact]
        public void IdentifyAGroupIdentifiesItsMembers()
        {
            Network network = DongleFixture.DefaultNetwork();
            network.Find(0x0017880100000102).Groups.Add(Group);
            fixture.Start(network);

            // Only the node that joined Group identifies, for 9.
            ResultEventArgs result = Identify(() => discover.Identify(Pan, Group, 9));

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            Assert.Equal(new Dictionary<ulong, ushort> { { 0x0017880100000102, 9 } }, Identifying());
        }

        [Fact]
        public void IdentifyAGroupAndADispatchListIdentifiesBoth()
        {
            Network network = DongleFixture.DefaultNetwork();
            network.Find(0x0017880100000102).Groups.Add(Group);
            fixture.Start(network);
            // A dispatch list with one node outside the group; its profile is left null.
            var list = new[] { new ControlAreaNode(InNetwork(0x0017880100000103), null) };

            ResultEventArgs result = Identify(() => discover.Identify(Pan, Group, list, 4));

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            // The group member and the listed node both get the same time, 4.
            Assert.Equal(new Dictionary<ulong, ushort> { { 0x0017880100000102, 4 }, { 0x0017880100000103, 4 } }, Identifying());
        }

        [Fact]
        public void IdentifyGroupZeroWithoutAListEndsAndLeavesTheLibraryFree()
        {
            fixture.Start();

            // Group 0 with no list reaches no node but must still finish with ERR_OK.
            ResultEventArgs result = Identify(() => discover.Identify(Pan, 0, 3));

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            Assert.Empty(Identifying());
            // A further query succeeding shows the identify job did not leave the library busy.
            Assert.Equal(Error.ERR_OK, QueryNetwork(Pan).Errorcode);
        }
    }
}
