namespace ElteVio.UWP.Models
{
    public class MemNode
    {
        public string MemPath { get; set; }
        public string MemData { get; set; }

        /// <summary>Used by JsonHelper when a saved structure is read back.</summary>
        public MemNode() { }

        public MemNode(string memPath)
        {
            MemPath = memPath;
        }
        public MemNode(string memPath, string memData)
        {
            MemPath = memPath;
            MemData = memData;
        }
    }
}
