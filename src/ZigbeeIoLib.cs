/*
 * Static entry point of the library. The static constructor installs a resolver that loads
 * dependent assemblies embedded as resources. It then wires one action runner, command handler,
 * connection controller and operation controller, and creates each interface object, whose
 * connection handlers go into a shared listener list. Initialize opens the port, checks the dongle
 * version by handshake and only then tells every listener the connection is open. Close waits on
 * the operation controller, closes the port and tells listeners it is closed. UpdateDongle runs an
 * embedded boot tool as a child process and turns its output and exit into progress and result
 * events through shared static state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

using ZigbeeIoLib.Actions;
using ZigbeeIoLib.Building;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.Discover;
using ZigbeeIoLib.DeviceProperties;
using ZigbeeIoLib.DongleCommandHandler;
using ZigbeeIoLib.DeviceInfo;
using ZigbeeIoLib.Grouping;
using ZigbeeIoLib.MemoryBank;
using ZigbeeIoLib.Operations;
using ZigbeeIoLib.Proxies;

using OperationFactory = ZigbeeIoLib.Operations.OperationFactory;

namespace ZigbeeIoLib
{
    /// <summary>
    /// Base for result-carrying event arguments. The public field and the Errorcode property read
    /// and write the same value, and ToString gives text such as "Errorcode: ERR_OK".
    /// </summary>
    public class ResultEventArgs : EventArgs
    {
        public Error error;

        public ResultEventArgs(Error error)
        {
            this.error = error;
        }

        public Error Errorcode { get { return error; } set { error = value; } }

        public override string ToString() { return string.Format("Errorcode: {0}", Errorcode); }
    }

    public static class ZigbeeIoLib
    {
        private const string SerialBootConsoleExe = "SerialBootConsole.exe";
        /// <summary>
        /// This is the third quoted argument to the update tool, and the trailing carriage return
        /// is part of the string.
        /// </summary>
        private const string DongleResetCommand = "[Upload,Reset,REQ,1]\r";
        /// <summary>
        /// This is the wait for each handshake attempt. With MaxHandshakeRetries at 5, a dongle
        /// that never answers makes Initialize take about 2.5 seconds before it fails.
        /// </summary>
        private const int HandshakeTimeout = 500; //< in ms
        private const int MaxHandshakeRetries = 5;

        private static readonly Building.Building BuildingInterfaceObject;
        private static readonly Discover.Discover DiscoverInterfaceObject;
        private static readonly Grouping.Grouping GroupingInterfaceObject;
        private static readonly DeviceProperties.DeviceProperties DevicePropertiesInterfaceObject;
        private static readonly DeviceInfo.DeviceInfo DeviceInfoInterfaceObject;
        private static readonly ZigbeeMemoryBank MemoryBankObject;
        /// <summary>
        /// Only the static constructor fills this list. Initialize and Close walk it in insertion
        /// order.
        /// </summary>
        private static readonly List<EventHandler<ConnectionEventArgs>> connectionListeners = new List<EventHandler<ConnectionEventArgs>>();
        private static readonly DongleCommandHandler.DongleCommandHandler DongleCommandHandler;
        private static readonly NetworkOperationController NetworkOperationController;

        /// <summary>
        /// UpdateDongle sets this to 0xFF before each run, so the first reported value, for example
        /// 0, differs and is raised. Later repeats of the current value are dropped.
        /// </summary>
        private static byte currentUpdateProgress;
        /// <summary>
        /// Non-null while an update tool is running. UpdateDongle returns ERR_BUSY in that state,
        /// and the exit handler clears it.
        /// </summary>
        private static Process updateDongleProcess;
        /// <summary>
        /// Only 0 counts as success when the tool exits. It is reset to 0xFF before each run, so a
        /// run that never prints a transfer-done line fails.
        /// </summary>
        private static byte updateResultStatus;
        /// <summary>
        /// Set by a successful handshake and cleared by Close. CheckFirmwareUpdateRequired returns
        /// false while this is null.
        /// </summary>
        private static Version dongleVersionFromHandshake;

        public static event EventHandler<ProgressEventArgs> UpdateDongleProgress;

        public static event EventHandler<ResultEventArgs> DongleUpdated;

        /// <summary>
        /// Gets the Zigbee memory bank interface.
        /// <see cref="IZigbeeMemoryBank"/>
        /// </summary>
        /// <returns></returns>
        public static IZigbeeMemoryBank GetMemoryBankInterface()
        {
            return MemoryBankObject;
        }

        /// <summary>
        /// Gets the ZigBee building interface.
        /// <see cref="IBuilding"/>
        /// </summary>
        /// <returns></returns>
        public static IBuilding GetBuildingInterface()
        {
            return BuildingInterfaceObject;
        }

        /// <summary>
        /// Gets the ZigBee grouping interface.
        /// <see cref="IGrouping"/>
        /// </summary>
        /// <returns></returns>
        public static IGrouping GetGroupingInterface()
        {
            return GroupingInterfaceObject;
        }

        /// <summary>
        /// Gets the ZigBee discover interface.
        /// <see cref="IDiscover"/>
        /// </summary>
        /// <returns></returns>
        public static IDiscover GetDiscoverInterface()
        {
            return DiscoverInterfaceObject;
        }

        /// <summary>
        /// Gets the ZigBee device properties interface.
        /// <see cref="IDeviceProperties"/>
        /// </summary>
        /// <returns></returns>
        public static IDeviceProperties GetDevicePropertiesInterface()
        {
            return DevicePropertiesInterfaceObject;
        }

        /// <summary>
        /// Gets the ZigBee device info interface.
        /// <see cref="IDeviceInfo"/>
        /// </summary>
        /// <returns></returns>
        public static IDeviceInfo GetDeviceInfoInterface()
        {
            return DeviceInfoInterfaceObject;
        }

        /// <summary>
        /// Runs once before the class is first used, so every Get...Interface method and Initialize
        /// see fully built, shared objects.
        /// </summary>
        static ZigbeeIoLib()
        {
            //Insert this handler for embedded dependent .dll assemblies and allow the framework to run using the .exe
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler((sender, args) =>
                {
                    // For a request named "Lib, Version=..." the simple name "Lib" becomes the
                    // resource name "<this assembly's name>.Lib.dll".
                    string filename = new AssemblyName(args.Name).Name;
                    string assemblyResName = Assembly.GetExecutingAssembly().GetName().Name + "." + filename + ".dll";
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(assemblyResName))
                    {
                        if (stream != null)
                        {
                            var assemblyRawBytes = new byte[stream.Length];

                            stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);

                            return Assembly.Load(assemblyRawBytes);
                        }
                        // Returning null lets the runtime go on with its normal load failure when
                        // no embedded copy exists.
                        return null;
                    }
                });
            var actionRunner = new ActionRunner();

            // The same action runner is shared by the command handler, the dongle proxies and the
            // operation factory.
            DongleCommandHandler = new DongleCommandHandler.DongleCommandHandler(actionRunner);
            var connectionController = new ConnectionController.ConnectionController(new global::ZigbeeIoLib.Proxies.DongleInterfaceFactory(actionRunner),
                DongleCommandHandler);

            //First FlexUnit listener is ConnectionController that sets up the ZigBee network
            connectionListeners.Add(connectionController.HandleConnectionEvent);

            // All interface objects use this one controller, so their operations are what Close
            // waits on.
            NetworkOperationController = new NetworkOperationController(new OperationFactory(actionRunner, connectionController));

            /*IBuilding*/
            BuildingInterfaceObject = new Building.Building(NetworkOperationController);
            connectionListeners.Add(BuildingInterfaceObject.HandleConnectionEvent);
            /*IDiscover*/
            DiscoverInterfaceObject = new Discover.Discover(NetworkOperationController);
            connectionListeners.Add(DiscoverInterfaceObject.HandleConnectionEvent);
            /*IGrouping*/
            GroupingInterfaceObject = new Grouping.Grouping(NetworkOperationController);
            connectionListeners.Add(GroupingInterfaceObject.HandleConnectionEvent);
            /*IDeviceProperties*/
            DevicePropertiesInterfaceObject = new DeviceProperties.DeviceProperties(NetworkOperationController);
            connectionListeners.Add(DevicePropertiesInterfaceObject.HandleConnectionEvent);
            /*IDeviceInfo*/
            DeviceInfoInterfaceObject = new DeviceInfo.DeviceInfo(NetworkOperationController);
            connectionListeners.Add(DeviceInfoInterfaceObject.HandleConnectionEvent);
            /*IZigbeeMemoryBank*/
            MemoryBankObject = new ZigbeeMemoryBank(NetworkOperationController);
            connectionListeners.Add(MemoryBankObject.HandleConnectionEvent);
        }

        /// <summary>
        /// Initialize the dongle.
        /// </summary>
        /// <param name="comPort"></param>
        /// <returns></returns>
        public static bool Initialize(string comPort)
        {
            // The steps run in order: open the port, then handshake, then notify. A failed
            // handshake closes the port again, so no listener ever receives Opened for it.
            if (!DongleCommandHandler.Open(comPort))
            {
                return false;
            }

            if (!PerformHandshake())
            {
                DongleCommandHandler.Close();
                return false;
            }

            // Each listener receives a new Opened argument with a null sender. An exception from
            // one listener stops the loop and leaves Initialize without returning true.
            foreach (EventHandler<DongleCommandHandler.ConnectionEventArgs> notifier in connectionListeners)
            {
                notifier(null, new DongleCommandHandler.ConnectionEventArgs(global::ZigbeeIoLib.DongleCommandHandler.ConnectionEventType.Opened));
            }

            return true;
        }

        /// <summary>
        /// Closes the serial port.
        /// </summary>
        /// <returns></returns>
        public static bool Close()
        {
            // The version is cleared first, so firmware checks answer false once closing has
            // begun. Waiting on the operation controller comes before the port is closed.
            dongleVersionFromHandshake = null;
            NetworkOperationController.WaitForOperationsEmpty();

            // If the port does not close, listeners are not told and false is returned.
            if (!DongleCommandHandler.Close())
            {
                return false;
            }

            foreach (EventHandler<DongleCommandHandler.ConnectionEventArgs> notifier in connectionListeners)
            {
                notifier(null, new DongleCommandHandler.ConnectionEventArgs(global::ZigbeeIoLib.DongleCommandHandler.ConnectionEventType.Closed));
            }

            return true;
        }

        /// <summary>
        /// Update the dongle with the filename on comPort
        /// </summary>
        /// <param name="filename">Filename of binary file with firmware for the dongle</param>
        /// <param name="comPort">Com port</param>
        /// <returns>Error codes</returns>
        public static Error UpdateDongle(string filename, string comPort)
        {
            // The update tool needs the serial port, so an update is refused while this library
            // has the port open or another update process exists.
            if (updateDongleProcess != null || DongleCommandHandler.IsOpen())
            {
                return Error.ERR_BUSY;
            }

            // Filename and port are wrapped in double quotes on the tool's command line. A value
            // that contains a quote is therefore rejected rather than allowed to split the
            // arguments.
            if ((filename != null && filename.IndexOf('"') >= 0) || (comPort != null && comPort.IndexOf('"') >= 0))
            {
                return Error.ERR_FAILED;
            }

            try
            {
                // The embedded tool is written under a fixed name in the temp folder, replacing
                // any earlier copy. The exit handler deletes it.
                string tempFilename = Path.GetTempPath() + SerialBootConsoleExe;
                string assemblyResName = Assembly.GetExecutingAssembly().GetName().Name + "." + SerialBootConsoleExe;

                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(assemblyResName))
                {
                    if (stream == null)
                    {
                        updateDongleProcess = null;
                        return Error.ERR_FAILED;
                    }

                    var assemblyRawBytes = new byte[stream.Length];

                    stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                    File.WriteAllBytes(tempFilename, assemblyRawBytes);
                }
                // Both markers are reset before the tool starts, so output from this run alone
                // decides progress and result.
                currentUpdateProgress = 0xFF;
                updateResultStatus = 0xFF;

                // For example, comPort "COM12" becomes the device path \\.\COM12.
                string comPath = @"\\.\" + comPort;

                // Output is redirected so UpdateOutputHandler can read each line, and the tool
                // runs without a window.
                var startInfo = new ProcessStartInfo
                {
                    FileName = tempFilename,
                    Arguments = string.Format("\"{0}\" \"{1}\" \"{2}\"", filename, comPath, DongleResetCommand),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };

                updateDongleProcess = new Process { StartInfo = startInfo };
                updateDongleProcess.OutputDataReceived += UpdateOutputHandler;
                // Exited is raised only when this is true. Without it, DongleUpdated would never
                // fire.
                updateDongleProcess.EnableRaisingEvents = true;
                updateDongleProcess.Exited += UpdateDongleProcessExited;
                updateDongleProcess.Start();
                // Output is read asynchronously from here on, with each line going to
                // UpdateOutputHandler.
                updateDongleProcess.BeginOutputReadLine();
            }
            catch (Exception)
            {
                // Any failure to extract or start the tool leaves no process recorded, so a later
                // UpdateDongle is not refused as busy.
                updateDongleProcess = null;
                return Error.ERR_FAILED;
            }
            // ERR_OK here only means the tool started. The outcome arrives later through
            // DongleUpdated.
            return Error.ERR_OK;
        }

        internal static bool CheckFirmwareUpdateRequired()
        {
            if (dongleVersionFromHandshake == null)
            {
                return false;
            }
            var versionOnly = new Version(dongleVersionFromHandshake.Major, dongleVersionFromHandshake.Minor, dongleVersionFromHandshake.Build);

            return versionOnly.CompareTo(SupportedFirmwareVersion.SupportedFirmwareVersionRangeBegin) < 0 ||
                   versionOnly.CompareTo(SupportedFirmwareVersion.SupportedFirmareVersionRangeEnd) > 0;
        }

        /// <summary>
        /// Runs when the tool exits. It closes and deletes the tool, clears the busy marker and
        /// then reports the status taken from the tool's output.
        /// </summary>
        private static void UpdateDongleProcessExited(object sender, EventArgs e)
        {
            if (updateDongleProcess != null)
            {
                try
                {
                    // Exited can come before the last output lines are handled; this waits for them.
                    updateDongleProcess.WaitForExit();
                    updateDongleProcess.Close();
                    try
                    {
                        File.Delete(updateDongleProcess.StartInfo.FileName);
                    }
                    catch (Exception)
                    {
                        // A tool file that cannot be removed now does not change the update's
                        // result, which is still reported below.
                    }
                }
                catch (Exception exception)
                {
                    throw new Exception("Error while trying to close dongle update process.", exception);
                }

                updateDongleProcess = null;
            }
            // For example, a final line of "SB_XferDone 0" gives ERR_OK. "SB_XferDone 3", an
            // unparsable status or no such line at all gives ERR_FAILED.
            Error result = updateResultStatus == 0 ? Error.ERR_OK : Error.ERR_FAILED;

            OnDongleUpdated(new ResultEventArgs(result));
        }

        private static void UpdateOutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (string.IsNullOrEmpty(outLine.Data))
            {
                return;
            }
            // Lines are split on single spaces, so "SB_ReportProgress 42" gives the tokens
            // "SB_ReportProgress" and "42".
            string[] tokens = outLine.Data.Split(' ');

            if (tokens[0].Equals("SB_ReportProgress", StringComparison.Ordinal))
            {
                byte progress;

                // A missing value, a value outside 0 to 255, or a repeat of the last value is
                // ignored, so subscribers see each change of progress once.
                if (tokens.Length > 1 && byte.TryParse(tokens[1], out progress) && progress != currentUpdateProgress)
                {
                    OnUpdateDongleProgress(new ProgressEventArgs(progress));
                    currentUpdateProgress = progress;
                }
            }
            else if (tokens[0].Equals("SB_XferDone", StringComparison.Ordinal) && tokens.Length > 1)
            {
                // A status that does not parse counts as failure.
                if (!byte.TryParse(tokens[1], out updateResultStatus))
                {
                    updateResultStatus = 0xFF;
                }
            }
        }

        private static void OnUpdateDongleProgress(ProgressEventArgs args)
        {
            // Handlers receive a null sender because the class is static.
            if (UpdateDongleProgress != null)
            {
                UpdateDongleProgress(null, args);
            }
        }

        private static void OnDongleUpdated(ResultEventArgs args)
        {
            if (DongleUpdated != null)
            {
                DongleUpdated(null, args);
            }
        }

        /// <summary>
        /// Each attempt starts a version request and waits up to HandshakeTimeout for the reply. A
        /// timeout or a non-OK result moves on to the next attempt. A version string that
        /// System.Version cannot parse ends the handshake at once with false.
        /// </summary>
        private static bool PerformHandshake()
        {
            if (!DongleCommandHandler.IsOpen())
            {
                return false;
            }

            // The event resets itself after a successful wait, so each attempt waits for a new Set
            // from the callback.
            var sync = new AutoResetEvent(false);
            StringEventArgs stringEventArgs = null;
            for (int i = 0; i < MaxHandshakeRetries; i++)
            {
                NetworkOperationController.StartGetVersionNumberOperation((s, a) =>
                    {
                        stringEventArgs = a;
                        sync.Set();
                    });

                if (!sync.WaitOne(HandshakeTimeout) || stringEventArgs == null || stringEventArgs.Errorcode != Error.ERR_OK)
                {
                    continue;
                }

                try
                {
                    dongleVersionFromHandshake = new Version(stringEventArgs.str);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            // Reached when every attempt timed out or reported an error.
            return false;
        }
    }
}
