// Stand-in for the SystemLink platform (web service helpers); written from this project's callers.
using System.Collections.Generic;

namespace NationalInstruments.Skyline.SkylineUtilities.Http.Models
{
    /// <summary>
    /// What a service's root route answers: its version and the operations of each API version.
    /// </summary>
    public class RootEndpointResponse
    {
        public string Version { get; set; }
        public Dictionary<string, object> VersionDictionary { get; set; }
    }
}
