/*
 * Gives the range of firmware versions the library accepts: a fixed minimum, and a maximum taken
 * from this assembly's own version.
 */
using System.Reflection;

namespace ZigbeeIoLib
{
    internal class SupportedFirmwareVersion
    {
        /// <summary>
        /// minimal supported version of firmware
        /// </summary>                
        private const string SUPPORTED_FIRMWARE_VERSION_RANGE_BEGIN = "4.1.3";
        
        public static System.Version SupportedFirmwareVersionRangeBegin
        {
            get { return new System.Version(SUPPORTED_FIRMWARE_VERSION_RANGE_BEGIN); }
        }


        /// <summary>
        /// maximal supported version of firmware
        /// </summary>
        public static System.Version SupportedFirmareVersionRangeEnd
        {
            get
            {
                System.Version ver = Assembly.GetExecutingAssembly().GetName().Version;
                return new System.Version(ver.Major, ver.Minor, ver.Build);
            }
        }    
    }
}
