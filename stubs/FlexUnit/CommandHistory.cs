// Part of the stand-in for the FlexUnit library: CommandHistory, a recorder of received commands.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Philips.FlexUnit
{
    /// <summary>
    /// Records the commands received on registered ports, from its start on.
    /// </summary>
    public sealed class CommandHistory
    {
        /// <summary>
        /// A recorder left running stops on its own after this long.
        /// </summary>
        private const int MaxRecordingMs = 10000;

        private static readonly object activeSync = new object();
        private static readonly List<CommandHistory> active = new List<CommandHistory>();

        private readonly object sync = new object();
        private readonly List<ReceivedCommand> received = new List<ReceivedCommand>();
        private readonly Stopwatch age = Stopwatch.StartNew();
        private int lastWaitMatches;

        private CommandHistory()
        {
        }

        /// <summary>
        /// Starts a new recorder.
        /// </summary>
        public static CommandHistory StartNew()
        {
            var history = new CommandHistory();
            lock (activeSync)
            {
                DropExpired();
                active.Add(history);
            }
            return history;
        }

        /// <summary>
        /// Waits until more commands match the prefix than at the previous wait.
        /// Throws TimeoutException if none comes within timeoutMs.
        /// </summary>
        public void WaitForCommand(Command prefix, int timeoutMs)
        {
            Stopwatch waited = Stopwatch.StartNew();
            lock (sync)
            {
                while (true)
                {
                    int matches = Matches(prefix).Count;
                    if (matches > lastWaitMatches)
                    {
                        lastWaitMatches = matches;
                        return;
                    }
                    long left = timeoutMs - waited.ElapsedMilliseconds;
                    if (left <= 0)
                    {
                        throw new TimeoutException("No " + prefix + " received within " + timeoutMs + " ms");
                    }
                    Monitor.Wait(sync, (int)left);
                }
            }
        }

        /// <summary>
        /// The recorded commands that match the prefix, in arrival order.
        /// </summary>
        public IList<ReceivedCommand> Subset(Command prefix)
        {
            lock (sync)
            {
                return Matches(prefix);
            }
        }

        public void StopRecording()
        {
            lock (activeSync)
            {
                active.Remove(this);
            }
        }

        /// <summary>
        /// Adds a received command to every running recorder.
        /// </summary>
        internal static void Record(Command command)
        {
            var item = new ReceivedCommand(command, DateTime.Now);
            lock (activeSync)
            {
                DropExpired();
                foreach (CommandHistory history in active)
                {
                    lock (history.sync)
                    {
                        history.received.Add(item);
                        Monitor.PulseAll(history.sync);
                    }
                }
            }
        }

        /// <summary>
        /// Stops every recorder.
        /// </summary>
        internal static void DropAll()
        {
            lock (activeSync)
            {
                active.Clear();
            }
        }

        private static void DropExpired()
        {
            active.RemoveAll(history => history.age.ElapsedMilliseconds > MaxRecordingMs);
        }

        private List<ReceivedCommand> Matches(Command prefix)
        {
            var matches = new List<ReceivedCommand>();
            foreach (ReceivedCommand item in received)
            {
                if (prefix == item.Command)
                {
                    matches.Add(item);
                }
            }
            return matches;
        }

        /// <summary>
        /// One recorded command with its arrival time.
        /// </summary>
        public sealed class ReceivedCommand
        {
            internal ReceivedCommand(Command command, DateTime timeReceived)
            {
                Command = command;
                TimeReceived = timeReceived;
            }

            public Command Command { get; }

            public DateTime? TimeReceived { get; }
        }
    }
}
