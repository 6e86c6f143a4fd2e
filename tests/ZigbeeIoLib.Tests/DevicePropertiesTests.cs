/*
 * Tests Initialize, Close and the IDeviceProperties jobs against the simulated dongle. They cover
 * the version and factory-reset results and the firmware-update check against the dongle's
 * version. They also check that event subscribers all get events, that a job started while another
 * runs reports busy, and that jobs throw once the library is closed or failed to initialize.
 */
using System;
using DongleSimulator;
using Xunit;

namespace ZigbeeIoLib.Tests
{
    /// <summary>
    /// Initialize, Close and the IDeviceProperties jobs against the simulated dongle.
    /// </summary>
    [Collection("Dongle")]
    public class DevicePropertiesTests
    {
        readonly DongleFixture fixture;
        readonly IDeviceProperties properties = ZigbeeIoLib.GetDevicePropertiesInterface();

        public DevicePropertiesTests(DongleFixture fixture)
        {
            this.fixture = fixture;
        }

        StringEventArgs GetVersionNumber()
        {
            return DongleFixture.Wait<StringEventArgs>(h => properties.VersionNumber += h, h => properties.VersionNumber -= h, properties.GetVersionNumber);
        }

        [Fact]
        public void GetVersionNumberGivesTheDonglesVersion()
        {
            Network network = DongleFixture.DefaultNetwork();
            // Set before Start so the dongle reports this version.
            network.Version = "4.1.3.27";
            fixture.Start(network);

            StringEventArgs version = GetVersionNumber();

            Assert.Equal(Error.ERR_OK, version.Errorcode);
            Assert.Equal("4.1.3.27", version.str);
        }

        [Fact]
        public void EverySubscriberGetsTheEventAndOneThatThrowsStopsNoLaterEvent()
        {
            fixture.Start();
            int called = 0;
            EventHandler<StringEventArgs> counting = (s, e) => called++;
            // Added alongside the handler that Wait adds, so one job must give exactly one call
            // here.
            properties.VersionNumber += counting;
            Assert.Equal(Error.ERR_OK, GetVersionNumber().Errorcode);
            properties.VersionNumber -= counting;
            Assert.Equal(1, called);

            var thrown = new System.Threading.ManualResetEvent(false);
            EventHandler<StringEventArgs> failing = (s, e) =>
            {
                thrown.Set();
                throw new InvalidOperationException("subscriber fault");
            };
            properties.VersionNumber += failing;
            // Started without Wait; the throwing subscriber signals first, and the test waits up
            // to 5000 ms for it to run.
            properties.GetVersionNumber();
            Assert.True(thrown.WaitOne(5000));
            properties.VersionNumber -= failing;

            // A later job still gets its event with ERR_OK, so the subscriber that threw did not
            // stop later events.
            Assert.Equal(Error.ERR_OK, GetVersionNumber().Errorcode);
        }

        [Fact]
        public void InitializeOnAPortWhereNothingAnswersFailsAndLeavesTheLibraryClosed()
        {
            fixture.Start();
            // The library is closed first so Initialize can be tried on a pty pair whose far end
            // never answers.
            Assert.True(ZigbeeIoLib.Close());

            using (var silent = new PtyPair())
            {
                Assert.False(ZigbeeIoLib.Initialize(silent.HostPort));
            }

            // After the failed Initialize, jobs must throw just as they do after Close.
            Assert.Throws<InvalidOperationException>(() => properties.GetVersionNumber());
        }

        [Fact]
        public void ResetToFactoryNewLeavesTheDongleFactoryNew()
        {
            fixture.Start();
            // The dongle is made not factory-new and given a PAN, so the reset must visibly change
            // both.
            fixture.Dongle.FactoryNew = false;
            fixture.Dongle.Pan = 0x00178801CAFE0001;

            StringEventArgs result = DongleFixture.Wait<StringEventArgs>(h => properties.ResetToFactoryResult += h,
                h => properties.ResetToFactoryResult -= h, properties.ResetToFactoryNew);

            Assert.Equal(Error.ERR_OK, result.Errorcode);
            Assert.True(fixture.Dongle.FactoryNew);
            Assert.Equal(0UL, fixture.Dongle.Pan);
        }

        [Theory]
        [InlineData("4.1.3", false)]
        [InlineData("4.1.2", true)]
        public void CheckFirmwareUpdateRequiredComparesWithTheSupportedRange(string version, bool required)
        {
            Network network = DongleFixture.DefaultNetwork();
            network.Version = version;
            fixture.Start(network);

            Assert.Equal(required, properties.CheckFirmwareUpdateRequired());
        }

        [Fact]
        public void AJobStartedWhileAnotherRunsIsBusy()
        {
            fixture.Start();

            DongleFixture.Wait<StringEventArgs>(h => properties.ResetToFactoryResult += h, h => properties.ResetToFactoryResult -= h, () =>
            {
                // The reset is still running when GetVersionNumber starts, so that job's event
                // must report ERR_BUSY; the outer Wait then takes the reset's own result.
                properties.ResetToFactoryNew();
                Assert.Equal(Error.ERR_BUSY, GetVersionNumber().Errorcode);
            });
        }

        [Fact]
        public void AJobAfterCloseThrows()
        {
            fixture.Start();

            Assert.True(ZigbeeIoLib.Close());

            Assert.Throws<InvalidOperationException>(() => properties.GetVersionNumber());
        }
    }
}
