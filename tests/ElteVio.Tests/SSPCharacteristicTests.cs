/*
 * Drives SSPCharacteristic against DeviceStandIn, which answers only to the service and
 * characteristic ids it was given and counts writes, update starts and stops. The tests show the
 * rules callers rely on: repeated start, stop and subscribe calls act once, and writes go only to
 * a writable characteristic. A device without the service is left alone, and a failed service
 * lookup reaches the caller. BaseNotifiableCharacteristic keeps its subscribed handlers in a
 * static collection, so these tests run in their own serial collection.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using ElteVio.Characterstics;
using ElteVio.Constants;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.StandIn;
using Xunit;

namespace ElteVio.Tests
{
    [Collection("BLE")]
    public class SSPCharacteristicTests
    {
        /// <summary>
        /// The properties of a characteristic that both sends and receives.
        /// </summary>
        const CharacteristicPropertyType Serial = CharacteristicPropertyType.Notify
            | CharacteristicPropertyType.Indicate | CharacteristicPropertyType.Write;

        [Fact]
        public async Task X5_ListenSubscribeWriteAndStop()
        {
            var device = new DeviceStandIn(DeviceConstants.SppService, DeviceConstants.SppCharacteristic, Serial);
            var characteristic = new SSPCharacteristic();
            var received = new List<string>();
            void Handler(object sender, CharacteristicUpdatedEventArgs e) =>
                received.Add(Encoding.UTF8.GetString(((CharacteristicStandIn)e.Characteristic).Value));

            // The second call must not start updates again, so StartCount stays 1.
            await characteristic.StartListening(device);
            await characteristic.StartListening(device);
            // Subscribing the same handler twice still delivers each value only once.
            await characteristic.SubscribeAsync(device, Handler);
            await characteristic.SubscribeAsync(device, Handler);
            await characteristic.WriteASync(device, Encoding.UTF8.GetBytes(DeviceConstants.Commands.GetMemList));
            // Send raises ValueUpdated at once, so the handler has already run before the next
            // line.
            device.Characteristic.Send(Encoding.UTF8.GetBytes("OK"));
            await characteristic.UnsubscribeAsync(device, Handler);
            // Sent after unsubscribing, so it must not reach the handler.
            device.Characteristic.Send(Encoding.UTF8.GetBytes("late"));
            await characteristic.StopListening(device);
            await characteristic.StopListening(device);

            Assert.Equal(1, device.Characteristic.StartCount);
            Assert.Equal(1, device.Characteristic.StopCount);
            Assert.Equal(new[] { "OK" }, received);
            Assert.Equal("GETMEM*LIST\r\n", Encoding.UTF8.GetString(Assert.Single(device.Characteristic.Written)));
        }

        [Fact]
        public async Task WriteIsDroppedWhenCharacteristicCannotWrite()
        {
            var device = new DeviceStandIn(DeviceConstants.SppService, DeviceConstants.SppCharacteristic,
                CharacteristicPropertyType.Notify | CharacteristicPropertyType.Indicate);

            await new SSPCharacteristic().WriteASync(device, new byte[] { 1 });

            Assert.Empty(device.Characteristic.Written);
        }

        [Fact]
        public async Task DeviceWithoutServiceAttachesAndWritesNothing()
        {
            // A random service id makes GetServiceAsync return null, and every call then does
            // nothing.
            var device = new DeviceStandIn(System.Guid.NewGuid(), DeviceConstants.SppCharacteristic, Serial);
            var characteristic = new SSPCharacteristic();
            void Handler(object sender, CharacteristicUpdatedEventArgs e) { }

            await characteristic.SubscribeAsync(device, Handler);
            await characteristic.StartListening(device);
            await characteristic.WriteASync(device, new byte[] { 1 });
            await characteristic.StopListening(device);

            // The cast turns the local function into a delegate of the collection's element type.
            Assert.DoesNotContain((System.EventHandler<CharacteristicUpdatedEventArgs>)Handler, BaseNotifiableCharacteristic.SubscribedEventhandlers);
            Assert.Equal(0, device.Characteristic.StartCount);
            Assert.Empty(device.Characteristic.Written);
        }

        [Fact]
        public async Task NotifyOnlyCharacteristicStartsAndStops()
        {
            // Notify alone, without Indicate, is enough for updates to start and stop.
            var device = new DeviceStandIn(DeviceConstants.SppService, DeviceConstants.SppCharacteristic,
                CharacteristicPropertyType.Notify);
            var characteristic = new SSPCharacteristic();

            await characteristic.StartListening(device);
            await characteristic.StopListening(device);

            Assert.Equal(1, device.Characteristic.StartCount);
            Assert.Equal(1, device.Characteristic.StopCount);
        }

        [Fact]
        public async Task FailedLookupReachesTheCaller()
        {
            // Unlike a missing service, a lookup that throws is passed on by start, write and
            // subscribe.
            var device = new DisconnectedDevice();
            var characteristic = new SSPCharacteristic();
            void Handler(object sender, CharacteristicUpdatedEventArgs e) { }

            await Assert.ThrowsAsync<System.InvalidOperationException>(() => characteristic.StartListening(device));
            await Assert.ThrowsAsync<System.InvalidOperationException>(() => characteristic.WriteASync(device, new byte[] { 1 }));
            await Assert.ThrowsAsync<System.InvalidOperationException>(() => characteristic.SubscribeAsync(device, Handler));
        }

        sealed class DisconnectedDevice : Plugin.BLE.Abstractions.Contracts.IDevice
        {
            public Task<Plugin.BLE.Abstractions.Contracts.IService> GetServiceAsync(System.Guid id) =>
                throw new System.InvalidOperationException("disconnected");
        }
    }
}
