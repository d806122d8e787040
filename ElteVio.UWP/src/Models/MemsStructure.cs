/*
 * Pairs a free-text comment with a list of memory nodes; the parameterless constructor leaves both
 * null.
 */
using System.Collections.Generic;

namespace ElteVio.UWP.Models
{
    public sealed class MemsStructure
    {
        public string Comment { get; set; }
        public List<MemNode> MemNodes { get; set; }

        public MemsStructure()
        {
        }

        public MemsStructure(string comment, List<MemNode> memNodes)
        {
            Comment = comment;
            MemNodes = memNodes;
        }
    }
}
