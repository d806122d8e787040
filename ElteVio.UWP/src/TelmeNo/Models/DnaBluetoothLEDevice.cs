/*
 * A Bluetooth LE device found by the advertisement watcher, as last seen.
 */
using System;

namespace TelmeNo.Models
{
    public sealed class DnaBluetoothLEDevice
    {
        public DnaBluetoothLEDevice(ulong address, string name, short rssi, DateTimeOffset broadcastTime,
            bool connected, bool canPair, bool paired, string deviceId)
        {
            Address = address;
            Name = name;
            SignalStrengthInDB = rssi;
            BroadcastTime = broadcastTime;
            Connected = connected;
            CanPair = canPair;
            Paired = paired;
            DeviceId = deviceId;
        }

        public ulong Address { get; }
        public string Name { get; }
        public short SignalStrengthInDB { get; }
        public DateTimeOffset BroadcastTime { get; }
        public bool Connected { get; }
        public bool CanPair { get; }
        public bool Paired { get; }
        public string DeviceId { get; }

        /// <summary>Shown by the device list of the pairing frame.</summary>
        public override string ToString() => string.IsNullOrEmpty(Name) ? DeviceId : Name;
    }
}
