/*
 * Stand-in for the Plugin.BLE package, which is not served here: only the types and members that
 * ElteVio calls.
 */
using System;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions
{
    /// <summary>
    /// Plugin.BLE defines further flags above Indicate, such as AuthenticatedSignedWrites and
    /// ExtendedProperties; this stub stops at Indicate.
    /// </summary>
    [Flags]
    public enum CharacteristicPropertyType
    {
        Broadcast = 1,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IDevice
    {
        Task<IService> GetServiceAsync(Guid id);
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        CharacteristicPropertyType Properties { get; }
        bool CanWrite { get; }
        Task<bool> WriteAsync(byte[] data);
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(Contracts.ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public Contracts.ICharacteristic Characteristic { get; }
    }
}
