/*
 * Tests ZigbeeIoLib.UpdateDongle against the simulated dongle shared through DongleFixture. Each
 * test first calls fixture.Start. The flashing tests then call ZigbeeIoLib.Close, because
 * UpdateDongle answers ERR_BUSY while the library holds the port. The Update helper asserts that
 * the call is accepted with ERR_OK and returns the arguments of the DongleUpdated event, which
 * carry the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DongleSimulator;
using Xunit;

namespace ZigbeeIoLib.Tests
{
    /// <summary>
    /// UpdateDongle runs the embedded flashing tool against the simulated dongle's boot loader.
    /// </summary>
    [Collection("Dongle")]
    public class UpdateDongleTests
    {
        readonly DongleFixture fixture;

        public UpdateDongleTests(DongleFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The immediate return must be ERR_OK even for an update that fails; failure shows only in
        /// the event's Errorcode.
        /// </summary>
        static ResultEventArgs Update(string file, string port)
        {
            return DongleFixture.Wait<ResultEventArgs>(h => ZigbeeIoLib.DongleUpdated += h, h => ZigbeeIoLib.DongleUpdated -= h,
                () => Assert.Equal(Error.ERR_OK, ZigbeeIoLib.UpdateDongle(file, port)));
        }

        [Fact]
        public void UpdateDongleFlashesTheFileWithRisingProgressEvenWhenTheToolFileCannotBeRemoved()
        {
            fixture.Start();
            ZigbeeIoLib.Close();
            var firmware = new byte[1000];
            // A fixed seed gives the same 1000 random bytes on every run.
            new Random(7).NextBytes(firmware);
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, firmware);
            var progress = new List<byte>();
            // Once the tool runs, a folder takes the place of its file, which File.Delete refuses.
            string tool = Path.GetTempPath() + "SerialBootConsole.exe";
            EventHandler<ProgressEventArgs> onProgress = (s, e) =>
            {
                progress.Add(e.Progress);
                // Only the first progress event finds the file; later events skip the swap.
                if (File.Exists(tool))
                {
                    File.Delete(tool);
                    Directory.CreateDirectory(tool);
                }
            };
            ZigbeeIoLib.UpdateDongleProgress += onProgress;
            try
            {
                Assert.Equal(Error.ERR_OK, Update(file, fixture.Pty.HostPort).Errorcode);
            }
            finally
            {
                // Unsubscribing keeps this handler from running during other tests in the shared
                // Dongle collection.
                ZigbeeIoLib.UpdateDongleProgress -= onProgress;
                File.Delete(file);
                if (Directory.Exists(tool))
                {
                    Directory.Delete(tool);
                }
            }

            Assert.Equal(firmware, fixture.Dongle.Firmware);
            // A sorted set drops duplicates and reorders values, so equality means strictly rising
            // progress: 5, 40, 40 would fail.
            Assert.Equal(new SortedSet<byte>(progress), progress);
            Assert.Equal(100, progress[progress.Count - 1]);
            // The library must be able to open the port again after flashing.
            Assert.True(ZigbeeIoLib.Initialize(fixture.Pty.HostPort));
        }

        [Fact]
        public void UpdateDongleFailsWithoutAFileOrAnAnsweringPort()
        {
            fixture.Start();
            ZigbeeIoLib.Close();

            Assert.Equal(Error.ERR_FAILED, Update("/nonexistent/firmware.bin", fixture.Pty.HostPort).Errorcode);
            using (var silent = new PtyPair())
            {
                // The test assembly is a file that exists, so this failure comes from the silent
                // pty pair.
                Assert.Equal(Error.ERR_FAILED, Update(typeof(UpdateDongleTests).Assembly.Location, silent.HostPort).Errorcode);
            }
        }

        [Fact]
        public void UpdateDongleIsBusyWhileTheLibraryHoldsThePort()
        {
            fixture.Start();

            // Without Close, the library still holds the port.
            Assert.Equal(Error.ERR_BUSY, ZigbeeIoLib.UpdateDongle("/tmp/firmware.bin", fixture.Pty.HostPort));
        }
    }
}
