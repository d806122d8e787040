/*
 * Wraps the Windows Runtime advertisement watcher to keep a lock-guarded dictionary of discovered
 * low-energy devices keyed by device id, and adds pairing, service and characteristic lookup and
 * command writing on top of it. Each received advertisement first prunes entries older than
 * HeartbeatTimeout seconds. It then resolves the address into a DnaBluetoothLEDevice, stores it
 * only while the watcher is started, and raises the discovered, renamed and new events. Pairing
 * and service lookup stop the watcher first. A characteristic obtained from
 * GetCharacteristicsFromDevice can be written with SendCommandToChar, and its notifications reach
 * CharValueChanged subscribers once AddValueChangedHandler has attached it.
 */
#region Using Directives

using TelmeNo.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

using ElteVio.Localization;

#endregion

namespace TelmeNo.Services
{
  /// <summary>
  ///  BlueTooth Watcher for searching and talking to bluetooth devices
  /// </summary>
  public sealed class DnaBluetoothLEAdvertisementWatcher
  {
    #region Atrribute

    /// <summary>
    ///  Holds discovered devices
    /// </summary>
    readonly Dictionary<String, DnaBluetoothLEDevice> mDiscoveredDevices;

    /// <summary>
    ///  Child bluetooth LE Watcher
    /// </summary>
    readonly BluetoothLEAdvertisementWatcher mWatcher;

    /// <summary>
    ///  Threadlock object for this
    /// </summary>
    readonly Object mThreadLock;

    #endregion

    #region Constructor

    /// <summary>
    ///  Creates the watcher and joins its received and stopped handlers
    /// </summary>
    public DnaBluetoothLEAdvertisementWatcher() {
      mDiscoveredDevices = new Dictionary<String, DnaBluetoothLEDevice>();
      mThreadLock = new Object();
      mWatcher = new BluetoothLEAdvertisementWatcher {
        ScanningMode = BluetoothLEScanningMode.Active
      };
      mWatcher.Received += WatcherAdvertisementReceivedAsync;
      mWatcher.Stopped += WatcherStopped;
    } // DnaBluetoothLEAdvertisementWatcher()

    #endregion

    #region Watcher Management

    /// <summary>
    ///  Gets if this is currently listening
    /// </summary>
    public Boolean Listening {

      // Derived from the underlying watcher's status rather than a stored flag, so it also turns
      // false after PairToDeviceAsync or GetServicesFromDevice stop mWatcher directly without
      // going through StopListening.
      get { return (mWatcher.Status == BluetoothLEAdvertisementWatcherStatus.Started); }

    } // Listening

    /// <summary>
    ///  Gets all currently discovered devices
    /// </summary>
    public IReadOnlyCollection<DnaBluetoothLEDevice> DiscoveredDevices {

      get {

        // Pruning runs first, so stale devices are removed and their DeviceTimeout raised before
        // the snapshot is taken.
        this.CleanupTimeouts();

        lock (mThreadLock) {
          // ToList copies the values while the lock is held, so the returned read-only list is a
          // snapshot that later additions or removals by the advertisement handler do not change.
          return (mDiscoveredDevices.Values.ToList().AsReadOnly());
        } // lock (mThreadLock)

      }

    } // DiscoveredDevices

    /// <summary>
    ///  Gets and sets the HeartbeatTimeout
    /// </summary>
    public Int32 HeartbeatTimeout { get; set; }

    #endregion

    #region Watcher Events Management

    /// <summary>
    ///  Signal if the watcher stopped listening
    /// </summary>
    public event Action StoppedListening;

    /// <summary>
    ///  Signal if the watcher started listening
    /// </summary>
    public event Action StartedListening;

    /// <summary>
    ///  Event fired when device discovered
    /// </summary>
    public event Action<DnaBluetoothLEDevice> DeviceDiscovered;

    /// <summary>
    ///  Event fired when new device discovered
    /// </summary>
    public event Action<DnaBluetoothLEDevice> NewDeviceDiscovered;

    /// <summary>
    ///  Event fired when device changed its name
    /// </summary>
    public event Action<DnaBluetoothLEDevice> DeviceNameChanged;

    /// <summary>
    ///  Event fired when the device timed out (lost signal)
    /// </summary>
    public event Action<DnaBluetoothLEDevice> DeviceTimeout;

    /// <summary>
    ///  Event fired when a new message is sent
    /// </summary>
    public event Action<GattCharacteristic, GattValueChangedEventArgs> CharValueChanged;

    #endregion

		#region Handles & Sync Methods

    /// <summary>
    ///  Called when bluetoothdevice found
    /// </summary>
    private async void WatcherAdvertisementReceivedAsync(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args) {
      // Cleanup First
      CleanupTimeouts();

      // Allocate new device
      var device = await this.GetBluetoothLEDeviceAsync(args.BluetoothAddress, args.Timestamp, args.RawSignalStrengthInDBm);

      // Validate the device object
      if (device == null) {
        // An address that cannot be resolved into a device is ignored: nothing is stored and no
        // event fires.
        return;
      } // if (device == null)

			// The flags are computed under the lock but the events are raised after it is
			// released, so their handlers run without holding mThreadLock.
			var isNewDevice = false;
      String prevName = null;
      var isDeviceNameChanged = false;

      lock (mThreadLock) {

        isNewDevice = !mDiscoveredDevices.ContainsKey(device.DeviceId);

        if (!isNewDevice) {
          prevName = mDiscoveredDevices[device.DeviceId].Name;
        } // if(isNewDevice)

        // A rename counts only for an already known device whose new advertisement carries a
        // non-empty name that differs from the stored one. For example, stored "A" and new "B"
        // gives true, but new "" gives false, so a nameless advertisement is never reported as a
        // rename.
        isDeviceNameChanged = !isNewDevice && !String.IsNullOrEmpty(device.Name) && prevName != device.Name;

        // No more time to live
        if (!Listening) {
          // If the device lookup finished after the watcher stopped, the advertisement is dropped
          // here. This keeps the dictionary that StopListening cleared from being refilled, and no
          // events fire.
          return;
        } // if (!Listening)

        // The indexer both adds and replaces, so a repeat advertisement refreshes the stored entry
        // and its broadcast time, which keeps the device clear of CleanupTimeouts.
        mDiscoveredDevices[device.DeviceId] = device;

      } // lock (mThreadLock)

      // New device discovered
      DeviceDiscovered?.Invoke(device);

      // Device name changed
      if (isDeviceNameChanged) {
        DeviceNameChanged?.Invoke(device);
      } // if (isDeviceNameChanged)

      // DeviceDiscovered fires for every stored advertisement, then the rename event, then the new
      // event. A device is never both new and renamed, because the rename test requires a known
      // device.
      if (isNewDevice) {
        NewDeviceDiscovered?.Invoke(device);
      } // if (isNewDevice)
    } // WatcherAdvertisementReceivedAsync(..)

    /// <summary>
    ///  Creates a new DnaBluetoothLEDevice instance.
    /// </summary>
    private async Task<DnaBluetoothLEDevice> GetBluetoothLEDeviceAsync(UInt64 address, DateTimeOffset broadcastTime, short rssi) {
      // Try to create the device by its address; it and its services are released on return
      using var sensor = await BluetoothLEDevice.FromBluetoothAddressAsync(address);

      // Validate it
      if (sensor == null) {
        // A null return makes the advertisement handler skip this advertisement entirely.
        return (null);
      } // if (sensor == null)

      // Get all services from the device
      var services = await sensor.GetGattServicesAsync();

      // Check if the status is ok
      if (services.Status == GattCommunicationStatus.Success) {

        // Save all services
        foreach (var service in services.Services) {

          service.Dispose();
        } // foreach( [services)

      } // if (services.Status == GattCommunicationStatus.Success)

      // Save device id
      var serviceDeviceId = sensor.DeviceId;

      // Create new device struct
      return new DnaBluetoothLEDevice(sensor.BluetoothAddress, sensor.Name, rssi, broadcastTime, sensor.ConnectionStatus == BluetoothConnectionStatus.Connected, sensor.DeviceInformation.Pairing.CanPair, sensor.DeviceInformation.Pairing.IsPaired, serviceDeviceId);
    } // GetBluetoothLEDeviceAsync(..)

    /// <summary>
    ///  Cancels all discovered devices which still doesnt send a signal
    /// </summary>
    private void CleanupTimeouts() {
      lock (mThreadLock) {

        // The threshold is now minus HeartbeatTimeout seconds. With a timeout of 10, a device last
        // heard 15 s ago is removed and one heard 5 s ago stays; with 0, every device heard before
        // now is removed.
        var currentThreshold = DateTime.UtcNow - TimeSpan.FromSeconds(HeartbeatTimeout);

        // Remove all devices which exceeded the time to live
        mDiscoveredDevices
          .Where((f) => (f.Value.BroadcastTime < currentThreshold))
          .ToList()
          .ForEach(device => {
            // ToList above materialises the matches first, so removing entries inside ForEach does
            // not modify the dictionary while it is being enumerated.
            mDiscoveredDevices.Remove(device.Key);
            // Unlike the advertisement handler's events, DeviceTimeout is raised while mThreadLock
            // is held, so its handlers run inside the lock.
            DeviceTimeout?.Invoke(device.Value);
          }); // foreach(devices)

      } // lock (mThreadLock)
    } // CleanupTimeouts()

    #endregion

    #region Public Methods

    /// <summary>
    ///  Starts the watcher (started event is invoked afterwards)
    /// </summary>
    public void StartListening() {
      lock (mThreadLock) {
        // The check and the start happen under the same lock, so two concurrent calls cannot both
        // start the watcher.
        if (Listening) {
          return;
        } // if (Listening)

        mWatcher.Start();
      } // lock (mThreadLock) {

      // Raised outside the lock, and only when this call actually started the watcher; an already
      // running watcher returns before reaching it.
      StartedListening.Invoke();
    } // StartListening()

    /// <summary>
    ///  Stops the watcher (stopped event is invoked afterwards)
    /// </summary>
    public void StopListening() {
      lock (mThreadLock) {
        if (!Listening) {
          return;
        } // if (!Listening)

        mWatcher.Stop();

        // Clearing drops every device without raising DeviceTimeout. StopListening raises no event
        // itself; StoppedListening is raised only by WatcherStopped.
        mDiscoveredDevices.Clear();
      } // lock (mThreadLock) {
    } // StopListening()

    /// <summary>
    ///  Trys to pair the current device
    /// </summary>
    public async Task<MessageModel> PairToDeviceAsync(String deviceId) {
      // Stop the scanner
      mWatcher.Stop();

      // Try to create the device by its address
      var device = await BluetoothLEDevice.FromIdAsync(deviceId);

      // Validate it
      if (device == null) {
        // The watcher stays stopped on every return path of this method. Nothing here restarts it
        // or clears the discovered devices.
        return (new MessageModel(false, AppResource.DeviceNotFoundMessage));
      } // if (device == null)

      // Validate that the device isnt already paired
      if (device.DeviceInformation.Pairing.IsPaired && device.ConnectionStatus == BluetoothConnectionStatus.Connected) {
        // A paired and connected device is reported as already paired without attempting to pair.
        return (new MessageModel(false, AppResource.DeviceAlreadyPairedMessage));
      } // if (device.DeviceInformation.Pairing.IsPaired)

      // Validate that the device isnt already paired but disconnected
      if (device.DeviceInformation.Pairing.IsPaired && device.ConnectionStatus == BluetoothConnectionStatus.Disconnected) {
        // Unpair it
        await device.DeviceInformation.Pairing.UnpairAsync();
      } // if (device.DeviceInformation.Pairing.IsPaired)

      // Allocate the pairing Status
      var pairingStatus = await device.DeviceInformation.Pairing.PairAsync();

      // Return result
      if (pairingStatus.Status == DevicePairingResultStatus.Paired) {
        // On success the device name is formatted into the localized message. Any status other
        // than Paired ends at the generic error below.
        return (new MessageModel(true, String.Format(AppResource.PairedMessage, device.Name)));
      } // if (pairingStatus.Status == DevicePairingResultStatus.Paired)

      return (new MessageModel(false, AppResource.PairingErrorMessage));
    } // PairToDeviceAsync(..)

    /// <summary>
    ///  Gets a device by its id
    /// </summary>
    public async Task<DnaBluetoothLEDevice> GetDeviceById(String deviceId) {
      // Try to create the device by its address; it is released on return
      using var device = await BluetoothLEDevice.FromIdAsync(deviceId);

      // With no advertisement behind it, the result below gets signal strength 0 and
      // DateTimeOffset.MinValue, and it is not added to the discovered devices.
      if (device == null) {
        return (null);
      } // if (device == null)

      // Save device id
      var serviceDeviceId = device.DeviceId;

      // Create new device struct
      return new DnaBluetoothLEDevice(device.BluetoothAddress, device.Name, 0, DateTimeOffset.MinValue, device.ConnectionStatus == BluetoothConnectionStatus.Connected, device.DeviceInformation.Pairing.CanPair, device.DeviceInformation.Pairing.IsPaired, serviceDeviceId);
    } // GetDeviceById(..)

    /// <summary>
    ///  Trys to get the services
    /// </summary>
    public async Task<GattDeviceService> GetServicesFromDevice(String deviceId, Guid serviceId) {
      // Stop the scanner
      mWatcher?.Stop();

      // Try to create the device by its address
      var device = await BluetoothLEDevice.FromIdAsync(deviceId);

      if (device == null) {
        return (null);
      } // if (device == null)

      // Services are queried only for paired devices, so an unpaired device yields null just like
      // a missing one. Uncached makes the query read from the device rather than the system cache.
      if (device.DeviceInformation.Pairing.IsPaired) {
        // Get all services from the device
        var services = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);

        // Check if the status is ok
        if (services.Status == GattCommunicationStatus.Success) {

          // Save all services
          foreach (var service in services.Services) {

            // Check id
            if (service.Uuid == serviceId) {
              // The first service whose Uuid matches is returned. A failed query and a query with
              // no match both fall through to null.
              return (service);
            } // if (service.Uuid == serviceId)

          } // foreach( [services)

        } // if (services.Status == GattCommunicationStatus.Success)
      } // if (device.DeviceInformation.Pairing.IsPaired)

      return (null);
    } // GetServicesFromDevice(.)

    /// <summary>
    ///  Trys to get the services
    /// </summary>
    public async Task<GattCharacteristic> GetCharacteristicsFromDevice(String deviceId, Guid serviceId, Guid characteristicsId) {
      // Search services
      var service = await GetServicesFromDevice(deviceId, serviceId);

      // Try to get characterisitic on selected Device
      try {
        // A null service here covers an unknown device, an unpaired one or a missing service, and
        // all of them end at the final null.
        if (service != null) {
          // Check accesspermission
          var accessStatus = await service?.RequestAccessAsync();

          // Any access status other than Allowed returns null without querying characteristics.
          if (accessStatus == DeviceAccessStatus.Allowed) {
            // Retrieve all characteristics
            var result = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask();

            // If characeristics search was successfully
            if (result.Status == GattCommunicationStatus.Success) {

              // Browse all characteristics
              foreach (var charac in result.Characteristics) {

                // Check if this characteristics is the selected one
                if (charac.Uuid == characteristicsId) {

                  // Save characteristics
                  return charac;
                } // if (charac.Uuid == SelectedBluetoothCharacteristics)

              } // foreach (var charac in result.Characteristics)
            } // if (result.Status == GattCommunicationStatus.Success)
          } // if (accessStatus == DeviceAccessStatus.Allowed)
        } // if (service != null)
      } catch (Exception) {
        // Exceptions from the access request or the characteristic query become null, so callers
        // see a failure the same way as an absent characteristic.
        return (null);
      } // try

      return (null);
    } // GetCharacteristicsFromDevice(..)

    /// <summary>
    ///  Sends data to the characteristic device
    /// </summary>
    public async Task<MessageModel> SendCommandToChar(GattCharacteristic chara, String command) {
      // Convert chara
      var buffer = CryptographicBuffer.ConvertStringToBinary(command, BinaryStringEncoding.Utf8);

      // Write data
      var ok = await WriteBufferToSelectedCharacteristicAsync(chara, buffer);

      // Check result
      if (ok) {
        // The command is sent as its UTF-8 bytes with nothing appended; for example, "ON" becomes
        // the two bytes 0x4F 0x4E. Both results carry empty text, so callers get only the success
        // flag.
        return (new MessageModel(true, ""));
      } // if (ok)

      return (new MessageModel(false, ""));
    } // SendCommandToChar(..)

    /// <summary>
    ///  Writes buffer values to selected characteristic
    /// </summary>
    private async Task<Boolean> WriteBufferToSelectedCharacteristicAsync(GattCharacteristic chara, IBuffer buffer) {
      // The write is checked through its GATT status. A non-success status and a thrown exception
      // both give false.
      try {
        // BT_Code: Writes the value from the buffer to the characteristic.
        var result = await chara.WriteValueWithResultAsync(buffer);

        // Check result
        if (result.Status == GattCommunicationStatus.Success) {
          return (true);
        } // if (result.Status == GattCommunicationStatus.Success)

        return (false);
      } catch (Exception) {
        return (false);
      } // try
    } // WriteBufferToSelectedCharacteristicAsync(..)

    /// <summary>
    ///  Adds an event handler if a value is changed (msg)
    /// </summary>
    public void AddValueChangedHandler(GattCharacteristic chara) {
      // This uses the same handler as RemoveValueChangedHandler, so one removal undoes one
      // addition. Adding twice makes each notification raise CharValueChanged twice.
      chara.ValueChanged += Characteristic_ValueChanged;
    } // AddValueChangedHandler(..)

    /// <summary>
    ///  Removes the event handler if a value is changed (msg)
    /// </summary>
    public void RemoveValueChangedHandler(GattCharacteristic chara) {
      chara.ValueChanged -= Characteristic_ValueChanged;
    } // RemoveValueChangedHandler(..)

    /// <summary>
    ///  Event handler when a characterisitc value has been changed
    /// </summary>
    private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args) {
      // Signal value changed
      CharValueChanged.Invoke(sender, args);
    } // Characteristic_ValueChanged(..)

    #endregion

    /// <summary>
    ///  Triggers Stopped event
    /// </summary>
    private void WatcherStopped(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementWatcherStoppedEventArgs e) {
      // StoppedListening is raised only from this handler, and it forwards no details of the stop.
      StoppedListening?.Invoke();
    } // WatcherStopped(..)
  } // DnaBluetoothLEAdvertisementWatcher
} // TelmeNo.Services
