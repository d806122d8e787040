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

            await characteristic.StartListening(device);
            await characteristic.StartListening(device);
            await characteristic.SubscribeAsync(device, Handler);
            await characteristic.SubscribeAsync(device, Handler);
            await characteristic.WriteASync(device, Encoding.UTF8.GetBytes(DeviceConstants.Commands.GetMemList));
            device.Characteristic.Send(Encoding.UTF8.GetBytes("OK"));
            await characteristic.UnsubscribeAsync(device, Handler);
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
        public async Task SubscribeToDeviceWithoutServiceAttachesNothing()
        {
            var device = new DeviceStandIn(System.Guid.NewGuid(), DeviceConstants.SppCharacteristic, Serial);
            void Handler(object sender, CharacteristicUpdatedEventArgs e) { }

            await new SSPCharacteristic().SubscribeAsync(device, Handler);

            Assert.DoesNotContain((System.EventHandler<CharacteristicUpdatedEventArgs>)Handler, BaseNotifiableCharacteristic.SubscribedEventhandlers);
        }
    }
}
