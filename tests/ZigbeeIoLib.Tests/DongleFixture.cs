using System;
using System.IO;
using System.Threading;
using DongleSimulator;
using Xunit;

namespace ZigbeeIoLib.Tests
{
    /// <summary>
    /// The tests that open the library share one simulated dongle on one pseudo-terminal pair, and
    /// run one after another: the library is a single static instance.
    /// </summary>
    [CollectionDefinition("Dongle")]
    public class DongleCollection : ICollectionFixture<DongleFixture>
    {
    }

    public sealed class DongleFixture : IDisposable
    {
        public readonly PtyPair Pty = new PtyPair();
        public readonly Dongle Dongle;

        public DongleFixture()
        {
            Dongle = new Dongle(DefaultNetwork());
            Dongle.Attach(Pty.DonglePort);
        }

        /// <summary>The simulator's default network (network.txt).</summary>
        public static Network DefaultNetwork()
        {
            return Network.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "network.txt"));
        }

        /// <summary>
        /// Opens the library afresh on a dongle that starts again from the given network (the
        /// default one when null).
        /// </summary>
        public void Start(Network network = null)
        {
            ZigbeeIoLib.Close();
            Dongle.Reset(network ?? DefaultNetwork());
            Assert.True(ZigbeeIoLib.Initialize(Pty.HostPort));
        }

        public void Dispose()
        {
            ZigbeeIoLib.Close();
            Dongle.Dispose();
            Pty.Dispose();
        }

        /// <summary>
        /// Subscribes, starts a job and returns the first event it raises, or fails after the
        /// timeout.
        /// </summary>
        public static T Wait<T>(Action<EventHandler<T>> subscribe, Action<EventHandler<T>> unsubscribe, Action start, int timeout = 30000)
            where T : EventArgs
        {
            T result = null;
            var raised = new ManualResetEvent(false);
            EventHandler<T> handler = (sender, e) =>
            {
                result = e;
                raised.Set();
            };
            subscribe(handler);
            try
            {
                start();
                Assert.True(raised.WaitOne(timeout), "no " + typeof(T).Name + " within " + timeout + " ms");
                return result;
            }
            finally
            {
                unsubscribe(handler);
            }
        }
    }
}
