/*
 * Tests the library's message plumbing without a dongle. Reply tests call a message type's
 * SendMessage first, which sets the sequence number its parser expects. They then feed
 * hand-written lines through Parse and check the fields, ERR_FAILED on short replies, and default
 * fields when the sequence number does not match. The dispatch test runs a real DeviceMonitor over
 * its own pseudo-terminal. The cache tests put CachedZdp over HeldZdp, which keeps each callback
 * so the test chooses when and in what order answers arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using DongleSimulator;
using Philips.FlexUnit;
using Xunit;
using ZigBee;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.DongleCommandHandler;
using ZigbeeIoLib.Proxies;

namespace ZigbeeIoLib.Tests
{
    /// <summary>
    /// The rules the jobs rest on, without a dongle: dispatch of received lines, the acknowledge
    /// and the reply parsers, and the ZDP cache. In the dongle collection, as the parsers share
    /// the library's last-sent sequence numbers.
    /// </summary>
    [Collection("Dongle")]
    public class DongleMessageTests
    {
        /// <summary>
        /// Stamps the line with the current time and hands the parsed Command to the parser; the
        /// tests expect null back for a line the parser rejects.
        /// </summary>
        static DeviceMessage Parse(DeviceMessageCommandParser parser, string line)
        {
            return parser(DateTime.Now, Command.Parse(line));
        }

        [Fact]
        public void AReceivedLineReachesTheParserAndSubscriberOfItsPrefixOnce()
        {
            using (var pty = new PtyPair())
            {
                // A private pseudo-terminal pair, separate from the shared fixture's, so this test
                // owns both ends.
                var port = new Philips.FlexUnit.Ports.SerialPort("test", pty.HostPort, 115200);
                port.Open();
                var monitor = new DeviceMonitor(new ActionRunner());
                int parsed = 0;
                int received = 0;
                var done = new ManualResetEvent(false);
                // The wrapper counts how many times the ScanArea parser is called before
                // delegating to the real one.
                monitor.Register(ScanAreaMessage.Type, (time, command) =>
                {
                    Interlocked.Increment(ref parsed);
                    return ScanAreaMessage.Parse(time, command);
                });
                // The first delivery releases the wait below; the counter also catches any later
                // duplicate.
                monitor.Subscribe(ScanAreaMessage.Type, message =>
                {
                    Interlocked.Increment(ref received);
                    done.Set();
                });
                // Neither a parser that does not take the line nor a prefix without any parser
                // reaches its subscriber.
                monitor.Register(ScanDataMessage.Type, (time, command) => null);
                // Its parser always returns null, so this subscriber must never fire.
                monitor.Subscribe(ScanDataMessage.Type, message => Interlocked.Increment(ref received));
                monitor.Subscribe(new Command(CommandOptions.Partial, "Commissioning", "ScanArea"), message => Interlocked.Increment(ref received));
                monitor.Start(port);
                // Sets the library's last-sent ScanArea state that the parser checks the reply
                // against.
                ScanAreaMessage.SendMessage(5, 5);

                // A one-byte buffer keeps the stream from holding the lines back before they reach
                // the monitor.
                using (var dongle = new FileStream(pty.DonglePort, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                {
                    // Two carriage-return terminated lines: the ScanData line first, which its
                    // parser drops, then the ScanArea reply.
                    byte[] lines = Encoding.ASCII.GetBytes("[Commissioning,ScanData,RSP,5,0,0]\r[Commissioning,ScanArea,RSP,5,0,3]\r");
                    dongle.Write(lines, 0, lines.Length);
                }

                Assert.True(done.WaitOne(5000));
                // Gives a second delivery time to arrive, so a duplicate would land before the
                // counts are checked rather than after.
                Thread.Sleep(300);
                monitor.Stop();
                port.RealSerialPort.Close();
                // The ScanData line went only to its own parser, so the ScanArea parser ran
                // exactly once.
                Assert.Equal(1, parsed);
                Assert.Equal(1, received);
            }
        }

        [Fact]
        public void AnAcknowledgeCarriesReturnValueAndSequenceNumber()
        {
            // In an acknowledge the third field is the return value and the fourth the sequence
            // number; any fields after those become Arguments.
            var ack = (AcknowledgeMessage)Parse(AcknowledgeMessage.Parse, "[Zcl,Send,-1,9,extra]");
            Assert.Equal(-1, ack.ReturnValue);
            Assert.Equal(9, ack.SequenceNumber);
            Assert.Equal(new[] { "extra" }, ack.Arguments);

            // RSP in the return-value slot marks a reply, not an acknowledge, so the parser
            // returns null.
            Assert.Null(Parse(AcknowledgeMessage.Parse, "[Zcl,Send,RSP,9,0]"));
            // Without a sequence number the line is not an acknowledge either.
            Assert.Null(Parse(AcknowledgeMessage.Parse, "[Zcl,Send,0]"));
        }

        [Fact]
        public void TheVersionReplyNeedsItsVersionAndSequenceNumber()
        {
            // Sequence number 4 is now the one the version parser accepts.
            GetVersionNumberMessage.SendMessage(4);

            var good = (GetVersionNumberMessage)Parse(GetVersionNumberMessage.Parse, "[Upload,GetVersionNumber,RSP,4,0,4.1.3]");
            var shortReply = (GetVersionNumberMessage)Parse(GetVersionNumberMessage.Parse, "[Upload,GetVersionNumber,RSP,4,0]");
            // Sequence number 3 does not match the 4 sent, so its version must not be taken even
            // though one is present.
            var stale = (GetVersionNumberMessage)Parse(GetVersionNumberMessage.Parse, "[Upload,GetVersionNumber,RSP,3,0,9.9.9]");

            Assert.Equal(Error.ERR_OK, good.ErrorResult);
            Assert.Equal("4.1.3", good.Version);
            // A reply that stops after the status field has no version and reports ERR_FAILED.
            Assert.Equal(Error.ERR_FAILED, shortReply.ErrorResult);
            Assert.Null(stale.Version);
        }

        [Fact]
        public void TheNetworkAddressReplyNeedsBothAddressesAndItsSequenceNumber()
        {
            // Sequence number 8 is now the one the address parser accepts.
            NwkAddressRequestMessage.SendMessage(8, 0x0017880100000101, ZigBee.Address.Broadcast(ZigBee.BroadcastMode.RxOnWhenIdle));

            // After the sequence number and status come the IEEE address and then the short
            // address, here 4097.
            var good = (NwkAddressRequestMessage)Parse(NwkAddressRequestMessage.Parse, "[Zdp,NwkAddrReq,RSP,8,0,0x0017880100000101,4097]");
            var shortReply = (NwkAddressRequestMessage)Parse(NwkAddressRequestMessage.Parse, "[Zdp,NwkAddrReq,RSP,8,0,0x0017880100000101]");
            var stale = (NwkAddressRequestMessage)Parse(NwkAddressRequestMessage.Parse, "[Zdp,NwkAddrReq,RSP,7,0,0x0017880100000101,4097]");

            Assert.Equal(0x0017880100000101UL, good.IeeeAddress);
            Assert.Equal(4097, good.NetworkAddress);
            Assert.Equal(Error.ERR_FAILED, shortReply.ErrorResult);
            // With sequence number 7 against the 8 sent, the network address stays 0.
            Assert.Equal(0, stale.NetworkAddress);
        }

        [Fact]
        public void TheJoinReplyGivesTheDonglesAddressAndTheExtendedPanId()
        {
            JoinNetworkMessage.SendMessage(6, 0x00178801CAFE0001);

            // The reply's two fields are read in order: the dongle's IEEE address, then the
            // extended PAN id.
            var reply = (JoinNetworkMessage)Parse(JoinNetworkMessage.Parse, "[Commissioning,JoinNetwork,RSP,6,0,0x00178801000000D0,0x00178801CAFE0001]");

            Assert.Equal(0x00178801000000D0UL, reply.IeeeAddress);
            Assert.Equal(0x00178801CAFE0001UL, reply.ExtendedPanId);
        }

        [Fact]
        public void AMatchReplyWithoutItsEndpointsFails()
        {
            MatchDescReqMessage.SendMessage(3, 4097, 0xC05F, 3, ZigBee.Address.Short(4097));

            // The reply carries only the short address and no endpoints, so it fails.
            var reply = (MatchDescReqMessage)Parse(MatchDescReqMessage.Parse, "[Zdp,MatchDescr,RSP,3,0,4097]");

            Assert.Equal(Error.ERR_FAILED, reply.ErrorResult);
        }

        [Fact]
        public void TheNeighbourTableReplyGivesItsEntriesWithTheirDeviceTypes()
        {
            MgmtLqiMessage.SendMessage(2, 0, ZigBee.Address.Short(0));

            // After a three-number header come two entries of seven fields each; the asserts take
            // the first as a router and the second as an end device.
            var page = (MgmtLqiMessage)Parse(MgmtLqiMessage.Parse, "[Zdp,MgmtLqi,RSP,2,0,5,0,2,"
                + "0x00178801CAFE0001,0x0017880100000101,4097,37,0,1,200,"
                + "0x00178801CAFE0001,0xFFFFFFFFFFFFFFFF,4100,18,0,2,150]");
            // A page with no entries fails instead of giving an empty OK fragment.
            var empty = (MgmtLqiMessage)Parse(MgmtLqiMessage.Parse, "[Zdp,MgmtLqi,RSP,2,0,0,0,0]");

            Assert.Equal(Error.ERR_OK, page.ErrorResult);
            Assert.Equal(2, page.NeighborTableFragment.Count);
            Assert.Equal(ZigBeeNode.DeviceType.DEVICETYPE_ROUTER, page.NeighborTableFragment[0].Devicetype);
            Assert.Equal(0x0017880100000101UL, page.NeighborTableFragment[0].IeeeAddress);
            Assert.Equal(ZigBeeNode.DeviceType.DEVICETYPE_ENDDEVICE, page.NeighborTableFragment[1].Devicetype);
            Assert.Equal(4100, page.NeighborTableFragment[1].NetworkAddress);
            Assert.Equal(Error.ERR_FAILED, empty.ErrorResult);
        }

        /// <summary>A ZDP layer that keeps the callback of each request for the test to answer.</summary>
        class HeldZdp : IZdp
        {
            /// <summary>
            /// Callbacks in the order their requests reached this layer; the tests answer them by
            /// index.
            /// </summary>
            public readonly List<EventHandler<ZdpAddressResponseCallbackEventArgs>> NwkAddr = new List<EventHandler<ZdpAddressResponseCallbackEventArgs>>();
            public readonly List<EventHandler<ZdpMatchDescriptorResponseCallbackEventArgs>> MatchDesc = new List<EventHandler<ZdpMatchDescriptorResponseCallbackEventArgs>>();

            /// <summary>
            /// Neighbour-table and IEEE-address requests are ignored, so any callback given to them
            /// is never called.
            /// </summary>
            public void MgmtLqiReq(Address destAddress, byte startIndex, EventHandler<MgmtLqiResponseEventArgs> callback)
            {
            }

            public void IeeeAddrReq(Address destAddress, ushort nwkAddrOfInterest, EventHandler<ZdpAddressResponseCallbackEventArgs> callback)
            {
            }

            public void NwkAddrReq(Address destAddress, ulong ieeeAddrOfInterest, EventHandler<ZdpAddressResponseCallbackEventArgs> callback)
            {
                // Holds the callback unanswered until the test calls it, which simulates a request
                // still in flight.
                NwkAddr.Add(callback);
            }

            public void MatchDescReq(Address destAddress, ushort nwkAddrOfInterest, ushort profileId, ushort clusterId, EventHandler<ZdpMatchDescriptorResponseCallbackEventArgs> callback)
            {
                MatchDesc.Add(callback);
            }
        }

        /// <summary>
        /// A successful address answer pairing the given IEEE address with the given short address.
        /// </summary>
        static ZdpAddressResponseCallbackEventArgs NwkAddr(ulong ieee, ushort nwk)
        {
            return new ZdpAddressResponseCallbackEventArgs(ieee, nwk, Error.ERR_OK);
        }

        static ZdpMatchDescriptorResponseCallbackEventArgs Match(ushort nwk)
        {
            // A successful match answer listing one endpoint, 11.
            return new ZdpMatchDescriptorResponseCallbackEventArgs(nwk, new byte[] { 11 }, Error.ERR_OK);
        }

        [Fact]
        public void TheZdpCacheAnswersARequestMadeFromACallbackOrClearedWhilePending()
        {
            var zdp = new HeldZdp();
            var cache = new CachedZdp(new ActionRunner(), zdp);
            int answered = 0;
            // The first request's callback makes a second request from inside itself; the same
            // happens for the match request below.
            cache.NwkAddrReq(Address.Short(0), 0x0101, (sender, e) => cache.NwkAddrReq(Address.Short(0), 0x0102, (s, a) => answered++));
            cache.MatchDescReq(Address.Short(1), 1, 0xC05F, 0x0015, (sender, e) => cache.MatchDescReq(Address.Short(2), 2, 0xC05F, 0x0015, (s, a) => answered++));

            // Clears the cache while both first requests are still waiting for answers.
            cache.ClearCache();
            // Answering index 0 runs the nested request, which the test expects to reach HeldZdp
            // as index 1 and be answered there.
            zdp.NwkAddr[0](zdp, NwkAddr(0x0101, 1));
            zdp.MatchDesc[0](zdp, Match(1));
            zdp.NwkAddr[1](zdp, NwkAddr(0x0102, 2));
            zdp.MatchDesc[1](zdp, Match(2));

            // Both nested callbacks ran, so clearing and re-entrant requests lose no answer.
            Assert.Equal(2, answered);
        }

        [Fact]
        public void TheZdpCacheKeepsEachAnswerForTheRequestItAnswers()
        {
            var zdp = new HeldZdp();
            var cache = new CachedZdp(new ActionRunner(), zdp);
            ZdpAddressResponseCallbackEventArgs address = null;
            ZdpMatchDescriptorResponseCallbackEventArgs match = null;
            cache.NwkAddrReq(Address.Short(0), 0x0101, (sender, e) => address = e);
            // A second, different request with no callback; its answer never comes.
            cache.NwkAddrReq(Address.Short(0), 0x0102, null);
            cache.MatchDescReq(Address.Short(1), 1, 0xC05F, 0x0015, (sender, e) => match = e);
            cache.MatchDescReq(Address.Short(2), 2, 0xC05F, 0x0015, null);

            zdp.NwkAddr[0](zdp, NwkAddr(0x0101, 1));
            zdp.MatchDesc[0](zdp, Match(1));
            // Repeats the request for 0x0102, which was never answered, after the answer for
            // 0x0101 arrived.
            cache.NwkAddrReq(Address.Short(0), 0x0102, null);
            cache.MatchDescReq(Address.Short(2), 2, 0xC05F, 0x0015, null);

            // The answer for 0x0101 went to the callback of the 0x0101 request.
            Assert.Equal(0x0101UL, address.IeeeAddressRemoteDevice);
            Assert.Equal(1, match.NwkAddressOfInterest);
            // Three requests reached HeldZdp for each kind, so the repeat was sent again instead
            // of being served the other request's answer.
            Assert.Equal(3, zdp.NwkAddr.Count);
            Assert.Equal(3, zdp.MatchDesc.Count);
        }
    }
}
