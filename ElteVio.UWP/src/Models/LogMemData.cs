namespace ElteVio.UWP.Models
{
    public sealed class LogMemData : MemNode
    {
        public string CsvData { get; set; }

        /// <summary>Used by JsonHelper when a saved log list is read back.</summary>
        public LogMemData() { }

        public LogMemData(string memPath) : base(memPath)
        {

        }

        public LogMemData(string memPath, string memData, string csvData) : base(memPath, memData)
        {
            CsvData = csvData;
        }
    }
}
