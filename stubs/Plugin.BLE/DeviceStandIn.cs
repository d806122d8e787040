/*
 * Stand-in for a BLE device (none is attached here): one service holding one characteristic that
 * records the bytes written to it, counts update starts and stops, and raises ValueUpdated when the
 * device "sends" a value.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.StandIn
{
    public sealed class DeviceStandIn : IDevice, IService
    {
        readonly Guid serviceId;
        readonly Guid characteristicId;

        public DeviceStandIn(Guid serviceId, Guid characteristicId, CharacteristicPropertyType properties)
        {
            this.serviceId = serviceId;
            this.characteristicId = characteristicId;
            Characteristic = new CharacteristicStandIn(properties);
        }

        public CharacteristicStandIn Characteristic { get; }

        public Task<IService> GetServiceAsync(Guid id) => Task.FromResult<IService>(id == serviceId ? this : null);

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id) =>
            Task.FromResult<ICharacteristic>(id == characteristicId ? Characteristic : null);
    }

    public sealed class CharacteristicStandIn : ICharacteristic
    {
        public CharacteristicStandIn(CharacteristicPropertyType properties)
        {
            Properties = properties;
        }

        public CharacteristicPropertyType Properties { get; }
        public bool CanWrite => (Properties & (CharacteristicPropertyType.Write | CharacteristicPropertyType.WriteWithoutResponse)) != 0;
        public byte[] Value { get; private set; }
        public List<byte[]> Written { get; } = new List<byte[]>();
        public bool Updating { get; private set; }
        public int StartCount { get; private set; }
        public int StopCount { get; private set; }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Task<bool> WriteAsync(byte[] data)
        {
            Written.Add(data);
            return Task.FromResult(true);
        }

        public Task StartUpdatesAsync()
        {
            StartCount++;
            Updating = true;
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync()
        {
            StopCount++;
            Updating = false;
            return Task.CompletedTask;
        }

        /// <summary>The device sends a value: it is stored and handed to the ValueUpdated handlers.</summary>
        public void Send(byte[] value)
        {
            Value = value;
            ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
        }
    }
}
