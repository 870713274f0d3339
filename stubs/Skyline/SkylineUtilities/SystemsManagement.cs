// Stand-in for the SystemLink platform (systems management helpers); written from this project's callers.
using System.Collections.Generic;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;

namespace NationalInstruments.Skyline.SkylineUtilities.HealthMonitoring
{
    /// <summary>
    /// No systems management service runs beside the stand-in bus.
    /// </summary>
    public static class SystemsManagementUtilities
    {
        public static bool CheckIfSysMgmtIsRunning(IAmqpServiceCommunicator communicator) => false;

        public static Task<Dictionary<string, string>> GetMinionIdToSystemAliasMap(IAmqpServiceCommunicator communicator,
            string apiKey, ITraceLogger traceLogger, TracePoint tracePoint) =>
            Task.FromResult(new Dictionary<string, string>());
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.SystemsManagement
{
    public static class SystemParameterUtilities
    {
        /// <summary>
        /// The alias of the system when known, else its minion id.
        /// </summary>
        public static string GetSystemDisplayString(string minionId, Dictionary<string, string> minionIdToAlias) =>
            minionId != null && minionIdToAlias != null && minionIdToAlias.TryGetValue(minionId, out var alias) ? alias : minionId;
    }
}
