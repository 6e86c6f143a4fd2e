// Part of the dongle stand-in: a simulated ZigBee USB dongle. It reads the library's request
// lines from its end of a pseudo-terminal pair, acknowledges each with the request's sequence
// number, and answers from its own state (Network). Each job's requests are handled in a
// partial file of this class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Philips.FlexUnit;

namespace DongleSimulator
{
    public partial class Dongle : IDisposable
    {
        public const int ErrOk = 0;
        public const int ErrFailed = 2;

        readonly Dictionary<string, Action<Command>> handlers = new Dictionary<string, Action<Command>>();
        readonly List<Timer> timers = new List<Timer>();
        readonly object writeLock = new object();
        Stream input;
        Stream output;
        volatile bool running;

        public Dongle(Network network)
        {
            Reset(network);
            Handle("Upload", "GetVersionNumber", GetVersionNumber);
            Handle("Upload", "RestoreToFactoryNew", RestoreToFactoryNew);
            RegisterNetwork();
        }

        public Network Network { get; private set; }
        public ulong Ieee { get; set; }
        public string Version { get; set; }
        public bool FactoryNew { get; set; }
        /// <summary>Extended PAN id of the network the dongle formed or joined; 0 for none.</summary>
        public ulong Pan { get; set; }
        /// <summary>Every request line received, in order.</summary>
        public List<Command> Requests { get; } = new List<Command>();

        /// <summary>
        /// Starts again from the given network, as a dongle just taken out of its box.
        /// </summary>
        public void Reset(Network network)
        {
            lock (this)
            {
                Network = network;
                Ieee = network.DongleIeee;
                Version = network.Version;
                FactoryNew = true;
                Pan = 0;
                BootLoader = false;
                Requests.Clear();
            }
        }

        /// <summary>
        /// Opens the dongle's end of the pseudo-terminal and answers requests on a background
        /// thread until disposed.
        /// </summary>
        public void Attach(string port)
        {
            input = new FileStream(port, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(port, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            running = true;
            new Thread(ReadLoop) { IsBackground = true, Name = "DongleSimulator" }.Start();
        }

        public void Dispose()
        {
            running = false;
            lock (timers)
            {
                timers.ForEach(t => t.Dispose());
                timers.Clear();
            }
            try
            {
                output.Dispose();
                input.Dispose();
            }
            catch (Exception)
            {
            }
        }

        protected void Handle(string component, string function, Action<Command> handler)
        {
            handlers[component + "," + function] = handler;
        }

        void ReadLoop()
        {
            var line = new StringBuilder();
            var buffer = new byte[256];
            while (running)
            {
                int count;
                try
                {
                    count = input.Read(buffer, 0, buffer.Length);
                }
                catch (Exception)
                {
                    break;
                }
                if (count <= 0)
                {
                    break;
                }
                for (int i = 0; i < count; i++)
                {
                    char c = (char)buffer[i];
                    if (c != '\r' && c != '\n')
                    {
                        line.Append(c);
                        continue;
                    }
                    Command request = Command.Parse(line.ToString());
                    line.Clear();
                    if (request != null)
                    {
                        Dispatch(request);
                    }
                }
            }
        }

        /// <summary>
        /// Acknowledges a request line "[C,F,REQ,&lt;s&gt;,...]" and hands it to its handler; a
        /// request nobody handles is acknowledged with -1 and gets no reply. In the boot loader
        /// only boot loader requests are answered.
        /// </summary>
        void Dispatch(Command request)
        {
            if (request.Arguments.Count < 2 || request.Arguments[0] != "REQ" || (BootLoader && request.Component != "Boot"))
            {
                return;
            }
            Action<Command> handler;
            lock (this)
            {
                Requests.Add(request);
                bool known = handlers.TryGetValue(request.Component + "," + request.Function, out handler);
                Send(new Command(request.Component, request.Function, known ? 0 : -1, request.Arguments[1]));
                if (known)
                {
                    try
                    {
                        handler(request);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Simulator: {0} failed: {1}", request, e.Message);
                    }
                }
            }
        }

        /// <summary>Writes one line to the library.</summary>
        public void Send(Command command)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(command.ToString() + "\r");
            lock (writeLock)
            {
                try
                {
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>Sends the response "[C,F,RSP,&lt;s&gt;,args...]" to a request.</summary>
        protected void Reply(Command request, params object[] args)
        {
            var all = new List<object> { "RSP", request.Arguments[1] };
            all.AddRange(args);
            Send(new Command(request.Component, request.Function, all.ToArray()));
        }

        /// <summary>Runs an action later, holding the same lock as request handling.</summary>
        protected void After(int milliseconds, Action action)
        {
            Timer timer = null;
            timer = new Timer(_ =>
            {
                lock (timers)
                {
                    timers.Remove(timer);
                }
                lock (this)
                {
                    if (running)
                    {
                        action();
                    }
                }
            });
            lock (timers)
            {
                timers.Add(timer);
            }
            timer.Change(milliseconds, Timeout.Infinite);
        }

        protected static string Hex(ulong value)
        {
            return "0x" + value.ToString("X16");
        }

        void GetVersionNumber(Command request)
        {
            Reply(request, ErrOk, Version);
        }

        /// <summary>
        /// Leaves the network and forgets it: the dongle is factory new again.
        /// </summary>
        void RestoreToFactoryNew(Command request)
        {
            Pan = 0;
            FactoryNew = true;
            Reply(request, ErrOk);
        }
    }
}
