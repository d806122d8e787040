/*
 * There are two kinds here, and Folder is the default zero value.
 */
namespace ElteVio.UWP.Models
{
    public enum MemType
    {
        Folder,
        File
    }
}
