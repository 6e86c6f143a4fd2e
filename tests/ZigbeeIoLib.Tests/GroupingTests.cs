/*
 * Tests the grouping jobs end to end against the simulated dongle. Each test restarts the shared
 * dongle from the default network, sometimes edited first, and runs one job through
 * DongleFixture.Wait on its completion event. It then checks the event payload or the state of the
 * simulated nodes. Node and InUse read the live simulator network, and GroupMembershipRounds reads
 * the dongle's request log to count how many membership queries a define job sent. Write jobs are
 * also checked through each node's Restarts counter.
 */
using System.Collections.Generic;
using System.Linq;
using DongleSimulator;
using ZigBee;
using Xunit;

namespace ZigbeeIoLib.Tests
{
    /// <summary>
    /// The IGrouping jobs against the simulated dongle.
    /// </summary>
    [Collection("Dongle")]
    public class GroupingTests
    {
        const ulong Pan = 0x00178801CAFE0001;
        /// <summary>
        /// A PAN the tests expect the simulated network not to know.
        /// </summary>
        const ulong UnknownPan = 0x00178801DEAD0001;
        /// <summary>
        /// IEEE addresses the tests look up in the default network; Node returns null for one that
        /// is not there.
        /// </summary>
        const ulong Luminaire = 0x0017880100000101;
        const ulong Neighbour = 0x0017880100000102;
        const ulong Monitor = 0x0017880100000103;

        readonly DongleFixture fixture;
        readonly IGrouping grouping = ZigbeeIoLib.GetGroupingInterface();

        public GroupingTests(DongleFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Returns the live simulator node, so changes a job made are visible; call it after Start,
        /// which replaces the network.
        /// </summary>
        Node Node(ulong ieee)
        {
            return fixture.Dongle.Network.Find(ieee);
        }

        static ControlAreaNode AreaNode(ulong ieee)
        {
            // Wraps the address as a router in Pan with an empty profile, since the jobs using it
            // need only the node's address.
            return new ControlAreaNode(new ZigBeeNode(ieee, Pan, ZigBeeNode.DeviceType.DEVICETYPE_ROUTER), new ControlAreaProfile());
        }

        bool InUse(ushort id)
        {
            // True when any node of Pan is in the group according to the simulator, which is
            // stricter than asking the library.
            return fixture.Dongle.Network.InNetwork(Pan).Any(n => Dongle.InGroup(n, id));
        }

        ControlAreaProfileEventArgs DefineControlAreaProfile(ulong pan)
        {
            return DongleFixture.Wait<ControlAreaProfileEventArgs>(h => grouping.ControlAreaProfileDefined += h,
                h => grouping.ControlAreaProfileDefined -= h, () => grouping.DefineControlAreaProfile(pan));
        }

        ControlZoneIdEventArgs DefineControlZoneId(ulong pan)
        {
            return DongleFixture.Wait<ControlZoneIdEventArgs>(h => grouping.ControlZoneIdDefined += h,
                h => grouping.ControlZoneIdDefined -= h, () => grouping.DefineControlZoneId(pan));
        }

        ResultEventArgs AddToControlZone(ulong ieee, ControlZoneKind kind, ushort zone)
        {
            // Runs the add-to-zone job on a wrapped node and returns the AddedToControlZone args.
            return DongleFixture.Wait<ResultEventArgs>(h => grouping.AddedToControlZone += h,
                h => grouping.AddedToControlZone -= h, () => grouping.AddToControlZone(AreaNode(ieee), kind, zone));
        }

        /// <summary>The group ids of each Get Group Membership request the dongle received.</summary>
        List<ushort[]> GroupMembershipRounds()
        {
            // Holds the dongle's lock while reading Requests; ToList finishes inside the lock, so
            // the caller gets a copy.
            lock (fixture.Dongle)
            {
                // Keeps Zcl Send requests whose fifth and sixth arguments are "4" and "2"; the
                // thirteenth argument carries the payload.
                return fixture.Dongle.Requests
                    .Where(r => r.Component == "Zcl" && r.Function == "Send" && r.Arguments[4] == "4" && r.Arguments[5] == "2")
                    .Select(r =>
                    {
                        var reader = new PayloadReader(new Payload(r.Arguments[12]));
                        // The payload is a count byte followed by that many 16-bit group ids: a
                        // count of 2 gives two ReadUInt16 calls.
                        return Enumerable.Range(0, reader.ReadByte()).Select(_ => reader.ReadUInt16()).ToArray();
                    })
                    .ToList();
            }
        }

        [Fact]
        public void ObtainControlAreaProfileGivesTheNodesGroupIds()
        {
            fixture.Start();
            Node node = Node(Monitor);

            ControlAreaProfileEventArgs result = DongleFixture.Wait<ControlAreaProfileEventArgs>(h => grouping.ControlAreaProfileObtained += h,
                h => grouping.ControlAreaProfileObtained -= h, () => grouping.ObtainControlAreaProfile(AreaNode(Monitor).ZigBeeNode));

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            // The profile is the node's ControlArea, Heartbeat and Configuration ids, in that
            // order.
            Assert.Equal(new ControlAreaProfile(node.ControlArea, node.Heartbeat, node.Configuration), result.controlAreaProfile);
        }

        [Fact]
        public void ObtainJobsOfANodeThatDoesNotAnswerFail()
        {
            Network network = DongleFixture.DefaultNetwork();
            // A silent node never answers, so both obtain jobs must end with ERR_FAILED within
            // Wait's timeout instead of hanging.
            network.Find(Monitor).Silent = true;
            fixture.Start(network);

            ControlAreaProfileEventArgs profile = DongleFixture.Wait<ControlAreaProfileEventArgs>(h => grouping.ControlAreaProfileObtained += h,
                h => grouping.ControlAreaProfileObtained -= h, () => grouping.ObtainControlAreaProfile(AreaNode(Monitor).ZigBeeNode));
            ControlZoneIdEventArgs zone = DongleFixture.Wait<ControlZoneIdEventArgs>(h => grouping.ControlZoneIdObtained += h,
                h => grouping.ControlZoneIdObtained -= h, () => grouping.ObtainControlZoneId(AreaNode(Monitor), ControlZoneKind.OccupancyControlZone));

            Assert.Equal(Error.ERR_FAILED, profile.Errorcode);
            Assert.Equal(Error.ERR_FAILED, zone.Errorcode);
        }

        [Fact]
        public void DefineControlAreaProfileSkipsIdsInUse()
        {
            Network network = DongleFixture.DefaultNetwork();
            // The luminaire joins every id from 0x0014 to 0x7FFF, since the range count 0x8000 -
            // 0x0014 ends at 0x7FFF, leaving few free ids to choose from.
            network.Find(Luminaire).Groups.UnionWith(Enumerable.Range(0x0014, 0x8000 - 0x0014).Select(i => (ushort)i));
            fixture.Start(network);

            ControlAreaProfileEventArgs result = DefineControlAreaProfile(Pan);

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            ControlAreaProfile profile = result.controlAreaProfile;
            var ids = new[] { profile.ControlAreaGroupId, profile.HeartbeatGroupId, profile.ConfigurationGroupId };
            // The three profile ids must differ from each other and from every id in use.
            Assert.Equal(3, ids.Distinct().Count());
            Assert.DoesNotContain(ids, InUse);
            List<ushort[]> rounds = GroupMembershipRounds();
            // More than one membership round must happen exactly when some round asked about an id
            // in use; a single clean round is the only other outcome allowed.
            Assert.Equal(rounds.Any(round => round.Any(InUse)), rounds.Count > 1);
        }

        [Fact]
        public void DefineControlZoneIdGivesAnIdInUseByNoNode()
        {
            fixture.Start();

            ControlZoneIdEventArgs result = DefineControlZoneId(Pan);

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            // A zone id of 0 is not accepted as a result.
            Assert.NotEqual(0, result.controlZoneId);
            Assert.False(InUse(result.controlZoneId));
        }

        [Fact]
        public void DefineJobsOnABusyDongleRaiseTheirEventsWithErrBusy()
        {
            fixture.Start();
            ControlAreaProfileEventArgs profile = null;
            ControlZoneIdEventArgs zone = null;

            // Waits for the obtain job, which is started without waiting so it is still running
            // when both define jobs are run.
            DongleFixture.Wait<ControlAreaProfileEventArgs>(h => grouping.ControlAreaProfileObtained += h,
                h => grouping.ControlAreaProfileObtained -= h, () =>
                {
                    grouping.ObtainControlAreaProfile(AreaNode(Monitor).ZigBeeNode);
                    profile = DefineControlAreaProfile(Pan);
                    zone = DefineControlZoneId(Pan);
                });

            // Each define job still raises its own event, with ERR_BUSY, instead of being dropped.
            Assert.Equal(Error.ERR_BUSY, profile.Errorcode);
            Assert.Equal(Error.ERR_BUSY, zone.Errorcode);
        }

        [Fact]
        public void DefineJobsInAnUnknownNetworkRaiseTheirEventsWithAnError()
        {
            fixture.Start();

            // Any error code is accepted; the test requires only that the event is raised and that
            // it is not OK.
            Assert.NotEqual(Error.ERR_OK, DefineControlAreaProfile(UnknownPan).Errorcode);
            Assert.NotEqual(Error.ERR_OK, DefineControlZoneId(UnknownPan).Errorcode);
        }

        [Fact]
        public void AddToControlAreaWritesTheProfileToTheNode()
        {
            fixture.Start();
            var profile = new ControlAreaProfile(0x0300, 0x0301, 0x0302);

            ResultEventArgs result = DongleFixture.Wait<ResultEventArgs>(h => grouping.AddedToControlArea += h,
                h => grouping.AddedToControlArea -= h, () => grouping.AddToControlArea(AreaNode(Neighbour).ZigBeeNode, profile));

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            Node node = Node(Neighbour);
            // All three written ids must be back on the node.
            Assert.Equal(profile, new ControlAreaProfile(node.ControlArea, node.Heartbeat, node.Configuration));
            // The node was restarted exactly once after the write.
            Assert.Equal(1, node.Restarts);
        }

        [Theory]
        [InlineData(ControlZoneKind.MultiwayControlZone)]
        [InlineData(ControlZoneKind.OccupancyControlZone)]
        public void ObtainControlZoneIdGivesTheNodesZoneOfThatKind(ControlZoneKind kind)
        {
            fixture.Start();
            Node node = Node(Luminaire);

            ControlZoneIdEventArgs result = DongleFixture.Wait<ControlZoneIdEventArgs>(h => grouping.ControlZoneIdObtained += h,
                h => grouping.ControlZoneIdObtained -= h, () => grouping.ObtainControlZoneId(AreaNode(Luminaire), kind));

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            // The multiway kind reads the node's Multiway field and the occupancy kind reads its
            // ControlZone field.
            Assert.Equal(kind == ControlZoneKind.MultiwayControlZone ? node.Multiway : node.ControlZone, result.controlZoneId);
        }

        [Fact]
        public void AddToMultiwayControlZoneWritesTheMultiwayId()
        {
            fixture.Start();

            ResultEventArgs result = AddToControlZone(Neighbour, ControlZoneKind.MultiwayControlZone, 0x0121);

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            // The id is written to Multiway, and the node restarts once.
            Assert.Equal(0x0121, Node(Neighbour).Multiway);
            Assert.Equal(1, Node(Neighbour).Restarts);
        }

        [Fact]
        public void AddToOccupancyControlZoneWritesTheZoneAndUpdatesTheMonitors()
        {
            Network network = DongleFixture.DefaultNetwork();
            // The neighbour leaves zone 0x0110, which the luminaire keeps using.
            network.Find(Monitor).AreaList.Add(0x0110);
            fixture.Start(network);

            ResultEventArgs result = AddToControlZone(Neighbour, ControlZoneKind.OccupancyControlZone, 0x0112);

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            Assert.Equal(0x0112, Node(Neighbour).ControlZone);
            Assert.Equal(1, Node(Neighbour).Restarts);
            // The monitor's area list gains 0x0112 and keeps 0x0110; sorting makes the order
            // irrelevant.
            Assert.Equal(new ushort[] { 0x0110, 0x0112, 0x0200 }, Node(Monitor).AreaList.OrderBy(a => a));
        }

        [Fact]
        public void AddToAnUndefinedControlZoneKindFails()
        {
            fixture.Start();

            ResultEventArgs result = AddToControlZone(Neighbour, ControlZoneKind.Undefined, 0x0121);

            // Any error is accepted, but neither the multiway id nor the node's original zone
            // 0x0110 may change.
            Assert.NotEqual(Error.ERR_OK, result.Errorcode);
            Assert.Equal(0, Node(Neighbour).Multiway);
            Assert.Equal(0x0110, Node(Neighbour).ControlZone);
        }
    }
}
