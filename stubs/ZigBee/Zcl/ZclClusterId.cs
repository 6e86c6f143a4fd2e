// Part of the stand-in for the ZigBee library: the cluster ids the library uses.

namespace ZigBee.Zcl
{
    /// <summary>
    /// ZCL cluster ids: the standard ones, plus manufacturer-specific ones (0x1122, 0xFCxx).
    /// </summary>
    public enum ZclClusterId : ushort
    {
        /// <summary>
        /// Basic (standard).
        /// </summary>
        Basic = 0x0000,

        /// <summary>
        /// Identify (standard).
        /// </summary>
        Identify = 0x0003,

        /// <summary>
        /// Groups (standard).
        /// </summary>
        Groups = 0x0004,

        /// <summary>
        /// Commissioning (standard).
        /// </summary>
        Commissioning = 0x0015,

        /// <summary>
        /// Data transfer tunnel (manufacturer-specific).
        /// </summary>
        DataTransfer = 0x1122,

        /// <summary>
        /// Wake-up (manufacturer-specific).
        /// </summary>
        WakeUp = 0xFC00,

        /// <summary>
        /// Control area information (manufacturer-specific).
        /// </summary>
        ControlAreaInformation = 0xFC01,

        /// <summary>
        /// Area assignment (manufacturer-specific).
        /// </summary>
        AreaAssignment = 0xFC02,

        /// <summary>
        /// Monitor configuration (manufacturer-specific).
        /// </summary>
        MonitorConfiguration = 0xFC03
    }
}
