// Part of the stand-in for the ZigBee library: the Restart Device command of the Commissioning cluster.

namespace ZigBee.Zcl.CommissioningCluster
{
    /// <summary>
    /// Restart Device (Commissioning 0x00, client to server). Payload: options byte (startup
    /// mode in bits 0-2, immediate in bit 3), delay, jitter.
    /// </summary>
    public class RestartDevice : ZclCommand
    {
        private const byte RestartDeviceCommandId = 0x00;

        /// <summary>
        /// Which parameter set the device restarts with.
        /// </summary>
        public enum StartupModeOption
        {
            /// <summary>
            /// Restart with the current parameters.
            /// </summary>
            RestartUsingCurrentParameterSet = 0
        }

        /// <summary>
        /// When the device restarts.
        /// </summary>
        public enum ImmediateOption
        {
            /// <summary>
            /// Restart as soon as the delay has passed.
            /// </summary>
            DeviceMustRestartImmediatelyAfterDelay = 1
        }

        /// <summary>
        /// Asks the device to restart after a delay (seconds) plus a random jitter.
        /// </summary>
        public RestartDevice(byte sequenceNumber, StartupModeOption startupMode, ImmediateOption immediate,
            byte delay, byte jitter)
            : base(ZclClusterId.Commissioning, RestartDeviceCommandId, ZclFrameType.ClusterSpecific,
                ZclDirection.ClientToServer, ZclDisableDefaultResponse.Never, sequenceNumber)
        {
            StartupMode = startupMode;
            Immediate = immediate;
            Delay = delay;
            Jitter = jitter;
        }

        private RestartDevice()
            : this(0, StartupModeOption.RestartUsingCurrentParameterSet, ImmediateOption.DeviceMustRestartImmediatelyAfterDelay, 0, 0)
        {
        }

        /// <summary>
        /// The startup mode.
        /// </summary>
        public StartupModeOption StartupMode { get; private set; }

        /// <summary>
        /// The immediate option.
        /// </summary>
        public ImmediateOption Immediate { get; private set; }

        /// <summary>
        /// The delay in seconds.
        /// </summary>
        public byte Delay { get; private set; }

        /// <summary>
        /// The maximum random jitter.
        /// </summary>
        public byte Jitter { get; private set; }

        /// <summary>
        /// Writes options, delay and jitter.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            writer.WriteByte((byte)(((int)StartupMode & 0x07) | (((int)Immediate & 0x01) << 3)));
            writer.WriteByte(Delay);
            writer.WriteByte(Jitter);
        }

        /// <summary>
        /// Reads options, delay and jitter.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            byte options = reader.ReadByte();
            StartupMode = (StartupModeOption)(options & 0x07);
            Immediate = (ImmediateOption)((options >> 3) & 0x01);
            Delay = reader.ReadByte();
            Jitter = reader.ReadByte();
            return true;
        }
    }
}
