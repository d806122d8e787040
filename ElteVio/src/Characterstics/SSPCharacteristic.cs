/*
 * Ties the shared notification behavior to the serial port service and characteristic identifiers,
 * and adds writing raw bytes to the device.
 */
using System;
using System.Threading.Tasks;
using ElteVio.Characterstics.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

namespace ElteVio.Characterstics
{
    public sealed class SSPCharacteristic : BaseNotifiableCharacteristic, INotifiable, IWritable
    {
        /// <summary>
        /// Runs once, before this class is first used, and sets the service and characteristic
        /// identifiers from the device constants.
        /// </summary>
        static SSPCharacteristic()
        {
            ServiceId = Constants.DeviceConstants.SppService;
            CharacteristicId = Constants.DeviceConstants.SppCharacteristic;
        }

        /// <summary>
        /// Writes data to the device asynchronous.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public async Task WriteASync(IDevice device, byte[] data)
        {
            await DefineCharacterstic(device);

            // Data is written only when the device has the characteristic and it reports it can be
            // written; otherwise it is dropped and the task still completes normally.
            if (Characteristic != null && Characteristic.CanWrite)
            {
                await Characteristic.WriteAsync(data);
            }
        }
    }
}
