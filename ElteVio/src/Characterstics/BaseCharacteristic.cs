/*
 * Looks up a device's BLE service by ServiceId, then its characteristic by CharacteristicId, and
 * caches each in Service and Characteristic so later calls skip lookups already done.
 */
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Threading.Tasks;

namespace ElteVio.Characterstics
{
    /// <summary>
    /// Base class for device characerstic
    /// </summary>
    public abstract partial class BaseCharacteristic
    {
        /// <summary>
        /// These are static on the abstract base, so all subclasses share one ServiceId and one
        /// CharacteristicId.
        /// </summary>
        public static Guid ServiceId { get; protected set; }
        public static Guid CharacteristicId { get; protected set; }
        protected IService Service { get; set; }
        protected ICharacteristic Characteristic { get; set; }

        /// <summary>
        /// Base class for define device characerstic
        /// </summary>
        /// <param name="device">Selected device</param>
        protected async Task DefineCharacterstic(IDevice device)
        {
            // A lookup that throws passes its exception on to the caller; a device that lacks the
            // service or characteristic leaves Service or Characteristic null.
            try
            {
                if (device != null)
                {
                    if (Service == null)
                        Service = await device.GetServiceAsync(ServiceId);
                    if (Service != null)
                        if (Characteristic == null)
                            Characteristic = await Service.GetCharacteristicAsync(CharacteristicId);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
