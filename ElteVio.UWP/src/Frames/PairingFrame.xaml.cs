/*
 * A page that scans for Bluetooth LE advertisements and splits discovered devices into named and
 * unnamed lists. It pairs with a device in one of two ways: automatically, for a named device that
 * reports itself as already paired, or through the pair button for the device selected in the
 * list. After a successful pairing it reads the serial number and the firmware version from device
 * information characteristics and stores them on the root page. Watcher events are marshalled onto
 * the Dispatcher before they touch controls or lists. The scan button's label serves as the record
 * of whether scanning is running.
 */
using TelmeNo.Models;
using TelmeNo.Services;
using ElteVio.Constants;
using ElteVio.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace ElteVio.UWP.Frames
{
    public sealed partial class PairingFrame : Page
    {
        //UI
        MainPage rootPage = MainPage.Current;

        //Core
        ObservableCollection<DnaBluetoothLEDevice> KnownDevices = new ObservableCollection<DnaBluetoothLEDevice>();
        /// <summary>
        /// Devices reported with an empty name go here, keyed only by their address. The duplicate
        /// check in FindBluetoothLEDeviceDisplay searches KnownDevices, not this list.
        /// </summary>
        List<DnaBluetoothLEDevice> UnknownDevices = new List<DnaBluetoothLEDevice>();
        DnaBluetoothLEAdvertisementWatcher BleWatcher { get; set; }


        /// <summary>
        /// All watcher handlers are attached here, before any StartListening call, so no event is
        /// missed. The initial scan label also sets the start state that BtnScanDevices_Click
        /// reads.
        /// </summary>
        public PairingFrame()
        {
            InitializeComponent();
            BleWatcher = new DnaBluetoothLEAdvertisementWatcher();
            BleWatcher.StartedListening += () => { Watcher_Started(); };
            BleWatcher.StoppedListening += () => { Watcher_Stopped(); };
            // The handler awaits the dispatcher work, so the whole pairing sequence for an
            // auto-paired device runs inside this event callback.
            BleWatcher.NewDeviceDiscovered += async (device) => { await NewDevice_DiscoveredAsync(device); };
            BleWatcher.DeviceNameChanged += (device) => { DeviceName_Changed(device); };
            BleWatcher.DeviceTimeout += (device) => { Device_Timeout(device); };

            BtnPair.Content = AppResource.Button_Pair;
            BtnScanDevices.Content = AppResource.Button_StartScaning;
        }

        #region Button events
        private void BtnScanDevices_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            // The label text stands in for the scanning state: the start text means the watcher is
            // idle. This only stays correct because Watcher_Started and Watcher_Stopped rewrite
            // the label on each transition.
            if(BtnScanDevices.Content.ToString() == AppResource.Button_StartScaning)
            {
                BleWatcher.StartListening();
            }
            else
            {
                BleWatcher.StopListening();
            }
        }

        private async void Watcher_Started()
        {
            // Dispatcher.RunAsync makes sure the label and loader image are changed on the UI
            // thread, whatever thread raised the watcher event.
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                BtnScanDevices.Content = AppResource.Button_StopScaning;
                ImgScanDevicesLoader.Visibility = Windows.UI.Xaml.Visibility.Visible;
            });
        }

        private async void Watcher_Stopped()
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                BtnScanDevices.Content = AppResource.Button_StartScaning;
                ImgScanDevicesLoader.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            });
        }

        private async Task NewDevice_DiscoveredAsync(DnaBluetoothLEDevice device)
        {
            // Running on the dispatcher keeps the known-device lookup, the list changes and the
            // notifications on the UI thread.
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                //Check if is a known device.
                if (FindBluetoothLEDeviceDisplay(device.DeviceId) == null)
                {
                    //Track device with device name.
                    if (device.Name != string.Empty)
                    {
                        //Track device with Device name.
                        if (device.Paired == true)
                        {
                            // This lambda runs as async void on the dispatcher, so a failure is caught here.
                            try
                            {
                                // An already-paired named device is connected without the user
                                // pressing pair. It then goes through the same steps as
                                // BtnPair_Click: pair, read the serial number and firmware, then
                                // update the root page.
                                rootPage.NotifyUser(string.Format(AppResource.DevicePairedButNotConnectedMessage, device.Name), NotifyType.StatusMessage);
                                var connectionResult = await BleWatcher.PairToDeviceAsync(device.DeviceId);
                                if (connectionResult.IsSuccessful == true)
                                {
                                    //Set Selected device to root page
                                    rootPage.SelectedBleDeviceId = device.DeviceId;
                                    rootPage.SelectedBleDeviceName = device.Name;

                                    //Get Serial Number.
                                    var serialNumber = await GetSerialNumber(device);

                                    //Get Firmware version.
                                    Version firmwareVersion = await GetFirmwareVersion(device);

                                    //Move to next screen
                                    rootPage.SerialNumber = serialNumber;
                                    // firmwareVersion is null when the characteristic is missing,
                                    // the read fails or the text won't parse. In that case the ??
                                    // operator passes an empty string to ChangePairedDeviceName.
                                    rootPage.FirmwareVersion = firmwareVersion;
                                    rootPage.ChangePairedDeviceName(device.Name, serialNumber, firmwareVersion?.ToString() ?? string.Empty);
                                    rootPage.NotifyUser(string.Format(AppResource.PairedMessage, device.Name), NotifyType.SuccessMessage);
                                }
                            }
                            catch (Exception)
                            {
                                // This catches an exception from the pairing call, from either
                                // characteristic read, or from the root page updates. The device
                                // is still added to KnownDevices below, so it won't be handled
                                // again when it is next reported.
                                rootPage.NotifyUser(string.Format(AppResource.PairingErrorMessage, device.Name), NotifyType.ErrorMessage);
                            }
                        }

                        // The add happens only after the pairing attempt has finished, so a named
                        // device is recorded as known whether or not pairing succeeded.
                        lock (this)
                        {
                            KnownDevices.Add(device);
                        }
                    }
                    else
                    {
                        // Unnamed devices are announced but never paired automatically.
                        rootPage.NotifyUser(AppResource.UnknownDeviceFoundMessage, NotifyType.StatusMessage);

                        //Track device with mac address.
                        lock (this)
                        {
                                UnknownDevices.Add(device);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Linear search by DeviceId that returns the first match, or null when the id isn't
        /// listed. For example, with ids A and B known, a lookup of C walks both entries and
        /// returns null.
        /// </summary>
        private DnaBluetoothLEDevice FindBluetoothLEDeviceDisplay(string id)
        {
            foreach (DnaBluetoothLEDevice bleDeviceDisplay in KnownDevices)
            {
                if (bleDeviceDisplay.DeviceId == id)
                {
                    return bleDeviceDisplay;
                }
            }
            return null;
        }

        private void DeviceName_Changed(DnaBluetoothLEDevice device)
        {

        }
        private void Device_Timeout(DnaBluetoothLEDevice device)
        {

        }

        /// <summary>
        /// The pair button is enabled only while an item is selected. BtnPair_Click depends on
        /// this, because it casts SelectedItem and reads its DeviceId without a null check.
        /// </summary>
        private void LbScannedDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LbScannedDevices.SelectedItem != null)
            {
                BtnPair.IsEnabled = true;
            }
            else
            {
                BtnPair.IsEnabled = false;
            }
        }

        private async void BtnPair_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            // Scanning is stopped before pairing starts, so no new discoveries are processed while
            // this device is paired.
            BleWatcher.StopListening();
            DnaBluetoothLEDevice bluetoothLEDeviceModel = (DnaBluetoothLEDevice)LbScannedDevices.SelectedItem;
            // The MessageModel carries both the outcome and the text shown to the user, for
            // success and failure alike.
            MessageModel result = await BleWatcher.PairToDeviceAsync(bluetoothLEDeviceModel.DeviceId);
            if (result.IsSuccessful == true)
            {
                //Set Selected device to root page
                rootPage.SelectedBleDeviceId = bluetoothLEDeviceModel.DeviceId;
                rootPage.SelectedBleDeviceName = bluetoothLEDeviceModel.Name;

                //Get Serial Number.
                var serialNumber = await GetSerialNumber(bluetoothLEDeviceModel);

                //Get Firmware version.
                Version firmwareVersion = await GetFirmwareVersion(bluetoothLEDeviceModel);

                //Move to next screen
                rootPage.SerialNumber = serialNumber;
                rootPage.FirmwareVersion = firmwareVersion;
                rootPage.ChangePairedDeviceName(bluetoothLEDeviceModel.Name, serialNumber, firmwareVersion?.ToString() ?? string.Empty);
                // Unlike the automatic path, the success text here comes from the pairing result
                // rather than from AppResource.PairedMessage.
                rootPage.NotifyUser(result.MessageValue, NotifyType.SuccessMessage);
            }
            else
            {
                rootPage.NotifyUser(result.MessageValue, NotifyType.ErrorMessage);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Show Loader on UI
        /// </summary>
        private void ShowLoader()
        {
            BgLoader.Visibility = Windows.UI.Xaml.Visibility.Visible;
        }
        /// <summary>
        /// Close Loader on UI
        /// </summary>
        private void CloseLoader()
        {
            BgLoader.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
        }
        /// <summary>
        /// Get Serial Number to connected Device
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private async Task<string> GetSerialNumber(DnaBluetoothLEDevice device)
        {
            // Returns an empty string rather than null when the characteristic can't be found or
            // the read fails. Callers therefore always get a string to store and display.
            var serialNumberCharacteristics = await BleWatcher.GetCharacteristicsFromDevice(device.DeviceId, DeviceConstants.DeviceInformationService, DeviceConstants.SerialnNumberDeviceInformationCharacteristic);
            if (serialNumberCharacteristics == null)
                return string.Empty;
            var serialNumberresult = await serialNumberCharacteristics.ReadValueAsync();
            if (serialNumberresult.Status != GattCommunicationStatus.Success)
                return string.Empty;
            
            using (DataReader reader = DataReader.FromBuffer(serialNumberresult.Value))
            {
                // The buffer is sized to the whole characteristic value, so every byte is decoded.
                // A trailing zero byte, if present, stays in the string.
                byte[] input = new byte[serialNumberresult.Value.Length];
                reader.ReadBytes(input);
                return Encoding.UTF8.GetString(input);
            }
        }
        /// <summary>
        /// Get Firmware Number from Connected Device
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private async Task<Version> GetFirmwareVersion(DnaBluetoothLEDevice device)
        {
            var firmwareVersionCharacteristics = await BleWatcher.GetCharacteristicsFromDevice(device.DeviceId, DeviceConstants.DeviceInformationService, DeviceConstants.FirmwareDeviceInformationCharacteristic);
            if (firmwareVersionCharacteristics == null)
                return null;
            var firmwareVersionCharacteristicsResult = await firmwareVersionCharacteristics.ReadValueAsync();
            if (firmwareVersionCharacteristicsResult.Status != GattCommunicationStatus.Success)
                return null;
            
            using (DataReader reader = DataReader.FromBuffer(firmwareVersionCharacteristicsResult.Value))
            {
                byte[] input = new byte[firmwareVersionCharacteristicsResult.Value.Length];
                reader.ReadBytes(input);
                string inputString = Encoding.UTF8.GetString(input);

                try
                {
                    // Every "VER" substring is removed and the rest is parsed. For example,
                    // "VER1.2.3" becomes "1.2.3", which gives Version 1.2.3. A lone "1" has no
                    // minor part, so Version throws and the method returns null, as it does for
                    // any other text that won't parse.
                    return new Version(inputString.Replace("VER", string.Empty));
                }
                catch (Exception)
                {

                    return null;
                }
            }
        }
        #endregion
    }
}
