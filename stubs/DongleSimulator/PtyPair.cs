// Part of the dongle stand-in: the "serial cable" between the library and the simulated dongle,
// a pair of linked pseudo-terminals made by socat (raw, no echo).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DongleSimulator
{
    public sealed class PtyPair : IDisposable
    {
        readonly Process socat;

        /// <summary>
        /// Starts socat with two pseudo-terminals linked as "host" and "dongle" in a new folder
        /// under the temp folder, and waits until both links exist.
        /// </summary>
        public PtyPair()
        {
            string folder = Path.Combine(Path.GetTempPath(), "zigbee-dongle-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            HostPort = Path.Combine(folder, "host");
            DonglePort = Path.Combine(folder, "dongle");
            socat = Process.Start(new ProcessStartInfo
            {
                FileName = "socat",
                Arguments = string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", HostPort, DonglePort),
                UseShellExecute = false
            });
            for (int i = 0; i < 100 && !(File.Exists(HostPort) && File.Exists(DonglePort)); i++)
            {
                Thread.Sleep(50);
            }
            if (!File.Exists(HostPort) || !File.Exists(DonglePort))
            {
                Dispose();
                throw new IOException("socat made no pseudo-terminal pair");
            }
        }

        /// <summary>The port name to give ZigbeeIoLib.Initialize.</summary>
        public string HostPort { get; private set; }

        /// <summary>The end the simulated dongle listens on.</summary>
        public string DonglePort { get; private set; }

        public void Dispose()
        {
            try
            {
                if (!socat.HasExited)
                {
                    socat.Kill();
                }
                socat.WaitForExit(2000);
                Directory.Delete(Path.GetDirectoryName(HostPort), true);
            }
            catch (Exception)
            {
            }
        }
    }
}
