/*
 * A characteristic that raw bytes can be written to.
 */
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;

namespace ElteVio.Characterstics.Abstractions
{
    public interface IWritable
    {
        Task WriteASync(IDevice device, byte[] data);
    }
}
