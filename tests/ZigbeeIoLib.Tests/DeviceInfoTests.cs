/*
 * Tests the IDeviceInfo and IZigbeeMemoryBank jobs against the simulated dongle. A test edits
 * nodes of the default network (software build, model, capabilities, memory banks, silence),
 * starts the fixture, awaits the job's event through DongleFixture.Wait, and checks the result or
 * the node's memory afterwards. StartPastAnotherNodesFrame makes a job meet a stray ZCL frame from
 * a second node that carries the job's own sequence number. JobsOnANodePassOverAnotherNodesFrame
 * uses this to check that each job still ends with its target node's data.
 */
using System;
using System.Linq;
using System.Threading;
using DongleSimulator;
using Philips.FlexUnit;
using Xunit;
using ZigBee.Zcl;
using ZigBee.Zcl.CommissioningCluster;

namespace ZigbeeIoLib.Tests
{
    /// <summary>
    /// The IDeviceInfo and IZigbeeMemoryBank jobs against the simulated dongle.
    /// </summary>
    [Collection("Dongle")]
    public class DeviceInfoTests
    {
        const ulong Pan = 0x00178801CAFE0001;
        /// <summary>
        /// Node these tests treat as having memory banks; every job targets it except the failing
        /// read.
        /// </summary>
        const ulong WithMemory = 0x0017880100000101;
        /// <summary>
        /// Node without memory banks; it also sends the stray frames.
        /// </summary>
        const ulong WithoutMemory = 0x0017880100000102;

        readonly DongleFixture fixture;
        readonly IDeviceInfo deviceInfo = ZigbeeIoLib.GetDeviceInfoInterface();
        readonly IZigbeeMemoryBank memoryBank = ZigbeeIoLib.GetMemoryBankInterface();

        public DeviceInfoTests(DongleFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Describes the target as a router on Pan; jobs pick the node by its IEEE address.
        /// </summary>
        static ZigBeeNode Router(ulong ieee)
        {
            return new ZigBeeNode(ieee, Pan, ZigBeeNode.DeviceType.DEVICETYPE_ROUTER);
        }

        ReadMemoryBankDoneEventArgs Read(ulong ieee, ushort bank, ushort address, byte length)
        {
            return DongleFixture.Wait<ReadMemoryBankDoneEventArgs>(h => memoryBank.ReadMemoryBankDone += h, h => memoryBank.ReadMemoryBankDone -= h,
                () => memoryBank.ReadMemoryBank(Router(ieee), bank, address, length));
        }

        /// <summary>
        /// Starts a job on a node that stays silent until the job's first request of the cluster
        /// has gone out and another node has sent the frame made from that request's sequence
        /// number; the node then answers the job's resend.
        /// </summary>
        void StartPastAnotherNodesFrame(Node node, Action start, ZclClusterId cluster, Func<byte, ZclCommand> frame)
        {
            // Under the dongle's lock, Requests is cleared so the search below finds this job's
            // first request, and the node is silenced so that first request goes unanswered.
            lock (fixture.Dongle)
            {
                fixture.Dongle.Requests.Clear();
                node.Silent = true;
            }
            start();
            Command request = null;
            // Polls every 10 ms for the first Send request whose fifth argument is the cluster id
            // as a decimal string: "0" for Basic, and "4386" for DataTransfer (0x1122).
            while (request == null)
            {
                Thread.Sleep(10);
                lock (fixture.Dongle)
                {
                    request = fixture.Dongle.Requests.FirstOrDefault(r => r.Function == "Send" && r.Arguments[4] == ((int)cluster).ToString());
                }
            }
            // The eleventh argument is parsed as the request's sequence number, and the stray
            // frame is built from it.
            ZclCommand stray = frame(byte.Parse(request.Arguments[10]));
            // The stray is sent as if from the node without memory banks, which is not the job's
            // target.
            fixture.Dongle.ReplyZcl(fixture.Dongle.Network.Find(WithoutMemory), stray, stray, false);
            // The node is unsilenced only after the stray has been sent, so it answers the job's
            // resend rather than its first request.
            node.Silent = false;
        }

        [Fact]
        public void GetSoftwareVersionGivesTheNodesBuildId()
        {
            Network network = DongleFixture.DefaultNetwork();
            // Set before Start so the simulated node reports this build.
            network.Find(WithMemory).SwBuild = "5.2.9";
            fixture.Start(network);

            StringEventArgs version = DongleFixture.Wait<StringEventArgs>(h => deviceInfo.SwVersionReturned += h, h => deviceInfo.SwVersionReturned -= h,
                () => deviceInfo.GetSoftwareVersion(Router(WithMemory)));

            Assert.Equal(Error.ERR_OK, version.Errorcode);
            Assert.Equal("5.2.9", version.str);
        }

        [Fact]
        public void GetDeviceInfoGivesTheNodesCapabilitiesTypeModelVersionAndMemoryBanks()
        {
            Network network = DongleFixture.DefaultNetwork();
            Node node = network.Find(WithMemory);
            // Capabilities are bit flags combined with |; the job must report the same combined
            // value.
            node.Capabilities = DeviceInfoData.CAPABILITIES_DIMMABLE_LIGHT | DeviceInfoData.CAPABILITIES_ROUTER;
            node.Model = "Downlight";
            node.SwBuild = "6.0.1";
            fixture.Start(network);

            DeviceInfoEventArgs info = DongleFixture.Wait<DeviceInfoEventArgs>(h => deviceInfo.DeviceInfoReturned += h, h => deviceInfo.DeviceInfoReturned -= h,
                () => deviceInfo.GetDeviceInfo(Router(WithMemory)));

            Assert.Equal(Error.ERR_OK, info.Errorcode);
            Assert.Equal(node.Capabilities, info.DeviceInfoData.Capabilities);
            Assert.Equal(DeviceInfoData.DeviceType.DeviceType_ActiLume, info.DeviceInfoData.TypeOfDevice);
            Assert.Equal("Downlight", info.DeviceInfoData.ModelIdentifier);
            Assert.Equal("6.0.1", info.DeviceInfoData.SoftwareVersion);
            Assert.True(info.DeviceInfoData.DeviceSupportsMemoryBanks);
        }

        [Fact]
        public void WriteMemoryBankStoresTheBytesInTheNodesBank()
        {
            fixture.Start();

            WriteMemoryBankDoneEventArgs result = DongleFixture.Wait<WriteMemoryBankDoneEventArgs>(h => memoryBank.WriteMemoryBankDone += h,
                h => memoryBank.WriteMemoryBankDone -= h, () => memoryBank.WriteMemoryBank(Router(WithMemory), 0x0203, 0x10, new byte[] { 7, 8, 9 }));

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            byte[] bank = fixture.Dongle.Network.Find(WithMemory).Memory[0x0203];
            // Bytes 0x0F and 0x13, one on each side of the written range 0x10 to 0x12, must stay
            // 0.
            Assert.Equal(new byte[] { 0, 7, 8, 9, 0 }, new[] { bank[0x0F], bank[0x10], bank[0x11], bank[0x12], bank[0x13] });
        }

        [Fact]
        public void JobsOnANodePassOverAnotherNodesFrame()
        {
            fixture.Start();
            Node node = fixture.Dongle.Network.Find(WithMemory);
            // Stray for the memory-bank jobs: a response with the next sequence number, where the
            // byte cast wraps, so 0x41 gives 0x42 and 0xFF gives 0x00.
            Func<byte, ZclCommand> next = z => new RestartDeviceResponse((byte)(z + 1), ZclStatus.Success);

            // The version job meets a Basic-cluster stray that has the same sequence number as its
            // request.
            StringEventArgs version = DongleFixture.Wait<StringEventArgs>(h => deviceInfo.SwVersionReturned += h, h => deviceInfo.SwVersionReturned -= h,
                () => StartPastAnotherNodesFrame(node, () => deviceInfo.GetSoftwareVersion(Router(WithMemory)), ZclClusterId.Basic,
                    z => new RestartDeviceResponse(z, ZclStatus.Success)));
            WriteMemoryBankDoneEventArgs written = DongleFixture.Wait<WriteMemoryBankDoneEventArgs>(h => memoryBank.WriteMemoryBankDone += h,
                h => memoryBank.WriteMemoryBankDone -= h, () => StartPastAnotherNodesFrame(node,
                    () => memoryBank.WriteMemoryBank(Router(WithMemory), 0x0305, 0x20, new byte[] { 0xA1 }), ZclClusterId.DataTransfer, next));
            // Reads back the byte the write just stored at bank 0x0305, address 0x20, so the read
            // result also shows that the write reached the node.
            ReadMemoryBankDoneEventArgs read = DongleFixture.Wait<ReadMemoryBankDoneEventArgs>(h => memoryBank.ReadMemoryBankDone += h,
                h => memoryBank.ReadMemoryBankDone -= h, () => StartPastAnotherNodesFrame(node,
                    () => memoryBank.ReadMemoryBank(Router(WithMemory), 0x0305, 0x20, 1), ZclClusterId.DataTransfer, next));

            Assert.Equal(Error.ERR_OK, version.Errorcode);
            Assert.Equal(node.SwBuild, version.str);
            Assert.Equal(Error.ERR_OK, written.Errorcode);
            Assert.Equal(Error.ERR_OK, read.Errorcode);
            Assert.Equal(new byte[] { 0xA1 }, read.Data);
        }

        [Fact]
        public void ReadMemoryBankGivesTheBytesTheNodeHolds()
        {
            Network network = DongleFixture.DefaultNetwork();
            // A 256-byte bank with two known bytes; a read of length 2 at 0x20 must return exactly
            // them.
            var bank = new byte[256];
            bank[0x20] = 0xA1;
            bank[0x21] = 0xB2;
            network.Find(WithMemory).Memory[0x0305] = bank;
            fixture.Start(network);

            ReadMemoryBankDoneEventArgs result = Read(WithMemory, 0x0305, 0x20, 2);

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            Assert.Equal(new byte[] { 0xA1, 0xB2 }, result.Data);
        }

        [Fact]
        public void ReadMemoryBankOfANodeWithoutMemoryBanksFails()
        {
            fixture.Start();

            Assert.Equal(Error.ERR_FAILED, Read(WithoutMemory, 0x0100, 0, 4).Errorcode);
        }

        [Fact]
        public void ReadMemoryBankOfANodeThatDoesNotAnswerFails()
        {
            Network network = DongleFixture.DefaultNetwork();
            Node node = network.Find(WithMemory);
            node.Memory[0x0100] = new byte[256];
            // The node stays silent for the whole test, so the job gets no answer and must end
            // with ERR_FAILED.
            node.Silent = true;
            fixture.Start(network);

            Assert.Equal(Error.ERR_FAILED, Read(WithMemory, 0x0100, 0, 4).Errorcode);
        }
    }
}
