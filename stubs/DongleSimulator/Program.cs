// Part of the dongle stand-in: the program that plays the dongle. It makes a pseudo-terminal pair
// with socat, attaches the simulated dongle to one end and prints the other end's name, the port
// to give ZigbeeIoLib.Initialize.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace DongleSimulator
{
    static class Program
    {
        /// <summary>
        /// Usage: DongleSimulator.exe [network file] [-- program args...]. Without a program it runs
        /// until Enter or end of input; with one, it runs that program with the port name as its
        /// last argument and stops when the program ends.
        /// </summary>
        static int Main(string[] args)
        {
            int dashes = Array.IndexOf(args, "--");
            string[] own = dashes >= 0 ? args.Take(dashes).ToArray() : args;
            string file = own.Length > 0 ? own[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "network.txt");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };

            using (var pty = new PtyPair())
            using (var dongle = new Dongle(Network.Load(file)))
            {
                dongle.Attach(pty.DonglePort);
                Console.WriteLine("Dongle simulator ({0}) on port: {1}", file, pty.HostPort);
                if (dashes < 0)
                {
                    Console.WriteLine("Press Enter to stop.");
                    new Thread(() => { Console.In.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
                    stop.WaitOne();
                    return 0;
                }
                string[] program = args.Skip(dashes + 1).Concat(new[] { pty.HostPort }).ToArray();
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = program[0],
                    Arguments = string.Join(" ", program.Skip(1).Select(a => "\"" + a + "\"")),
                    UseShellExecute = false
                });
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
