/*
 * These are the item kinds, with Unknown as the default zero value.
 */
namespace ElteVio.UWP.Models
{
    public enum FileType
    {
        Unknown,
        Folder,
        File
    }
}
