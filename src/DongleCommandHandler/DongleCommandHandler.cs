/*
 * Connects to a dongle over a serial port and forwards commands to a DeviceMonitor. Open sets up
 * Flex and connects, Close disconnects and tears Flex down, and SendRequest reconnects on demand
 * and drops the port after an I/O error. The handler counts as open while comPortString is set,
 * and DonglePort is non-null only while a port is connected. Disconnecting stops the monitor,
 * unblocks the serial stream's internal event loop by reflection, and then closes the stream and
 * the port.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Philips.FlexUnit;
using Philips.FlexUnit.Configuration;
using Philips.FlexUnit.Ports;
using ZigbeeIoLib.Actions;

namespace ZigbeeIoLib.DongleCommandHandler
{
	/// <summary>
	/// This class is used as an interface to the real dongle.
	/// </summary>
	sealed class DongleCommandHandler : IDongleCmdHandler
	{
		const string PortMultiOneDongle = "MultiOneDongle";
		const int Baudrate = 115200;

		static readonly TestConfiguration FlexConfig = new TestConfiguration
		{
			Loggers = LoggerTypes.Console,
			Timeout = 2000
		};

		readonly DeviceMonitor dongle;

		/// <summary>
		/// IsOpen tests only whether this is non-null; Open sets it, and a failed connect or Close
		/// clears it.
		/// </summary>
		string comPortString;

		SerialPort internalSerialPort;
		Stream internalSerialStream;

		/// <summary>
		/// Allows one retry per IOException in SendRequest. It is cleared while that retry runs and
		/// set again only by a send that returns normally.
		/// </summary>
		bool retrySendCommand = true;

		public DongleCommandHandler(IActionRunner actionRunner)
		{
			dongle = new DeviceMonitor(actionRunner);
		}

		public Port DonglePort { get; set; }

		public bool Open(string comPort)
		{
			if (IsOpen())
				return false;
			
			bool res = true;
			try
			{
				// If ConnectDongle throws, the inner catch clears the port name and tears Flex
				// down, and the rethrow reaches the outer catch so Open returns false.
				Flex.SetUp(FlexConfig, true);
				try
				{
					comPortString = comPort;
					ConnectDongle();
				}
				catch
				{
					comPortString = null;
					Flex.TearDown();
					throw;
				}
			}
			catch
			{
				res = false;
			}
			return res;
		}

		public bool Close()
		{
			if (!IsOpen())
				return false;

			bool res = true;
			try
			{
				try
				{
					// DonglePort is null here if SendRequest already dropped the port. Flex is
					// still torn down and the port name is still cleared even if disconnecting
					// throws.
					if (DonglePort != null)
						DisconnectDongle();
				}
				finally
				{
					Flex.TearDown();
				}
			}
			catch
			{
				res = false;
			}
			finally
			{
				comPortString = null;
			}
			return res;
		}

		public bool IsOpen()
		{
			return comPortString != null;
		}

		public void DoSubscribe(Command type, DeviceMessageCommandParser parser, DeviceMessageReceivedDelegate callback)
		{
			if (dongle == null) return;
			dongle.Register(type, parser);
			dongle.Subscribe(type, callback);
		}

		public void UnSubscribe(Command type, DeviceMessageReceivedDelegate callback)
		{
			if (dongle == null) return;
			dongle.Unsubscribe(type, callback);
		}

		public bool SendRequest(Command command, int timeout)
		{
			// True is returned on every failing path, and ZdpProxy treats a true result as an
			// immediate timeout.
			if (!IsOpen() ) return true;
			if (DonglePort == null)
			{
				try
				{
					ConnectDongle();
				}
				catch (IOException)
				{
					return true;
				}
			}

			if (DonglePort != null)
			{
				try
				{
					bool retval = dongle.SendAndWaitForAck(command, timeout);
					retrySendCommand = true;
					return retval;
				}
				catch (IOException)
				{
					// Trace: a first IOException disconnects, clears the flag and recurses, and
					// the recursion reconnects because DonglePort is now null. A second
					// IOException disconnects again and, with the flag false, returns true.
					DisconnectDongle();
					if (retrySendCommand)
					{
						retrySendCommand = false;
						return SendRequest(command, timeout);
					}
				}
			}
			return true;
		}

		public void RegisterAckHandler(string component, AckMessageHandler ackHandler)
		{
			if (dongle == null) return;
			dongle.RegisterAckHandler(component, ackHandler.Invoke);
		}

		static void SafeDisconnect(System.IO.Ports.SerialPort port, Stream internalSerialStream)
		{
			// Finalizers are suppressed and the event loop is unblocked before the stream closes.
			// Each Close has its own try, so a failure in one does not skip the other.
			System.GC.SuppressFinalize(port);
			System.GC.SuppressFinalize(internalSerialStream);

			// unblock EventLoopTask
			ShutdownEventLoopHandler(internalSerialStream);
			try
			{
				internalSerialStream.Close();
			}
			catch (Exception){}
			try 
			{ 
				port.Close(); 
			} 
			catch (Exception){}
		}

		// This and related changes to ZigBeeIo lib are to avoid the socket hang when uninstalling the
		// application. The SerialStream has EventLoopTask which makes UpdateSerialMsg asynchronous.
		// UpdateSerialMsg keeps waiting indefinetly when the application is uninstalled causing even too busy.
		// There is no function provided by the SerialPort to shutdown the EventLoopTask. Using reflection
		// the fields in the SerialStream are accessed and by using SetEvents function makes the EventLoopTask
		// to run from it's inifite loop.
		static void ShutdownEventLoopHandler(Stream internalSerialStream)
		{
			try
			{
				FieldInfo eventRunnerField = internalSerialStream.GetType().GetField(
					"eventRunner", BindingFlags.NonPublic | BindingFlags.Instance);

				if (eventRunnerField != null)
				{
					object eventRunnerObject = eventRunnerField.GetValue(internalSerialStream);
					Type tEventRunner = eventRunnerObject.GetType();
					FieldInfo endEventLoopFieldInfo = tEventRunner.GetField("endEventLoop",
						BindingFlags.NonPublic | BindingFlags.Instance);
					FieldInfo eventLoopEndedSignalField = tEventRunner.GetField("eventLoopEndedSignal",
						BindingFlags.NonPublic | BindingFlags.Instance);
					FieldInfo waitCommEventWaitHandleSignalField = tEventRunner.GetField("waitCommEventWaitHandle",
						BindingFlags.NonPublic | BindingFlags.Instance);
					
					if (endEventLoopFieldInfo != null && eventLoopEndedSignalField != null && waitCommEventWaitHandleSignalField != null)
					{
						WaitHandle eventLoopEndedSignal = (WaitHandle) eventLoopEndedSignalField.GetValue(eventRunnerObject);
						ManualResetEvent waitCommEventWaitHandleSignal =
							(ManualResetEvent) waitCommEventWaitHandleSignalField.GetValue(eventRunnerObject);
						// Rechecks every 2000 ms, signalling the wait handle again each time,
						// until the loop reports that it has ended. Reflection or cast failures
						// are swallowed.
						endEventLoopFieldInfo.SetValue(eventRunnerObject, true);
						do
						{
							waitCommEventWaitHandleSignal.Set();
						} while (!(eventLoopEndedSignal.WaitOne(2000)));
					}
				}
			}
			catch (Exception)
			{
			}
		}

		void ConnectDongle()
		{
			SerialPortFixer.Execute(comPortString);

			internalSerialPort = new SerialPort(PortMultiOneDongle, comPortString, Baudrate);
			internalSerialPort.Open();

			// Kept so SafeDisconnect can unblock this stream's event loop before closing it.
			internalSerialStream = internalSerialPort.RealSerialPort.BaseStream;
			
			DonglePort = internalSerialPort;
			Flex.AddPort(DonglePort);
			dongle.Start(DonglePort);
		}

		void DisconnectDongle()
		{
			// The monitor stops before its port is removed and closed, and nulling DonglePort
			// makes the next SendRequest reconnect.
			dongle.Stop();
			Flex.RemovePort(DonglePort);
			SafeDisconnect(internalSerialPort.RealSerialPort, internalSerialStream);
			internalSerialStream = null;
			internalSerialPort = null;
			DonglePort = null;
		}
	}
}
