/*
 * A characteristic whose value updates can be turned on and off and handed to handlers.
 */
using System;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace ElteVio.Characterstics.Abstractions
{
    public interface INotifiable
    {
        Task StartListening(IDevice device);
        Task StopListening(IDevice device);
        Task SubscribeAsync(IDevice device, EventHandler<CharacteristicUpdatedEventArgs> valueUpdateHandler);
        Task UnsubscribeAsync(IDevice device, EventHandler<CharacteristicUpdatedEventArgs> valueUpdateHandler);
    }
}
