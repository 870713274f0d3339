/*
 * Contract for the alarm instance store; only the signatures are shown. Most operations return an
 * Error. Get and Query return a ResultTuple, and Query also reports the total match count through
 * an out parameter. Access is scoped in three ways: AlarmIdInWorkspace for acknowledge and
 * transition, a workspace id for Delete and DeleteBefore, and a set of allowed ResourceIds for
 * AddNotes, DeleteByInstanceId, Get and Query.
 */
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.Alarms.DataObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.Alarms.Interfaces
{
    public interface IAlarmDataStore
    {
        /// <summary>
        /// Takes the forced-clear flag and a separate data-object transition meant for the clear,
        /// alongside the user and notes for the acknowledgement.
        /// </summary>
        Error AcknowledgeInstance(AlarmIdInWorkspace alarmId, string user, bool active, IEnumerable<DataObjects.AlarmNote> notes, bool forcingClear, DataObjects.AlarmTransition forcedClearTransition);

        Error AddNotes(string instanceId, IEnumerable<DataObjects.AlarmNote> notes, IEnumerable<ResourceId> allowedResources);

        Error Delete(IEnumerable<string> alarmIds, string workspaceId);

        Error DeleteBefore(IEnumerable<string> alarmIds, string workspaceId, System.DateTime occurredAt);

        Error DeleteByInstanceId(string instanceId, IEnumerable<ResourceId> allowedResources);

        Error ExpireInstances();

        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        ResultTuple<AlarmInstanceRecord> Get(string instanceId, IEnumerable<ResourceId> allowedResources);

        IEnumerable<AlarmInstanceRecord> GetActiveAlarmInstances();

        Error InsertInstance(AlarmInstanceRecord instance);

        /// <summary>
        /// Takes the same filter, sub-queries, skip, take, ordering and most-recent-only values
        /// that QueryRequest packs into its message. The total count comes back separately from the
        /// returned page.
        /// </summary>
        ResultTuple<List<AlarmInstanceMessages.AlarmInstance>> Query(AlarmInstanceMessages.FilterDefinition filter, List<AlarmInstanceMessages.FilterDefinition> subQueries, int skip, int take, OrderBy orderBy, bool returnMostRecentlyOccurredOnly, IEnumerable<ResourceId> allowedResources, out int totalCount);

        /// <summary>
        /// Beyond the transition itself, the caller supplies whether the instance is still active
        /// and whether severity is increasing.
        /// </summary>
        Error TransitionInstance(AlarmIdInWorkspace alarmId, DataObjects.AlarmTransition transition, bool stillActive, bool severityIncreasing);
    }
}
