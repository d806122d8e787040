/*
 * An item that displays a device path. ToString shows NameWithMemData when it is non-empty and
 * otherwise shows NameWithoutUnderscore.
 */
namespace ElteVio.UWP.Models
{
    public sealed class PathDisplay
    {
        public string Name { get; set; }
        public string NameWithoutUnderscore { get; set; }
        public string Path { get; set; }
        public string NameWithMemData { get; set; }
        public string AddData { get; set; }
        public FileType DataType { get; set; }

        public PathDisplay(string name, string nameWithoutUnderscore, string path, FileType dataType)
        {
            Name = name;
            NameWithoutUnderscore = nameWithoutUnderscore;
            Path = path;
            DataType = dataType;
        }

        public PathDisplay(string name, string nameWithoutUnderscore, string path, FileType dataType, string memData)
        {
            Name = name;
            NameWithoutUnderscore = nameWithoutUnderscore;
            Path = path;
            DataType = dataType;
            // Only File entries keep memData, so a folder built here falls back to
            // NameWithoutUnderscore.
            if (dataType == FileType.File)
            {
                NameWithMemData = memData;
            }
        }

        public sealed override string ToString()
        {
            // An empty string counts as absent, the same as null.
            if (!string.IsNullOrEmpty(NameWithMemData))
            {
                return NameWithMemData;
            }

            return NameWithoutUnderscore;
        }
    }
}
