using System;

namespace ElteVio.UWP
{
    /// <summary>
    /// A menu entry of the main page: its title and the frame it opens.
    /// </summary>
    public class Scenario
    {
        public string Title { get; set; }
        public Type ClassType { get; set; }
    }
}
