/*
 * Fixed English texts for adapter state, device detail labels, a pairing error and two button
 * captions, held as shared static fields.
 */
namespace TelmeNo.StaticData
{
    public static class StaticStrings
    {
        /// <summary>
        /// These are plain static fields, not const, so any code can change a text at run time.
        /// </summary>
        public static string BLEAdapterIsNotEnable = "BLE adapter is not enable";
        public static string BLEAdapterIsEnable = "BLE adapter is enable";
        public static string DeviceName = "Device name";
        public static string PowerLevel = "Power level";
        public static string Services = "Services";
        public static string CompanyName = "Company name";
        public static string InstanceName = "Instance name";
        public static string ErrorWhilePairing = "Error while pairing";
        /// <summary>
        /// Scan and Stop are two captions for a button that starts and stops a scan.
        /// </summary>
        public static string BtnNameScan = "Scan";
        public static string BtnNameScanStop = "Stop";
    }
}
