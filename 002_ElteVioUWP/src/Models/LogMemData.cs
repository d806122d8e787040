namespace ElteVio.UWP.Models
{
    public sealed class LogMemData : MemNode
    {
        public string CsvData { get; set; }
        public LogMemData(string memPath) : base(memPath)
        {

        }

        public LogMemData(string memPath, string memData, string csvData) : base(memPath, memData)
        {
            CsvData = csvData;
        }
    }
}
