/*
 * Turns value updates from a Bluetooth LE characteristic on and off and attaches or detaches
 * handlers for its ValueUpdated event. Each public method first awaits DefineCharacterstic for the
 * given device and reads Characteristic only after that. A static listening flag and a static
 * handler list are shared by every instance and every subclass, so their state carries over
 * between calls and objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using ElteVio.Characterstics.Abstractions;

namespace ElteVio.Characterstics
{
    public abstract class BaseNotifiableCharacteristic : BaseCharacteristic, INotifiable
    {

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="BaseNotifiableCharacteristic"/> is listening.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is listening; otherwise, <c>false</c>.
        /// </value>
        private static bool IsListening { get; set; } = false;

        /// <summary>
        /// Gets the subscribed event handlers.
        /// </summary>
        /// <value>
        /// The subscribed event handlers.
        /// </value>
        public static IList<Delegate> SubscribedEventhandlers { get; } = new List<Delegate>();

        /// <summary>
        /// Starts the listening.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns></returns>
        public async Task StartListening(IDevice device)
        {
            // Characteristic is read only after this call completes.
            await DefineCharacterstic(device);

            // The static flag means a second call while updates are running skips
            // StartUpdatesAsync, even when that call comes through a different instance.
            if (Characteristic != null
                && (Characteristic.Properties & (Plugin.BLE.Abstractions.CharacteristicPropertyType.Indicate
                | Plugin.BLE.Abstractions.CharacteristicPropertyType.Notify)) != 0
                && !IsListening)
            {
                await Characteristic.StartUpdatesAsync();
                // The flag is set only after StartUpdatesAsync completes, so if that call throws
                // the flag stays false and a later call tries again.
                IsListening = true;
            }


        }

        /// <summary>
        /// Stops the listening.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns></returns>
        public async Task StopListening(IDevice device)
        {
            await DefineCharacterstic(device);

            // Mirrors StartListening: it stops only when the shared flag says updates were
            // started, so stopping twice issues one StopUpdatesAsync.
            if (Characteristic != null
                && (Characteristic.Properties & (Plugin.BLE.Abstractions.CharacteristicPropertyType.Indicate
                | Plugin.BLE.Abstractions.CharacteristicPropertyType.Notify)) != 0
                && IsListening)
            {
                await Characteristic.StopUpdatesAsync();
                IsListening = false;
            }
        }

        /// <summary>
        /// Subscribe asynchronous.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="valueUpdateHandler">The value update handler.</param>
        /// <returns></returns>
        public async Task SubscribeAsync(IDevice device, EventHandler<CharacteristicUpdatedEventArgs> valueUpdateHandler)
        {
            // Any exception, including one from DefineCharacterstic, is passed on to the caller, so
            // a task that completes without fault means the handler is attached, or there is no
            // characteristic to attach it to.
            try
            {
                await DefineCharacterstic(device);

                // Delegate equality compares target and method, so the same method on the same
                // object passed twice is attached only once.
                if (Characteristic != null
                    && !SubscribedEventhandlers.Any(e => e.Equals(valueUpdateHandler)))
                {
                    // The list and the event are updated together so that UnsubscribeAsync can
                    // later find and detach this handler.
                    SubscribedEventhandlers.Add(valueUpdateHandler);
                    Characteristic.ValueUpdated += valueUpdateHandler;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Unsubscribe asynchronous.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="valueUpdateHandler">The value update handler.</param>
        /// <returns></returns>
        public async Task UnsubscribeAsync(IDevice device, EventHandler<CharacteristicUpdatedEventArgs> valueUpdateHandler)
        {
            try
            {
                await DefineCharacterstic(device);

                // A handler that is not in the list is ignored, so unsubscribing twice, or
                // unsubscribing one that was never added, does nothing.
                if (Characteristic != null
                    && SubscribedEventhandlers.Any(e => e.Equals(valueUpdateHandler)))
                {
                    SubscribedEventhandlers.Remove(valueUpdateHandler);
                    Characteristic.ValueUpdated -= valueUpdateHandler;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
