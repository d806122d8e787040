/*
 * A device file entry, known by its path, plus the action it requires.
 */
namespace ElteVio.UWP.Models
{
    public sealed class DeviceFileDiffModel : DeviceFileInfoModel
    {
        public DeviceFileDiffModel(string filePath) : base(filePath)
        {
        }

        public ReqiuredActionType ReqiuredActionType { get; set; }
    }
}
