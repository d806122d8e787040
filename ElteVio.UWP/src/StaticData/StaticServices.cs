/*
 * The BLE identifiers and protocol strings that the frames use, pointing at the device constants
 * of the shared library. A saved structure file ends like the device's GETMEM*LIST answer, and a
 * log file answer ends like every other command.
 */
using ElteVio.Constants;

namespace ElteVio.UWP.StaticData
{
    public static class StaticServices
    {
        public static System.Guid SppService => DeviceConstants.SppService;
        public static System.Guid SppCharacteristic => DeviceConstants.SppCharacteristic;
        public static string END_OF_LINE => DeviceConstants.Commands.END_OF_LINE;
        public static string END_OF_COMMAND => DeviceConstants.Commands.END_OF_COMMAND;
        public static string END_OF_GETMEMLIST_COMMAND => DeviceConstants.Commands.END_OF_COMMAND;
        public static string END_OF_GETLOGFILE_COMMAND => DeviceConstants.Commands.END_OF_COMMAND;
        /// <summary>The log file request without a path and line end: callers append both.</summary>
        public static string GetLogFile => DeviceConstants.Commands.GetLogFile(string.Empty).Replace(END_OF_LINE, string.Empty);
    }
}
