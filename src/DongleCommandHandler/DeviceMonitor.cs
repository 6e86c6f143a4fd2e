using System;
using System.Collections.Generic;
using System.Diagnostics;
using Philips.FlexUnit;
using ZigbeeIoLib.Actions;

namespace ZigbeeIoLib.DongleCommandHandler
{
    /// <summary>
    /// Specifies the behavior to handle and filter incoming messages from devices
    /// </summary>
    internal abstract class AbstractDeviceMonitor
    {
        /// <summary>
        /// Maps a command prefix to a multicast delegate; an entry exists only while at least one
        /// callback is attached.
        /// </summary>
        private readonly Dictionary<Command, DeviceMessageReceivedDelegate> subscribers =
            new Dictionary<Command, DeviceMessageReceivedDelegate>();

        /// <summary>
        /// Keyed by Command, so lookups depend on Command equality covering component, function and
        /// arguments.
        /// </summary>
        private readonly Dictionary<Command, DeviceMessageCommandParser> parsers =
            new Dictionary<Command, DeviceMessageCommandParser>();

        /// <summary>
        /// Latest parsed message per command prefix and source; each new message replaces the older
        /// one under the same key.
        /// </summary>
        private readonly Dictionary<DeviceMessageEntryKey, DeviceMessage> messages =
            new Dictionary<DeviceMessageEntryKey, DeviceMessage>();

        protected AbstractDeviceMonitor(IActionRunner actionRunner)
        {
            this.ActionRunner = actionRunner;
        }

        public Port ListenPort { get; private set; }

        /// <summary>
        /// Retrieve the last message received of the specified type.
        /// </summary>
        /// <param name="type">The type of command message to retrieve</param>
        /// <returns>The message; if no message has been received of the specified type, returns null.</returns>
        public DeviceMessage GetLastMessage(Command type)
        {
            // A null source builds a separate key, and the hook stores only real sources, so this
            // lookup finds only messages that were stored with a null source.
            return GetLastMessage(type, null);
        }

        /// <summary>
        /// Retrieve the last message received of the specified type, sent by the specified device.
        /// </summary>
        /// <param name="type">The type of command message to retrieve</param>
        /// <param name="zigbeeSource">The source of the message.</param>
        /// <returns>The message; if no message has been received of the specified type, returns null.</returns>
        public DeviceMessage GetLastMessage(Command type, int zigbeeSource)
        {
            return GetLastMessage(type, (int?)zigbeeSource);
        }

        /// <summary>
        /// Common code for handling retrieving last messages of the specified type by zigbee source.
        /// </summary>
        /// <param name="type">The type of command message to retrieve</param>
        /// <param name="zigbeeSource">The source of the message; if no zigbeSource is specified, then the source is not included in the lookup.</param>
        /// <returns>The message; if no message has been received of the specified type, then returns null.</returns>
        private DeviceMessage GetLastMessage(Command type, int? zigbeeSource)
        {
            // A missing key is caught and turned into a null result instead of being passed on to
            // the caller.
            try
            {
                lock (messages)
                {
                    return messages[new DeviceMessageEntryKey(type, zigbeeSource)];
                }
            }
            catch (KeyNotFoundException)
            {
            }

            return null;
        }

        /// <summary>
        /// Register a message parser, so it can be assigned to incoming command messages.
        /// </summary>
        /// <remarks>
        /// This is normally called when a device monitor is being initialized. When someone subscribes to a device message type,
        /// the <see cref="FindRegistration"/> function will look up the device message type, and then go hunting for a registered
        /// parser. When it gets a match, it can then call the parser with the newly arrived command, ask for parser
        /// as a result to any incoming raw commands, and then pass the results to any function that's subscribed
        /// to the specific device message type.
        /// </remarks>
        public void Register(Command type, DeviceMessageCommandParser parser)
        {
            lock (parsers)
            {
                // Registering the same type again replaces the earlier parser rather than failing.
                parsers[type] = parser;
            }
        }

        /// <summary>
        /// Unregister a parser for a device message.
        /// </summary>
        public void Unregister(Command type)
        {
            lock (parsers)
            {
                if (!parsers.Remove(type))
                {
                    // Removing a parser that was never registered throws, whereas Unsubscribe on
                    // an unknown type only logs.
                    throw new ArgumentException(type + " not registered");
                }
            }
        }

        /// <summary>
        /// Subscribe to a device message by type.
        /// </summary>
        /// <param name="type">A device message type (ie the specific command of the device message to watch for)</param>
        /// <param name="callback">A delegate to call when that sort of device message has been received.</param>
        public void Subscribe(Command type, DeviceMessageReceivedDelegate callback)
        {
            try
            {
                lock (subscribers)
                {
                    // Seeding the entry with null lets += build the first delegate; the
                    // KeyNotFoundException handler below cannot fire on this path.
                    if (!subscribers.ContainsKey(type))
                    {
                        subscribers[type] = null;
                    }
                    subscribers[type] += callback;
                }
            }
            catch (KeyNotFoundException)
            {
                throw new ArgumentException(type + " not registered");
            }
        }

        /// <summary>
        /// Unsubscribe from a device message, so that specified callback won't be notified when the device message is received.
        /// </summary>
        /// <param name="type">The command of the device message to unsubscribe from.</param>
        /// <param name="callback">The callback to remove from the callback list</param>
        public void Unsubscribe(Command type, DeviceMessageReceivedDelegate callback)
        {
            try
            {
                lock (subscribers)
                {
                    // If type has no entry, this throws KeyNotFoundException before any change,
                    // and the handler below only logs it.
                    subscribers[type] -= callback;
                    // If there are no subscribers remaining, remove the subscriber entry.
                    if (subscribers[type] == null)
                    {
                        // Dropping empty entries keeps ContainsKey in the hook accurate, so no
                        // null delegate is queued for a type with no subscribers.
                        subscribers.Remove(type);
                    }
                }
            }
            catch (KeyNotFoundException)
            {
                Console.WriteLine(type + " not registered");
            }
        }

        public static Command MakeCopyOfCommand(Command command)
        {
            // Copies the argument list so later pruning by RemoveAt leaves the received command
            // untouched.
            String[] args = new String[command.Arguments.Count];
            command.Arguments.CopyTo(args, 0);
            return new Command(command.Component, command.Function, args);
        }

        /// <summary>
        /// Called by a node to establish a listen port to pick up incoming connections.
        /// </summary>
        public void Start(Port port)
        {
            ListenPort = port;
            // ListenPort must be set first, because InstallHookThread attaches to it.
            InstallHookThread(FlexUnitHook);
        }

        /// <summary>
        /// Called when a node releases a port.
        /// </summary>
        public void Stop()
        {
            UninstallHookThread(FlexUnitHook);
        }

        /// <summary>
        /// Handler function that'll handle incoming commands to devices.
        /// </summary>
        /// <param name="sender">The originator of the message; in this case, the source of the message is coming from an incoming connection to the associated port</param>
        /// <param name="args">The command and port to be handled</param>
        /// <remarks>
        /// When a new command is received, it is in the form &lt;component&gt; &lt;function&gt; &lt;arg&gt by the Port.
        /// 
        /// In this function, we strihp off any arguments and start checking
        /// for associated subscribers.
        ///
        /// For example, the exact sequence of commands might be:
        /// 
        /// (1) Zclh TransmitComplete
        /// -- if message parsed correctly and a device message is returned then notify subscribers of &quot;Zclh
        /// &quot; subscribers
        /// -- strip off last argument
        /// (2) Zclh
        /// -- if message parsed correctly and a device message is returned then notify subscribers of &quot;Zclh
        /// TransmitComplete&quot; subscribers
        /// </remarks>
        private void FlexUnitHook(object sender, CommandEventArgs args)
        {
            var receivedCommand = args.Command;
            var timeReceived = System.DateTime.Now;
            // The working copy is shortened one argument per pass, while parsers always get the
            // full received command.
            var prefixCommand = MakeCopyOfCommand(receivedCommand);
            // Matches are gathered under the locks and acted on afterwards, so callbacks and
            // message storage run without holding subscribers or parsers.
            var parserMatches = new List<KeyValuePair<Command, DeviceMessage>>();
            var subscriberMatches = new List<KeyValuePair<DeviceMessageReceivedDelegate, DeviceMessage>>();
            lock (subscribers)
            {
                // This loop repeatedly prunes commands of the result of the begin sent, which allows
                // us to see if one of our subscribers was subscribed to something more specific or more general.
                while (true)
                {
                    DeviceMessage deviceMessage = null;
                    // if we're doing wildcard matching, look up the current version of prefixCommand to see if it's got
                    // a registered command parser; if it does, apply the command parser to the incoming command
                    lock (parsers)
                    {
                        if (parsers.ContainsKey(prefixCommand))
                        {
                            // For example, "Zclh TransmitComplete 5" is tried as itself, then
                            // "Zclh TransmitComplete", then "Zclh"; each level with a parser can
                            // store its own message.
                            deviceMessage = parsers[prefixCommand](timeReceived, receivedCommand);
                        }
                    }

                    // If the device message is not null, then we can add it to parser matches as a command that needs to
                    // be stored as a message 
                    if (deviceMessage != null)
                    {
                        // The prefix is copied because prefixCommand keeps being shortened after this
                        // pass.
                        parserMatches.Add(new KeyValuePair<Command, DeviceMessage>(MakeCopyOfCommand(prefixCommand),
                            deviceMessage));
                    }

                    // if the prefixCommand is associated with a command receiver...
                    if (this.subscribers.ContainsKey(prefixCommand))
                    {
                        if (deviceMessage != null)
                        {
                            // if we received a device message and the last successful parser append the subscriber callback result
                            subscriberMatches.Add(new KeyValuePair<DeviceMessageReceivedDelegate, DeviceMessage>(
                                this.subscribers[prefixCommand], deviceMessage));
                        }
                        else
                        {
                            // there was no default message parsed, but we should look for a registered parser.
                            DeviceMessageCommandParser parser = FindRegistration(prefixCommand);
                            if (parser != null)
                            {
                                deviceMessage = parser(timeReceived, receivedCommand);
                                // append the subscriber callback result, unless the parser did not
                                // take the command
                                if (deviceMessage != null)
                                {
                                    subscriberMatches.Add(new KeyValuePair<DeviceMessageReceivedDelegate, DeviceMessage>(
                                        this.subscribers[prefixCommand], deviceMessage));
                                }
                            }
                        }
                    }
                    // Stops once the bare component and function have been tried.
                    if (prefixCommand.Arguments.Count == 0)
                    {
                        break;
                    }

                    // Strip the last argument from the subset of commands.
                    prefixCommand.Arguments.RemoveAt(prefixCommand.Arguments.Count - 1);
                }
            }

            // handled stored parser matches
            foreach (var match in parserMatches)
            {
                lock (messages)
                {
                    // The key uses the matched prefix, not the full command, so GetLastMessage
                    // must be asked with the registered form.
                    messages[new DeviceMessageEntryKey(match.Key, match.Value.ZigbeeSource)] = match.Value;
                }
            }

            // handle subscriber matches
            foreach (var match in subscriberMatches)
            {
                // Callbacks run through the action runner after all locks are released.
                ActionRunner.DeviceMessageAction(match.Key, match.Value);
            }
        }

        /// <summary>
        /// Search for a command message parser subscribed to the subset of command corresponding to subType
        /// </summary>
        /// <param name="type">A device message type (ie., the specific command of the device message to watch for)</param>
        /// <returns>A matching parser, or null when there is none.</returns>
        private DeviceMessageCommandParser FindRegistration(Command type)
        {
            // Works on a copy so the caller's command keeps its arguments.
            var command = MakeCopyOfCommand(type);

            lock (parsers)
            {
                while (true)
                {
                    // Is the potential parser a wildcard match.
                    if (parsers.ContainsKey(command))
                    {
                        return parsers[command];
                    }

                    // If the Commmand doesn't have any Arguments, then we've got no suitable matches
                    // and have to stop
                    if (command.Arguments.Count == 0)
                    {
                        break;
                    }

                    // Strip off the last argument of the command
                    command.Arguments.RemoveAt(command.Arguments.Count - 1);
                }
            }
            // Reached only after the bare component and function failed too.
            return null;
        }

        /// <summary>
        /// Initializes the hook thread used for receiving incoming message commands from devices
        /// </summary>
        /// <param name="commandHook"></param>
        protected abstract void InstallHookThread(EventHandler<CommandEventArgs> commandHook);

        /// <summary>
        /// Uninitializes the hook thread which receives incoming message commands from devices
        /// </summary>
        /// <param name="commandHook"></param>
        protected abstract void UninstallHookThread(EventHandler<CommandEventArgs> commandHook);

        private IActionRunner ActionRunner { get; set; }

        /// <summary>
        /// Dictionary key pairing a command prefix with an optional source; a null source is a
        /// separate key from any number.
        /// </summary>
        private class DeviceMessageEntryKey
        {
            private readonly int? zigbeeSource;

            public DeviceMessageEntryKey(Command type, int? zigbeeSource)
            {
                this.Type = type;
                this.zigbeeSource = zigbeeSource;
            }

            public Command Type { get; private set; }

            public int? ZigbeeSource
            {
                get { return zigbeeSource; }
            }

            public override bool Equals(object obj)
            {
// ReSharper disable PossibleNullReferenceException
                if (ReferenceEquals(this, obj)) return true;
// ReSharper restore PossibleNullReferenceException
                DeviceMessageEntryKey other = obj as DeviceMessageEntryKey;
                if (other == null) return false;
                // Compares Command with its == operator.
                if (Type != other.Type) return false;
                if (ZigbeeSource != other.ZigbeeSource) return false;
                return true;
            }

            public override int GetHashCode()
            {
                Int32 result = Type.GetHashCode();
                // A null source leaves the hash as the command's own, which stays consistent with
                // Equals.
                if (ZigbeeSource != null) result = result ^ ZigbeeSource.GetHashCode();
                return result;
            }
        }
    }

    /// <summary>
    /// A specific implementation of <see cref="AbstractDeviceMonitor"/> that adds the capability to wait for a particular acknowledge message
    /// after a command was sent, rather than leaving it up to the client.
    /// </summary>
    internal class DeviceMonitor : AbstractDeviceMonitor
    {
        public delegate bool AckMessageHandler(AcknowledgeMessage ackMessage);

        /// <summary>
        /// One handler per component name; not locked, so registration should finish before sends
        /// run concurrently.
        /// </summary>
        private readonly Dictionary<string, AckMessageHandler> ackHandlers;

        public DeviceMonitor(IActionRunner actionRunner)
            : base(actionRunner)
        {
            ackHandlers = new Dictionary<string, AckMessageHandler>();
        }

        /// <summary>
        /// Registers a component name with an <see cref="AckMessageHandler"/>.
        /// After <see cref="SendAndWaitForAck"/> is called, the <see cref="AckMessageHandler"/> is invoked whenever
        /// a new <see cref="AcknowledgeMessage"/> is received from a specific component until a match is found, indicating
        /// receipt of a specific command. This mechanism provides a way to only concern yourself with
        /// acknowledge messages that are expected as a result of a specific command being sent, rather than having to create and configure a custom
        /// parser to do this.
        /// </summary>
        /// <param name="component"></param>
        /// <param name="ackHandler"></param>
        public void RegisterAckHandler(string component, AckMessageHandler ackHandler)
        {
            if (!ackHandlers.ContainsKey(component))
            {
                // A second registration for the same component is silently ignored, so the first
                // handler stays.
                ackHandlers.Add(component, ackHandler);
            }
        }

        /// <summary>
        /// Send a command to a specific device and wait for an acknowledgement message.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool SendAndWaitForAck(Command command, int timeout)
        {
            // The prefix for the acknowledge message(s) that are expected after the command below has been issued.
            var ackPrefix = new Command(CommandOptions.Partial, command.Component, command.Function);
            // Recording starts before the send so an acknowledgement that comes back at once is
            // not lost.
            var history = CommandHistory.StartNew();

            Flex.Send(command, ListenPort);
            // Kept across passes so acknowledgements already examined are not offered to the
            // handler again.
            int subsetIndex = 0;
            Stopwatch deadline = Stopwatch.StartNew();
            while (deadline.ElapsedMilliseconds < timeout)
            {
                try
                {
                    // Each wait may use the full timeout again, so the total time can exceed
                    // timeout.
                    history.WaitForCommand(ackPrefix, timeout);
                }
                catch (TimeoutException)
                {
                    // If i got a timeout, and the handler timed out,
                    // then the command failed unless it was already handled.
                    history.StopRecording();
                    return true;
                }
                IList<CommandHistory.ReceivedCommand> subset = history.Subset(ackPrefix);
                // A handler returning false, or a parse that gives no AcknowledgeMessage, just
                // moves on to the next acknowledgement.
                for (; subsetIndex < subset.Count; subsetIndex++)
                {
                    var result = subset[subsetIndex];
                    // Look up the ack handler 
                    if (ackHandlers.ContainsKey(result.Command.Component))
                    {
                        var ackMessage = AcknowledgeMessage.Parse(result.TimeReceived.Value, result.Command) as AcknowledgeMessage;
                        if (ackMessage != null && ackHandlers[result.Command.Component](ackMessage))
                        {
                            // handshake was successful because he handler invoked true
                            history.StopRecording();
                            return false;
                        }
                    }
                }
            }
            
            history.StopRecording();
            // The deadline ran out with no handler accepting an acknowledgement.
            return true;
        }

        protected override void InstallHookThread(EventHandler<CommandEventArgs> commandHook)
        {
            // Called only after Start has set ListenPort.
            ListenPort.CommandReceived += commandHook;
        }

        protected override void UninstallHookThread(EventHandler<CommandEventArgs> commandHook)
        {
            ListenPort.CommandReceived -= commandHook;
        }
    }
}
