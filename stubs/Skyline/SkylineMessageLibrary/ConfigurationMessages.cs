// Stand-in for the SystemLink platform (configuration messages); written from this project's callers.
using System.Collections.Generic;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    /// <summary>
    /// The settings of one configuration section.
    /// </summary>
    public class SectionKeyValues
    {
        public string Section { get; set; }
        public Dictionary<string, string> KeyValues { get; set; }
    }
}
