/*
 * Works out an entry's name, type and depth from its slash-separated path after GetPurePath.
 * Nothing is cached, so assigning FilePath changes every derived value.
 */
using ElteVio.UWP.Extensions;
using System.Linq;

namespace ElteVio.UWP.Models
{
    public class DeviceFileInfoModel
    {
        public DeviceFileInfoModel(string filePath)
        {
            FilePath = filePath;
        }

        public FileType FileType
        {
            get
            {
                if (!string.IsNullOrEmpty(Name))
                {
                    // An underscore anywhere in the name marks a file, and its absence marks a
                    // folder. For example, the pure path dir/log_ gives Name log_, FileType File
                    // and NodeLevel 1.
                    if (Name.Contains("_"))
                    {
                        return FileType.File;
                    }
                    return FileType.Folder;
                }
                // A null or empty path yields Unknown.
                return FileType.Unknown;
            }
        }

        public string Name
        {
            get
            {
                if (!string.IsNullOrEmpty(FilePath))
                {
                    return FilePath.GetPurePath().Split('/').Last();
                }

                return null;
            }
        }

        public string[] PathArray
        {
            get
            {
                return FilePath.GetPurePath().Split('/');
            }
        }

        public string FilePath { get; set; }

        public int NodeLevel
        {
            get
            {
                if (!string.IsNullOrEmpty(FilePath))
                {
                    return FilePath.GetPurePath().Count(c => c == '/');
                }
                // -1 marks a null or empty path; a path with no slash gives level 0.
                return -1;
            }
        }
    }
}
