/*
 * Holds the GUIDs used to find the device's BLE service and characteristics, and the text protocol
 * sent over them. The nested Commands class builds each request line ending in END_OF_LINE and
 * holds the marker strings that identify parts of a response. The two create commands choose their
 * format by comparing the device's firmware version with NewestVersionOfFirmware.
 */
using System;
namespace ElteVio.Constants
{
    /// <summary>
    /// Device constants
    /// </summary>
    public static class DeviceConstants
    {
        /// <value> Service ID of SPP device </value>
        public static Guid SppService = new Guid("ba2cc24b-9ba4-4316-a285-6687ffc3b6ae");
        /// <value>Characteristic ID of SPP device </value>
        public static Guid SppCharacteristic = new Guid("6b33011c-383f-4070-9e33-4fcecdbe2dbe");
        /// <value>Service Device Information ID of device </value>
        public static Guid DeviceInformationService = new Guid("0000180a-0000-1000-8000-00805f9b34fb");
        /// <value>Serial number ID of device </value>
        public static Guid SerialnNumberDeviceInformationCharacteristic = new Guid("00002a25-0000-1000-8000-00805f9b34fb");
        /// <value> Firmware ID of device </value>
        public static Guid FirmwareDeviceInformationCharacteristic = new Guid("00002a26-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Threshold for the length-suffixed create commands: a device at 3.5 or above, such as
        /// 3.5.1, gets the suffix, while 3.4 does not.
        /// </summary>
        public static Version NewestVersionOfFirmware = new Version("3.5");
        public static string CSVFormatIndicator = "File, ";
        public static string DefaultFilePath = "defaultPATH";
        public static string LogTableHeader = "Log,";



        /// <summary>
        /// Each builder appends END_OF_LINE, and the path commands put '/' before the path, so a
        /// path of 'A/B' is sent as '/A/B'.
        /// </summary>
        public static class Commands
        {
            /// <value> Command for getting all files in flash </value>
            public static string GetMemList
            {
                // Getters build a fresh string on each read, so they use END_OF_LINE as it is at
                // call time.
                get { return "GETMEM*LIST" + END_OF_LINE; }
            }
            /// <value> Command for make folder at path</value>
            public static string MakeMemDir(string path, Version version)
            {
                // A null version compares lower than any version, so it also gets the older form
                // without a length.
                if (!(version >= NewestVersionOfFirmware))
                    return "MAKEMEM*DIR*/" + path + END_OF_LINE;
                else
                    return $"MAKEMEM*DIR*/{path}*{path.Length + "MAKEMEM*DIR*/".Length + 3}{END_OF_LINE}";
            }
            /// <value> Command for make file at path </value>
            public static string MakeMemFile(string path, Version version)
            {
                if (!(version >= NewestVersionOfFirmware))
                    return "MAKEMEM*FILE*/" + path + END_OF_LINE;
                else
                    return $"MAKEMEM*FILE*/{path}*{path.Length + "MAKEMEM*FILE*/".Length + 3}{END_OF_LINE}";
            }
            /// <value> Command for removing folder at path </value>
            public static string RemoveMemDir(string path)
            {
                // The remove, get and log-file commands carry no version-dependent length suffix.
                return "REMOVEMEM*DIR*/" + path + END_OF_LINE;
            }
            /// <value> Command for removing file at path </value>
            public static string RemoveMemFile(string path)
            {
                return "REMOVEMEM*FILE*/" + path + END_OF_LINE;
            }
            /// <value> Command for getting file at path </value>
            public static string GetMemFile(string path)
            {
                return "GETMEM*FILE*/" + path + END_OF_LINE;
            }
            /// <value> Command for getting all file data at once </value>
            public static string GetMemAll
            {
                get { return "GETMEM*ALL*" + END_OF_LINE; }
            }
            /// <value> Command for getting measure log file at path </value>
            public static string GetLogFile(string path)
            {
                return "GETLOG*FILE*/" + path + END_OF_LINE;
            }
            /// <value> Command for getting measure log list </value>
            public static string GetLogList
            {
                get { return "GETLOG*LIST" + END_OF_LINE; }
            }
            /// <value> Command for getting all measure log files at once </value>
            public static string GetLogAll
            {
                get { return "GETLOG*ALL" + END_OF_LINE; }
            }
            /// <value> Command for formatting flash </value>
            public static string Format
            {
                get { return "FORMAT" + END_OF_LINE; }
            }
            /// <value> Special endind of line used in every command readed from device </value>
            public static string END_OF_LINE = "\r\n";
            /// <value> Special endind of command readed from device </value>
            public static string END_OF_COMMAND = "--End-- \r\n";
            /// <value> Special success result used in incoming command </value>
            public static string ResultSuccess = "OK";
            /// <value> Special file content indicator used in incoming command </value>
            public static string FileIsEmpty = "File is empty";
            /// <value> Special ending of commands in command sequence </value>
            public static string GetSequenceResponseCommandEnding = "--Finished--";
            /// <value> Special start of measured data </value>
            public static string LoggingDataBeginString = $" -- Logging data --{END_OF_LINE}";
            /// <summary>
            /// These initializers read END_OF_LINE, which works because static initializers run in
            /// textual order and END_OF_LINE is declared above them. If they were moved above it,
            /// they would concatenate null and lose the CRLF.
            /// </summary>
            public static string LoggingDataBeginStringAlt = $" - Logging data -{END_OF_LINE}";
        }
    }
}
