/*
 * Holds a name, a path and a file type for one measurement; ToString returns only Name.
 */
namespace ElteVio.UWP.Models
{
    sealed class MeasurementModel
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public FileType DataType { get; set; }

        public MeasurementModel()
        {
        }

        public MeasurementModel(string name, string path, FileType dataType)
        {
            Name = name;
            Path = path;
            DataType = dataType;
        }

        public sealed override string ToString()
        {
            return Name;
        }
    }
}
