/*
 * Keeps alarm instances in an external data store and mirrors the active ones in an in-memory
 * cache, so set, clear and acknowledge decisions are made from the cache instead of a store
 * lookup. Each public method checks the caller's authorization and workspace, validates its input,
 * changes the store, and changes the cache only when the store reports no error. It may then
 * publish broadcasts or notification requests over the message communicator. Per-alarm work holds
 * the read side of a reader/writer lock plus one semaphore per alarm id, while bulk deletes,
 * expiry and acknowledge by instance id hold the write side. Read paths expand templated names and
 * descriptions before returning instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using MongoDB.Bson;
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.Alarms.DataObjects;
using NationalInstruments.Skyline.Alarms.Errors;
using NationalInstruments.Skyline.Alarms.Http.Responses;
using NationalInstruments.Skyline.Alarms.Interfaces;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.SkylineUtilities.HealthMonitoring;
using NationalInstruments.Skyline.SkylineUtilities.SystemsManagement;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using NationalInstruments.Web.ServerConfiguration.Utilities;
using AlarmNote = NationalInstruments.Skyline.Alarms.AlarmInstanceMessages.AlarmNote;
using AlarmTransitionType = NationalInstruments.Skyline.Alarms.AlarmInstanceMessages.AlarmTransitionType;

namespace NationalInstruments.Skyline.Alarms
{
    /// <summary>
    /// Store for alarm instances that combines workspace authorization, validation, persistence
    /// through the data store, the active-instance cache and message publishing; the owner disposes
    /// it, which releases its locks but not the data store.
    /// </summary>
    public class AlarmInstanceStore : IAlarmInstanceStore, IDisposable
    {
        /// <summary>
        /// Number of instances a query returns when the request asks for zero or a negative count.
        /// </summary>
        private const int MaxTakeCount = 10000;

        /// <summary>
        /// Persistence layer; every instance change goes here first, and the cache is only updated
        /// after it returns no error.
        /// </summary>
        private readonly IAlarmDataStore _dataStore;
        private readonly ITraceLogger _traceLogger;
        private readonly TracePoint _traceDebug;
        private readonly IAmqpServiceCommunicator _communicator;
        /// <summary>
        /// One semaphore per alarm id and workspace, created on demand; the dictionary itself is
        /// guarded by locking on it, and ExitWriteLock disposes and removes every entry.
        /// </summary>
        private readonly Dictionary<AlarmIdInWorkspace, SemaphoreSlim> _alarmLocks;
        /// <summary>
        /// Read side is shared by operations on individual alarms, which serialize further through
        /// the per-alarm semaphores; write side excludes all of them for bulk operations.
        /// </summary>
        private readonly ReaderWriterLockSlim _readerWriterLock;
        /// <summary>
        /// The systems management service is polled every 2 minutes at first, then every 60 minutes
        /// once the first 2 minutes after construction have passed.
        /// </summary>
        private readonly TimeSpan _initialSysMgmtServiceCheckInterval = TimeSpan.FromMinutes(2);
        private readonly TimeSpan _longTermSysMgmtServiceCheckInterval = TimeSpan.FromMinutes(60);
        /// <summary>
        /// In-memory view of the instances that are still active, keyed by alarm id in workspace
        /// and also searchable by instance id.
        /// </summary>
        private readonly ActiveInstanceCache _activeInstanceCache;
        private readonly IWebServerLinkGenerator _linkGenerator;

        /// <summary>
        /// Starts at DateTime.MinValue so the very first CheckIfSysMgmtIsRunning call always polls
        /// the service.
        /// </summary>
        private DateTime _lastTimeSysMgmtWasChecked;
        private TimeSpan _currentSysMgmtServiceCheckInterval;
        /// <summary>
        /// Moment, fixed at construction, after which the long polling interval takes over.
        /// </summary>
        private readonly DateTime _switchToLongTermCheckInterval;
        private bool _sysMgmtIsRunning;
        private bool _disposed;

        //dataStore is owned externally!
        public AlarmInstanceStore(IAlarmDataStore dataStore, ITraceLogger traceLogger, TracePoint traceDebug,
            IAmqpServiceCommunicator communicator, IWebServerLinkGenerator linkGenerator)
        {
            // The data store is owned externally, so Dispose does not dispose it.
            _dataStore = dataStore;
            _traceLogger = traceLogger;
            _traceDebug = traceDebug;
            _communicator = communicator;
            _linkGenerator = linkGenerator;

            _alarmLocks = new Dictionary<AlarmIdInWorkspace, SemaphoreSlim>();
            _readerWriterLock = new ReaderWriterLockSlim();
            _currentSysMgmtServiceCheckInterval = _initialSysMgmtServiceCheckInterval;
            // Construction time plus 2 minutes; CheckIfSysMgmtIsRunning compares the current time
            // against this to switch intervals.
            _switchToLongTermCheckInterval = DateTime.UtcNow.Add(_initialSysMgmtServiceCheckInterval);
            _lastTimeSysMgmtWasChecked = DateTime.MinValue;
            // Seeds the cache with the instances the store currently reports as active, so
            // transitions received right after startup find their existing instances.
            _activeInstanceCache = new ActiveInstanceCache(dataStore.GetActiveAlarmInstances());
        }

        /// <summary>
        /// Applies one set or clear transition for an alarm id: it validates, normalizes the
        /// transition, then, holding the read lock and that alarm's semaphore, creates, updates or
        /// clears the active instance.
        /// </summary>
        public AlarmInstanceCreateOrUpdateResponse CreateOrUpdate(AlarmInstanceCreateOrUpdateRequest request,
            AuthResult authResult, string apiKey)
        {
            // Passing false rejects disabled workspaces, so transitions cannot be raised in them;
            // a null request workspace falls back to the caller's default workspace.
            var workspaceResult = ValidateAuthAndNormalizeWorkspace(authResult, request.WorkspaceId, "alarm:Transition", false);
            if (workspaceResult.HasError)
            {
                return new AlarmInstanceCreateOrUpdateResponse(request, workspaceResult.Error);
            }

            var error = ValidateAlarmId(request.AlarmId);
            if (error != null)
            {
                return new AlarmInstanceCreateOrUpdateResponse(request, error);
            }
            error = ValidateTransition(request.Transition);
            if (error != null)
            {
                return new AlarmInstanceCreateOrUpdateResponse(request, error);
            }

            // The request is rewritten with the normalized workspace so later steps and the
            // persisted record use the resolved id rather than a possibly null one.
            request.WorkspaceId = workspaceResult.Result;
            // Must run after ValidateTransition, which rejects a Set with negative severity, and
            // before the handlers, which rely on the defaulted severity, timestamp and non-null
            // strategy list.
            NormalizeTransition(request);

            SemaphoreSlim alarmLock = null;
            _readerWriterLock.EnterReadLock();
            try
            {
                // Blocks until no other caller is working on the same alarm id in the same
                // workspace; different alarms proceed concurrently under the shared read lock.
                alarmLock = GetAlarmLock(new AlarmIdInWorkspace(request.AlarmId, request.WorkspaceId));
                switch (request.Transition.TransitionType)
                {
                    case AlarmTransitionType.Set:
                        return HandleSetTransition(request, apiKey);
                    case AlarmTransitionType.Clear:
                        return HandleClearTransition(request);
                    case AlarmTransitionType.Unchanged:
                    // Unchanged, and any other value, returns a response with an empty string as
                    // its instance id and touches neither the store nor the cache.
                    default:
                        return new AlarmInstanceCreateOrUpdateResponse(request, string.Empty);
                }
            }
            finally
            {
                // Semaphore is released before the read lock so that a writer waiting in
                // ExitWriteLock can only dispose it after this thread is done with it; alarmLock
                // stays null if GetAlarmLock threw, and ReleaseAlarmLock tolerates that.
                ReleaseAlarmLock(alarmLock);
                _readerWriterLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Acknowledges the active instances of several alarm ids in the caller's default
        /// workspace, optionally force-clearing them, and reports which ids were acknowledged, not
        /// found or already acknowledged.
        /// </summary>
        public AlarmInstanceAcknowledgeResponse Acknowledge(AlarmInstanceAcknowledgeRequest request, AuthResult authResult)
        {
            // Force clearing also needs the transition privilege, for example a caller with only
            // alarm:Acknowledge is rejected when ForceClear is true.
            var authPrivileges = GetPrivilegesRequiredForAcknowledge(request.ForceClear);
            // A force clear that adds no notes is allowed in a disabled workspace; adding notes or
            // a plain acknowledge is not.
            var allowDisabled = IsForceClearOnly(request);
            var workspaceResult = ValidateAuthAndNormalizeWorkspace(authResult, null, authPrivileges, allowDisabled);
            if (workspaceResult.HasError)
            {
                return new AlarmInstanceAcknowledgeResponse(request, workspaceResult.Error);
            }
            var error = ValidateAlarmIds(request.AlarmIds);
            if (error != null)
            {
                return new AlarmInstanceAcknowledgeResponse(request, error);
            }

            // All ids are resolved against the one default workspace, since this request carries
            // no workspace of its own.
            var alarmIds = request.AlarmIds.Select(a => new AlarmIdInWorkspace(a, workspaceResult.Result)).ToList();
            List<SemaphoreSlim> locks = null;

            _readerWriterLock.EnterReadLock();
            try
            {
                // Takes every requested alarm's semaphore in sorted order, so two overlapping
                // acknowledge calls cannot each hold one lock while waiting on the other.
                locks = GetAlarmLocks(alarmIds);

                // These lists are here so that the returned ids match the input ids, even if different case.
                // Currently the manage UI doesn't do this, but historically, the behavior was to
                // return the ids from the request.
                List<string> acknowledged = new List<string>();
                List<string> alreadyAcknowledged = new List<string>();

                // take all action and create instances within the read lock.
                List<AlarmIdInWorkspace> notFoundList;
                // Ids with no active instance come back in notFoundList and are reported, not
                // treated as errors.
                var activeCacheEntries = _activeInstanceCache.GetCacheEntries(alarmIds, out notFoundList);
                var notes = request.Notes?.Select(t => new DataObjects.AlarmNote(t)).ToList();

                foreach (var activeCacheEntry in activeCacheEntries)
                {
                    // Each entry is written to the store individually, so a later failure leaves
                    // earlier acknowledgements persisted.
                    error = AcknowledgeWhileLocked(activeCacheEntry, request.ForceClear, notes, request.User);
                    if (error == null)
                    {
                        acknowledged.Add(activeCacheEntry.AlarmId.AlarmId);
                    }
                    else if (error.Code == ErrorCodes.AlarmInstanceAlreadyAcknowledged)
                    {
                        alreadyAcknowledged.Add(activeCacheEntry.AlarmId.AlarmId);
                    }
                    else
                    {
                        // Any error other than already acknowledged ends the call with that error,
                        // dropping the partial lists collected so far.
                        return new AlarmInstanceAcknowledgeResponse(request, error);
                    }
                }

                return new AlarmInstanceAcknowledgeResponse(
                    request,
                    acknowledged,
                    notFoundList.Select(i => i.AlarmId).ToList(),
                    alreadyAcknowledged);
            }
            finally
            {
                // Locks are null when GetAlarmLocks threw, which ReleaseAlarmLocks accepts.
                ReleaseAlarmLocks(locks);
                _readerWriterLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Acknowledges active instances picked by instance id across any workspaces the caller may
        /// act on, collecting a per-instance error for each failure instead of stopping at the
        /// first.
        /// </summary>
        public ResultTuple<AcknowledgeByInstanceIdResponse> AcknowledgeByInstanceId(List<string> instanceIds,
            bool forceClear, List<AlarmNote> notes, string user, AuthResult authResult)
        {
            // Builds one resource checker per required privilege, so each instance's workspace can
            // be tested later without re-reading the policies.
            var privilegesResult = AcknowledgeResourceChecker.FromAuthResult(authResult, forceClear);
            // Privilege errors take precedence; instance id validation fails on the first id that
            // is empty or not a valid ObjectId.
            var error = privilegesResult.Error ?? ValidateInstanceIds(instanceIds);
            if (error != null)
            {
                return new ResultTuple<AcknowledgeByInstanceIdResponse>(error);
            }

            // The write lock excludes every per-alarm operation, so no alarm semaphores are taken
            // here.
            _readerWriterLock.EnterWriteLock();
            try
            {
                HttpError httpError = null;
                List<string> failedList = null;
                List<string> acknowledged = new List<string>();

                List<string> notFoundList;
                var activeCacheEntries = _activeInstanceCache.GetCacheEntriesByInstanceId(instanceIds, out notFoundList);
                var notesList = notes == null ? null : notes.Select(t => new DataObjects.AlarmNote(t)).ToList();
                // Computed once for the whole batch; it decides whether disabled workspaces are
                // skipped or accepted.
                var onlyForceClear = IsForceClearOnly(forceClear, notes);

                // Ids not in the active cache are recorded first as not-found inner errors, and
                // the failed list starts as the not-found list itself.
                if (notFoundList.Count > 0)
                {
                    failedList = notFoundList;
                    httpError = new HttpError(new Error(SkylineErrorCodes.OneOrMoreErrorsOccurred))
                    {
                        InnerErrors = new List<HttpError>(notFoundList.Count)
                    };
                    foreach (var id in notFoundList)
                    {
                        httpError.AddInnerError(new Error(ErrorCodes.AlarmInstanceInstanceNotFound, id), InternalAlarmConstants.InstanceIdResourceType, id);
                    }
                }

                foreach (var cacheEntry in activeCacheEntries)
                {
                    var workspaceId = cacheEntry.AlarmId.WorkspaceId;
                    // Checked per instance because the ids can belong to different workspaces, for
                    // example one workspace permitted and another not gives one acknowledged and
                    // one failed id.
                    if (!privilegesResult.Result.IsAllowed(workspaceId))
                    {
                        error = new Error(WebServicesErrorCodes.Unauthorized);
                    }
                    else if (!onlyForceClear && !IsEnabledWorkspace(authResult, workspaceId))
                    {
                        error = new Error(SkylineErrorCodes.WorkspaceDisabled, workspaceId);
                    }
                    else
                    {
                        error = AcknowledgeWhileLocked(cacheEntry, forceClear, notesList, user);
                    }

                    if (error == null)
                    {
                        acknowledged.Add(cacheEntry.InstanceId);
                    }
                    else
                    {
                        // The aggregate error is created lazily, so a run with no failures returns
                        // a null Error and an empty Failed list.
                        if (httpError == null)
                        {
                            httpError = new HttpError(new Error(SkylineErrorCodes.OneOrMoreErrorsOccurred));
                            failedList = new List<string>();
                        }
                        httpError.AddInnerError(error, InternalAlarmConstants.InstanceIdResourceType, cacheEntry.InstanceId);
                        failedList.Add(cacheEntry.InstanceId);
                    }
                }

                // Returns a successful tuple even when individual instances failed; the failures
                // travel inside the response's Error and Failed fields.
                return new ResultTuple<AcknowledgeByInstanceIdResponse>(new AcknowledgeByInstanceIdResponse
                {
                    Acknowledged = acknowledged,
                    Failed = failedList ?? new List<string>(0),
                    Error = httpError
                });
            }
            finally
            {
                // Leaves the write lock directly, without passing through ExitWriteLock, so the
                // per-alarm semaphore map is left as it is.
                _readerWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Appends notes to a single instance by instance id, restricted to workspaces where the
        /// caller holds alarm:AddNote and that are not disabled.
        /// </summary>
        public AlarmInstanceAddNotesResponse AddNotes(AlarmInstanceAddNotesRequest request, AuthResult authResult)
        {
            var workspacesResult = ValidateAuthAndFindAllowedResources(authResult, "alarm:AddNote", false);
            var error = workspacesResult.Error ?? ValidateInstanceId(request.InstanceId);
            if (error != null)
            {
                return new AlarmInstanceAddNotesResponse(request, error);
            }

            foreach (var note in request.Notes)
            {
                // Notes without a creation time are stamped with the current UTC time; the
                // request's own note objects are modified.
                if (note.CreatedAt == DateTime.MinValue)
                {
                    note.CreatedAt = DateTime.UtcNow;
                }
            }

            // Runs without the reader/writer lock or any alarm semaphore; the data store receives
            // the allowed resources and applies the workspace restriction itself.
            error = _dataStore.AddNotes(request.InstanceId, request.Notes.Select(t => new DataObjects.AlarmNote(t)), workspacesResult.Result);
            return new AlarmInstanceAddNotesResponse(request, error);
        }

        /// <summary>
        /// Reads one instance by instance id, including disabled workspaces, and returns it with
        /// templates expanded.
        /// </summary>
        public AlarmInstanceGetResponse Get(AlarmInstanceGetRequest request, AuthResult authResult, string apiKey)
        {
            var workspacesResult = ValidateAuthAndFindAllowedResources(authResult, "alarm:Read", true);
            var error = workspacesResult.Error ?? ValidateInstanceId(request.InstanceId);
            if (error != null)
            {
                return new AlarmInstanceGetResponse(request, error);
            }

            // The allowed resources are passed so the store only finds instances in workspaces the
            // caller may read.
            var getResult = _dataStore.Get(request.InstanceId, workspacesResult.Result);
            if (getResult.HasError)
            {
                return new AlarmInstanceGetResponse(request, getResult.Error);
            }

            var instance = getResult.Result.ToAlarmInstance();
            // May contact the systems management service to fill the system property before the
            // name and description templates are expanded.
            ExpandTemplatesForInstance(instance, apiKey);
            return new AlarmInstanceGetResponse(request, instance);
        }

        /// <summary>
        /// Runs a filtered, paged query, optionally with sub-queries, after validating every filter
        /// and rewriting their workspace conditions.
        /// </summary>
        public AlarmInstanceQueryResponse Query(AlarmInstanceQueryRequest request, AuthResult authResult, string apiKey)
        {
            var workspacesResult = ValidateAuthAndFindAllowedResources(authResult, "alarm:Read", true);
            var error = workspacesResult.Error ?? ValidateFilter(request.Filter);
            // Sub-queries are only validated when the main filter passed, so the first error found
            // wins.
            if (error == null && request.SubQueries != null)
            {
                error = ValidateFilters(request.SubQueries);
            }
            var queryingMultipleWorkspaces = request.SubQueries?.Count > 0;
            // The default workspace is resolved at most once and only if some filter needs it; no
            // privilege is required and disabled workspaces are allowed, so it only fails for an
            // unauthorized result or a missing or unknown default workspace.
            var normalizeWorkspaceDefault = new Lazy<ResultTuple<string>>(
                () => ValidateAuthAndNormalizeWorkspace(authResult, null, (string)null, true),
                LazyThreadSafetyMode.None);

            int take;
            ResultTuple<List<AlarmInstance>> result;

            if (error == null)
            {
                // Without sub-queries the main filter is restricted to the default workspace, or
                // to every accessible workspace for a "*" filter; with sub-queries its workspace
                // filter is left for them to carry.
                var expandWorkspaces = !queryingMultipleWorkspaces;
                var filterResult = NormalizeFilterWorkspaces(request.Filter, authResult, normalizeWorkspaceDefault, expandWorkspaces);
                if (filterResult.HasError)
                {
                    error = filterResult.Error;
                }
                else
                {
                    // Assigned back because NormalizeFilterWorkspaces may build a new filter when
                    // the request had none.
                    request.Filter = filterResult.Result;
                }
            }

            if (error == null && queryingMultipleWorkspaces)
            {
                // Sub-queries are expanded only if the main filter does not already restrict
                // workspaces, so an explicit main workspace filter is not narrowed to the default
                // workspace by each sub-query.
                var expandWorkspaces = request.Filter?.Filters.HasFlag(Filters.Workspaces) != true;
                foreach (var filter in request.SubQueries)
                {
                    if (filter == null)
                    {
                        // Null sub-queries pass validation and are skipped here, and are left in
                        // the list handed to the data store.
                        continue;
                    }

                    // Sub-query filters are changed in place, so the result only needs checking
                    // for an error.
                    var filterResult = NormalizeFilterWorkspaces(filter, authResult, normalizeWorkspaceDefault, expandWorkspaces);
                    if (filterResult.HasError)
                    {
                        error = filterResult.Error;
                        break;
                    }
                }
            }

            if (error != null)
            {
                return new AlarmInstanceQueryResponse(request, error);
            }

            // For example Take 0 or -5 becomes 10000 while Take 50 stays 50; Skip is passed
            // through unchanged.
            take = request.Take <= 0 ? MaxTakeCount : request.Take;
            result = _dataStore.Query(request.Filter, request.SubQueries,
                request.Skip, take, request.OrderBy, request.ReturnMostRecentlyOccurredOnly, workspacesResult.Result, out int totalCount);
            if (result.HasError)
            {
                return new AlarmInstanceQueryResponse(request, result.Error);
            }

            // Adds the system property and expands templates for every returned instance in one
            // pass, so the service lookup happens once per query.
            ExpandTemplatesForInstances(result.Result, apiKey);
            return new AlarmInstanceQueryResponse(request, totalCount, result.Result);
        }

        /// <summary>
        /// Deletes all instances of the given alarm ids in the caller's default workspace and drops
        /// them from the active cache.
        /// </summary>
        public AlarmInstanceDeleteResponse Delete(AlarmInstanceDeleteRequest request, AuthResult authResult)
        {
            var workspaceResult = ValidateAuthAndNormalizeWorkspace(authResult, null, "alarm:Delete", false);
            if (workspaceResult.HasError)
            {
                return new AlarmInstanceDeleteResponse(request, workspaceResult.Error);
            }

            // An empty or null id list returns a response without an error and without taking the
            // write lock or touching the store.
            if (request.AlarmIds == null || !request.AlarmIds.Any())
            {
                return new AlarmInstanceDeleteResponse(request);
            }

            var error = ValidateAlarmIds(request.AlarmIds);
            if (error != null)
            {
                return new AlarmInstanceDeleteResponse(request, error);
            }

            var alarmIds = request.AlarmIds.Select(a => new AlarmIdInWorkspace(a, workspaceResult.Result)).ToList();

            // The write lock excludes every transition and acknowledge in progress, so none of
            // them can re-add a cache entry between the store delete and the cache removal.
            _readerWriterLock.EnterWriteLock();
            try
            {
                error = _dataStore.Delete(request.AlarmIds, workspaceResult.Result);
                if (error == null)
                {
                    // The cache is only changed after the store reported success, so a failed
                    // delete leaves both unchanged.
                    _activeInstanceCache.RemoveCacheEntries(alarmIds);
                }
                return new AlarmInstanceDeleteResponse(request, error);
            }
            finally
            {
                // Also disposes and clears every per-alarm semaphore before releasing the write
                // lock.
                ExitWriteLock();
            }
        }

        /// <summary>
        /// Like Delete, but only removes instances of the given alarm ids that occurred before the
        /// request's OccurredAt time.
        /// </summary>
        public AlarmInstanceDeleteBeforeResponse DeleteBefore(AlarmInstanceDeleteBeforeRequest request, AuthResult authResult)
        {
            var workspaceResult = ValidateAuthAndNormalizeWorkspace(authResult, null, "alarm:Delete", false);
            if (workspaceResult.HasError)
            {
                return new AlarmInstanceDeleteBeforeResponse(request, workspaceResult.Error);
            }

            if (request.AlarmIds == null || !request.AlarmIds.Any())
            {
                return new AlarmInstanceDeleteBeforeResponse(request);
            }

            var error = ValidateAlarmIds(request.AlarmIds);
            if (error != null)
            {
                return new AlarmInstanceDeleteBeforeResponse(request, error);
            }

            var alarmIds = request.AlarmIds.Select(a => new AlarmIdInWorkspace(a, workspaceResult.Result)).ToList();

            _readerWriterLock.EnterWriteLock();
            try
            {
                error = _dataStore.DeleteBefore(request.AlarmIds, workspaceResult.Result, request.OccurredAt);
                if (error == null)
                {
                    // Removes cache entries using the same cut-off time, so an active instance
                    // that occurred after it stays cached.
                    _activeInstanceCache.RemoveCacheEntriesCreatedBefore(alarmIds, request.OccurredAt);
                }
                return new AlarmInstanceDeleteBeforeResponse(request, error);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        /// <summary>
        /// Deletes instances one by one by instance id in any workspace the caller may delete in,
        /// reporting which succeeded and which failed.
        /// </summary>
        public ResultTuple<DeleteByInstanceIdResponse> DeleteByInstanceId(AlarmInstanceDeleteByInstanceIdRequest request,
            AuthResult authResult)
        {
            // An empty or null list returns empty Deleted and Failed lists before the
            // authorization check runs.
            if (request.InstanceIds == null || !request.InstanceIds.Any())
            {
                return new ResultTuple<DeleteByInstanceIdResponse>(new DeleteByInstanceIdResponse
                {
                    Deleted = new List<string>(),
                    Failed = new List<string>()
                });
            }

            var workspacesResult = ValidateAuthAndFindAllowedResources(authResult, "alarm:Delete", false);
            var error = workspacesResult.Error ?? ValidateInstanceIds(request.InstanceIds);
            if (error != null)
            {
                return new ResultTuple<DeleteByInstanceIdResponse>(error);
            }

            _readerWriterLock.EnterWriteLock();
            try
            {
                HttpError httpError = null;
                List<string> failedList = null;
                var deletedList = new List<string>(request.InstanceIds.Count);

                foreach (var instanceId in request.InstanceIds)
                {
                    // Each id is deleted separately, so one failure does not stop the rest, for
                    // example three ids with the second missing give two deleted and one failed.
                    error = _dataStore.DeleteByInstanceId(instanceId, workspacesResult.Result);
                    if (error == null)
                    {
                        deletedList.Add(instanceId);
                    }
                    else
                    {
                        if (httpError == null)
                        {
                            httpError = new HttpError(new Error(SkylineErrorCodes.OneOrMoreErrorsOccurred));
                            failedList = new List<string>();
                        }
                        httpError.AddInnerError(error, InternalAlarmConstants.InstanceIdResourceType, instanceId);
                        failedList.Add(instanceId);
                    }
                }

                // Only ids the store actually deleted are removed from the cache.
                _activeInstanceCache.RemoveCacheEntriesByInstanceId(deletedList);

                return new ResultTuple<DeleteByInstanceIdResponse>(new DeleteByInstanceIdResponse
                {
                    Deleted = deletedList,
                    Failed = failedList ?? new List<string>(0),
                    Error = httpError
                });
            }
            finally
            {
                ExitWriteLock();
            }
        }

        //assumes the store lock is held
        private Error AcknowledgeWhileLocked(ActiveInstanceCacheEntry cacheEntry, bool forceClear,
            IEnumerable<DataObjects.AlarmNote> notes, string user)
        {
            // A force clear goes ahead even when already acknowledged; otherwise a second
            // acknowledge reports AlarmInstanceAlreadyAcknowledged, which Acknowledge lists
            // separately rather than failing.
            if (cacheEntry.Acknowledged && !forceClear)
            {
                return new Error(ErrorCodes.AlarmInstanceAlreadyAcknowledged, cacheEntry.InstanceId);
            }
            // An instance already cleared becomes inactive once acknowledged, so it leaves the
            // cache and an inactive broadcast is sent.
            if (cacheEntry.Clear)
            {
                //acknowledging and marking clear counts as clearing
                var error = _dataStore.AcknowledgeInstance(cacheEntry.AlarmId, user, false, notes, false, null);
                if (error != null)
                {
                    return error;
                }
                _activeInstanceCache.RemoveCacheEntry(cacheEntry.AlarmId);
                PublishInstanceGoingInactiveBroadcast(cacheEntry);
            }
            else if (forceClear)
            {
                //synthesize a "clear" transition to go along with our forced clear.
                var transition = GenerateForcedClearTransition();
                var error = _dataStore.AcknowledgeInstance(cacheEntry.AlarmId, user, false, notes, true, transition);
                if (error != null)
                {
                    return error;
                }
                _activeInstanceCache.RemoveCacheEntry(cacheEntry.AlarmId);
                PublishInstanceGoingInactiveBroadcast(cacheEntry);
            }
            else
            {
                //normal acknowledge
                var error = _dataStore.AcknowledgeInstance(cacheEntry.AlarmId, user, true, notes, false, null);
                if (error != null)
                {
                    return error;
                }
                // Set only after the store succeeded, so a store failure leaves the cache saying
                // unacknowledged.
                cacheEntry.Acknowledged = true;
            }
            return null;
        }

        //assumes the store lock is held
        private AlarmInstanceCreateOrUpdateResponse HandleSetTransition(AlarmInstanceCreateOrUpdateRequest request, string apiKey)
        {
            var id = new AlarmIdInWorkspace(request.AlarmId, request.WorkspaceId);
            var cacheEntry = _activeInstanceCache.GetCacheEntry(id);

            if (cacheEntry == null)
            {
                // CreateOrUpdate only calls this for Set transitions, so this test passes on every
                // call made there.
                if (request.Transition.TransitionType != AlarmTransitionType.Set)
                {
                    return new AlarmInstanceCreateOrUpdateResponse(request, new Error(ErrorCodes.AlarmInstanceNoActiveInstanceExists));
                }
                //there is no instance with the desired alarm id that is "active", so create a new one
                var instanceRecord = AlarmInstanceRecord.CreateFromCreateOrUpdateRequest(request);
                // The store assigns or accepts the record's id; the cache entry below reuses it,
                // so store and cache share one instance id.
                var error = _dataStore.InsertInstance(instanceRecord);
                if (error != null)
                {
                    return new AlarmInstanceCreateOrUpdateResponse(request, error);
                }
                //add this instance to our active instance cache to speed up future transition triggering
                cacheEntry = new ActiveInstanceCacheEntry(instanceRecord.Id, id, instanceRecord.Clear, instanceRecord.Acknowledged,
                    new DataObjects.AlarmTransition(request.Transition),
                    instanceRecord.OccurredAt,
                    instanceRecord.DisplayName);
                // Added only after a successful insert, so a failed insert leaves no cache entry
                // and the next set retries the creation.
                _activeInstanceCache.AddCacheEntry(id, cacheEntry);

                //broadcast the new instance, in case any pages are interested.
                var alarmInstance = instanceRecord.ToAlarmInstance(); 
                _communicator.PublishBroadcast(new AlarmInstanceActiveInstanceCreatedBroadcast(alarmInstance));

                //we've created a new alarm instance, so we can trigger the notifications for this first 
                //set transition
                TriggerNotificationStrategies(request.Transition.NotificationStrategyIds,
                                              request.Properties,
                                              request.Transition.Properties,
                                              request.Channel,
                                              cacheEntry,
                                              apiKey);

            }
            else
            {
                //there is already an active instance with the desired alarm id.  Inspect the transition and see if it's 
                //out-of-order, redundant, or if we was somehow told to clear it.
                if (cacheEntry.MostRecentTransition.OccurredAt > request.Transition.OccurredAt)
                {
                    return new AlarmInstanceCreateOrUpdateResponse(request, new Error(ErrorCodes.AlarmInstanceStaleTransition));
                }
                // Same severity on an uncleared instance is a repeat; on a cleared instance the
                // same severity counts as re-setting it.
                if (!cacheEntry.Clear && cacheEntry.MostRecentTransition.SeverityLevel == request.Transition.SeverityLevel)
                {
                    return new AlarmInstanceCreateOrUpdateResponse(request, new Error(ErrorCodes.AlarmInstanceAlreadyTriggered));
                }
                // Compared against the latest transition, for example latest 3, highest 4 and new
                // 4 make this true while the next value is false.
                var transitioningToHigherSeverity = request.Transition.SeverityLevel > cacheEntry.MostRecentTransition.SeverityLevel;
                // Compared against the highest severity ever recorded, so only exceeding it
                // triggers notifications again.
                var receivedHigherSeverityRecord = request.Transition.SeverityLevel > cacheEntry.HighestSeverityLevel;
                //the updated severity transition is the newest, so apply and persist it
                var error = _dataStore.TransitionInstance(
                    id,
                    new DataObjects.AlarmTransition(request.Transition), true, transitioningToHigherSeverity);
                if (error != null)
                {
                    return new AlarmInstanceCreateOrUpdateResponse(request, error);
                }
                //update the cached data with new severity
                cacheEntry.UpdateAfterTransition(false, transitioningToHigherSeverity,
                    new DataObjects.AlarmTransition(request.Transition));

                // Continuing the example, a return to 4 after dropping to 3 is persisted but sends
                // no new notifications; a 5 would send them.
                if (receivedHigherSeverityRecord)
                {
                    TriggerNotificationStrategies(request.Transition.NotificationStrategyIds,
                                                  request.Properties,
                                                  request.Transition.Properties,
                                                  request.Channel,
                                                  cacheEntry,
                                                  apiKey);
                }

            }

            // Both branches answer with the id of the instance that was created or updated.
            return new AlarmInstanceCreateOrUpdateResponse(request, cacheEntry.InstanceId);
        }

        //assumes the store lock is held
        private AlarmInstanceCreateOrUpdateResponse HandleClearTransition(AlarmInstanceCreateOrUpdateRequest request)
        {
            var id = new AlarmIdInWorkspace(request.AlarmId, request.WorkspaceId);
            var cacheEntry = _activeInstanceCache.GetCacheEntry(id);
            if (cacheEntry == null)
            {
                return new AlarmInstanceCreateOrUpdateResponse(request, new Error(ErrorCodes.AlarmInstanceNoActiveInstanceExists));
            }
            if (cacheEntry.Clear)
            {
                return new AlarmInstanceCreateOrUpdateResponse(request, new Error(ErrorCodes.AlarmInstanceAlreadyClear));
            }
            // Same ordering rule as for sets: an older clear than the latest applied transition is
            // rejected.
            if (cacheEntry.MostRecentTransition.OccurredAt > request.Transition.OccurredAt)
            {
                return new AlarmInstanceCreateOrUpdateResponse(request, new Error(ErrorCodes.AlarmInstanceStaleTransition));
            }
            //we should clear the instance...
            if (cacheEntry.Acknowledged)
            {
                //and it's already acknowledged, so move it out of the active cache (but don't persist or broadcast
                // on this transition)
                var error = _dataStore.TransitionInstance(id, new DataObjects.AlarmTransition(request.Transition), false, false);
                if (error != null)
                {
                    return new AlarmInstanceCreateOrUpdateResponse(request, error);
                }
                _activeInstanceCache.RemoveCacheEntry(id);
                PublishInstanceGoingInactiveBroadcast(cacheEntry);
            }
            else
            {
                //and it hasn't been acknowledged, so we should just persist and cache the clear
                var error = _dataStore.TransitionInstance(id, new DataObjects.AlarmTransition(request.Transition), true, false);
                if (error != null)
                {
                    return new AlarmInstanceCreateOrUpdateResponse(request, error);
                }
                // Unacknowledged, it stays active and cached with its clear flag set until someone
                // acknowledges it, which then retires it in AcknowledgeWhileLocked.
                cacheEntry.UpdateAfterTransition(true, false, new DataObjects.AlarmTransition(request.Transition));
            }

            return new AlarmInstanceCreateOrUpdateResponse(request, cacheEntry.InstanceId);
        }

        /// <summary>
        /// Builds the clear transition stored with a forced clear: severity -1, the current UTC
        /// time and empty property and strategy collections.
        /// </summary>
        private static DataObjects.AlarmTransition GenerateForcedClearTransition()
        {
            return new DataObjects.AlarmTransition(DataObjects.AlarmTransitionType.Clear, "Forced clear", string.Empty, DateTime.UtcNow, -1,
                new Dictionary<string, string>(), new List<string>());
        }

        /// <summary>
        /// Builds the field map that notification templates are filled from, letting
        /// caller-supplied properties override every generated field.
        /// </summary>
        private Dictionary<string, string> GetMessageTemplateSubstitutionFields(
                Dictionary<string, string> instanceProperties,
                Dictionary<string, string> transitionProperties,
                string channel,
                ActiveInstanceCacheEntry cacheEntry)
        {
            instanceProperties = instanceProperties ?? new Dictionary<string, string>();
            transitionProperties = transitionProperties ?? new Dictionary<string, string>();
            //merge property maps... things get pretty silly if we try to put two items with the same key.  
            //On conflicts the instance properties win.
            var substitutionProperties = new Dictionary<string, string>(instanceProperties);
            foreach (var kvp in transitionProperties)
            {
                if (!substitutionProperties.ContainsKey(kvp.Key))
                {
                    substitutionProperties.Add(kvp.Key, kvp.Value);
                }
            }

            //only add these if not already contained in the property list yet.
            if (!substitutionProperties.ContainsKey("minionId"))
            {
                // The minion id is derived from the channel tag path only when no property
                // supplied one.
                substitutionProperties.Add("minionId", TagPathUtilities.GetMinionIdFromTagPath(channel));
            }
            if (!substitutionProperties.ContainsKey("server_url"))
            {
                // Asks the link generator for the web server's base address and blocks until it
                // answers.
                var baseServerUrl = GetServerUrl();
                if ((baseServerUrl == null) || (string.IsNullOrEmpty(baseServerUrl.ToString())))
                {
                    // This placeholder text is compared again below, so both strings must stay
                    // identical.
                    substitutionProperties.Add("server_url", "(link unavailable because the web server is not running)");
                }
                else
                {
                    substitutionProperties.Add("server_url", baseServerUrl.ToString());
                }
            }
            if (!substitutionProperties.ContainsKey("alarm_link"))
            {
                // Reads back the value set just above or supplied by the caller, so the alarm link
                // follows an overridden server_url too.
                var baseServerUrl = substitutionProperties["server_url"];
                if (baseServerUrl == "(link unavailable because the web server is not running)")
                {
                    substitutionProperties.Add("alarm_link", "(link unavailable because the web server is not running)");
                }
                else
                {
                    var serverUrl = new Uri(baseServerUrl);
                    // The relative part starts with a slash, so resolving it replaces any path on
                    // the base address and keeps only its scheme, host and port.
                    substitutionProperties.Add("alarm_link", new Uri(serverUrl, "/#alarmsnotifications/active/" + cacheEntry.InstanceId).ToString());
                }
            }
            if (!substitutionProperties.ContainsKey("alarm_name"))
            {
                substitutionProperties.Add("alarm_name", cacheEntry.DisplayName);
            }
            if (!substitutionProperties.ContainsKey("alarm_occurred_at"))
            {
                // The occurrence time is formatted in the server's local time zone and current
                // culture, not the recipient's.
                substitutionProperties.Add("alarm_occurred_at",
                    NotificationFieldFormatter.ToLocalDateTimeString(
                        cacheEntry.OccurredAt, CultureInfo.CurrentCulture, TimeZoneInfo.Local));
            }
            if (!substitutionProperties.ContainsKey("alarm_severity"))
            {
                substitutionProperties.Add("alarm_severity", AlarmConstants.GetSeverityDisplayString(cacheEntry.MostRecentTransition.SeverityLevel));
            }

            return substitutionProperties;
        }

        /// <summary>
        /// Returns null when the link generator has no base address; a non-null string that is not
        /// an absolute URI makes the Uri constructor throw.
        /// </summary>
        private Uri GetServerUrl()
        {
            // Blocks on the asynchronous lookup, so the calling thread waits while still holding
            // the store's locks.
            var url = _linkGenerator.GetWebServerBaseUriAsync().Result;
            if (url != null)
            {
                return new Uri(url);
            }
            return null;
        }

        //assumes the store lock is held
        private void TriggerNotificationStrategies(List<string> notificationStrategyIds,
            Dictionary<string, string> instanceProperties, Dictionary<string, string> transitionProperties,
            string channel, ActiveInstanceCacheEntry cacheEntry, string apiKey)
        {
            // NormalizeTransition has already turned a null list into an empty one, so this check
            // does not see null when called through CreateOrUpdate.
            if (notificationStrategyIds.Count == 0)
            {
                return;
            }

            var request = new NotificationApplyNotificationStrategiesRequest(notificationStrategyIds, 
                GetMessageTemplateSubstitutionFields(instanceProperties, transitionProperties, channel, cacheEntry));
            
            // The caller's API key travels in the message header so the notification service acts
            // on the caller's behalf.
            request.Header.ApiKey = apiKey;

            // A null reply from the communicator is treated as the service being unavailable.
            var response = _communicator.PublishRequest(request)?.ToNotificationApplyNotificationStrategiesResponse();
            if (response == null)
            {
                _traceLogger.Error("The notification service did not respond to a request to trigger notification strategies. Is it running and/or installed?");
                return;
            }

            if (response.HasError)
            {
                var message = $"Error when trying to trigger notification strategies: {response.Error}";
                // This recipient error is logged only at debug level; every other error is logged
                // as an error.
                if (Equals(response.Error.Code,
                        SkylineMessageLibrary.Errors.SmtpErrorCodes.GenericAddressGroupRecipientRequired))
                {
                    _traceLogger.Log(_traceDebug, message);
                }
                else
                {
                    _traceLogger.Error(message);
                }
                return;
            }

            // Strategy ids the service did not find are logged together in one comma-separated
            // error.
            if (response.NotFound != null && response.NotFound.Any())
            {
                _traceLogger.Error(
                    new Error(SkylineMessageLibrary.Errors.NotificationErrorCodes.NotificationNotificationStrategyNotFound,
                    string.Join(", ", response.NotFound)));
            }
        }

        /// <summary>
        /// Lets the data store expire instances while holding the write lock, then disposes and
        /// clears the per-alarm semaphores on the way out.
        /// </summary>
        public Error ExpireInstances()
        {
            _readerWriterLock.EnterWriteLock();
            try
            {
                return _dataStore.ExpireInstances();
            }
            finally
            {
                ExitWriteLock();
            }
        }

        /// <summary>
        /// The system property is added first so that the template expansion that follows can use
        /// it as a field.
        /// </summary>
        private void ExpandTemplatesForInstances(List<AlarmInstance> instances, string apiKey)
        {
            AddSystemPropertyForInstancesHavingMinionIdProperty(instances, apiKey);
            ExpandTemplatesForInlineProperties(instances);
        }

        private void AddSystemPropertyForInstancesHavingMinionIdProperty(List<AlarmInstance> instances, string apiKey)
        {
            // An instance qualifies when either its own properties or its last transition's
            // properties contain a minionId key.
            var instancesWithMinionInfo = instances.Where(
                t => (t.Properties != null && t.Properties.ContainsKey("minionId")) ||
                     (t.Transitions != null && t.Transitions.Any() && t.Transitions.Last().Properties.ContainsKey("minionId")))
                                                .ToList();

            if (instancesWithMinionInfo.Any())
            {
                // Refreshes the cached running flag at most once per current interval, avoiding a
                // service round trip on every read.
                CheckIfSysMgmtIsRunning();
                Dictionary<string, string> minionIdToSystemDisplayStringMap = null;
                if (_sysMgmtIsRunning)
                {
                    //The call to the method below should be made once (outside the foreach loop) as it makes an async call...
                    //and hence blocks on the result. This is done to conserve the nodes performance.
                    minionIdToSystemDisplayStringMap = SystemsManagementUtilities
                        .GetMinionIdToSystemAliasMap(_communicator, apiKey, _traceLogger, _traceDebug).Result;
                }
                // When the service is not running, or its lookup yields null, an empty map is
                // used, so every qualifying instance still gets a system property.
                minionIdToSystemDisplayStringMap = minionIdToSystemDisplayStringMap ?? new Dictionary<string, string>();

                foreach (var alarmInstance in instancesWithMinionInfo)
                {
                    // Properties may be null here when the minion id came only from the last
                    // transition.
                    alarmInstance.Properties = alarmInstance.Properties ?? new Dictionary<string, string>();
                    //add system property for each instance
                    alarmInstance.Properties["system"] = SystemParameterUtilities.GetSystemDisplayString(GetMinionIdFromAlarmInstance(alarmInstance), minionIdToSystemDisplayStringMap);
                }
            }
        }

        /// <summary>
        /// Gets the minion id for an instance, preferring the last transition's value and falling
        /// back to the instance properties.
        /// </summary>
        private static string GetMinionIdFromAlarmInstance(AlarmInstance instance)
        {
            string minionId = string.Empty;

            if (instance.Transitions != null && instance.Transitions.Any())
                instance.Transitions.Last().Properties.TryGetValue("minionId", out minionId);

            if (string.IsNullOrEmpty(minionId))
                instance.Properties.TryGetValue("minionId", out minionId);

            return minionId;
        }

        /// <summary>
        /// Expands each instance's display name and description from its properties overlaid with
        /// its last transition's properties.
        /// </summary>
        private void ExpandTemplatesForInlineProperties(List<AlarmInstance> instances)
        {
            foreach (var instance in instances)
            {
                // A copy is used so the transition overlay does not change the properties returned
                // to the caller.
                var substitutionProperties = new Dictionary<string, string>(instance.Properties);
                OverwritePropertiesFromLastTransition(substitutionProperties, instance);
                UpdateTemplatedProperties(instance, substitutionProperties);
            }
        }

        /// <summary>
        /// Copies the last transition's properties over the instance's, so here, unlike the
        /// notification fields, the transition wins, for example instance {a:1} and transition
        /// {a:2} give a = 2.
        /// </summary>
        private void OverwritePropertiesFromLastTransition(Dictionary<string, string> substitutionProperties,
            AlarmInstance instance)
        {
            // An instance without transitions keeps its own properties unchanged.
            var lastTransition = instance.Transitions.LastOrDefault();
            if (lastTransition == null)
            {
                return;
            }
            foreach (var transitionPropKvp in lastTransition.Properties)
            {
                substitutionProperties[transitionPropKvp.Key] = transitionPropKvp.Value;
            }
        }

        /// <summary>
        /// Overwrites only DisplayName and Description on the returned instance; the stored record
        /// is not touched.
        /// </summary>
        private void UpdateTemplatedProperties(AlarmInstance instance, Dictionary<string, string> substitutionProperties)
        {
            instance.DisplayName = RegexUtility.ExpandTemplatedString(instance.DisplayName, substitutionProperties);
            instance.Description = RegexUtility.ExpandTemplatedString(instance.Description, substitutionProperties);
        }

        /// <summary>
        /// Wraps one instance in a list so Get and Query share the same expansion path.
        /// </summary>
        private void ExpandTemplatesForInstance(AlarmInstance instance, string apiKey)
        {
            ExpandTemplatesForInstances(new List<AlarmInstance> { instance }, apiKey);
        }

        // Normalize the workspaces property in the filter by either expanding
        // the current workspace or all accessible workspaces based on the provided parameters
        private static ResultTuple<FilterDefinition> NormalizeFilterWorkspaces(FilterDefinition filter,
            AuthResult authResult, Lazy<ResultTuple<string>> defaultWorkspace, bool expandWorkspaces)
        {
            // A null filter counts as having no workspace filter, and when expansion is on a new
            // filter is created for it.
            var hasWorkspacesFilter = filter?.Filters.HasFlag(Filters.Workspaces) ?? false;

            if (expandWorkspaces || hasWorkspacesFilter)
            {
                if (expandWorkspaces && !hasWorkspacesFilter)
                {
                    // Only filtering by current workspace, so add workspaces filter manually
                    if (defaultWorkspace.Value.HasError)
                    {
                        return new ResultTuple<FilterDefinition>(defaultWorkspace.Value.Error);
                    }

                    if (filter != null)
                    {
                        filter.Workspaces = new List<string> { defaultWorkspace.Value.Result };
                        filter.Filters |= Filters.Workspaces;
                    }
                    else
                    {
                        filter = new FilterDefinition
                        {
                            Filters = Filters.Workspaces,
                            Workspaces = new List<string> { defaultWorkspace.Value.Result }
                        };
                    }
                }
                else if (hasWorkspacesFilter && filter.Workspaces.Count == 1 && filter.Workspaces[0] == "*")
                {
                    // Querying all workspaces, so empty the workspaces filter
                    filter.Workspaces.Clear();
                    if (expandWorkspaces)
                    {
                        filter.Workspaces.AddRange(authResult.Workspaces.Select(w => w.Id));
                    }
                    else
                    {
                        // Without expansion the "*" filter is removed entirely, leaving the
                        // sub-queries to decide which workspaces are searched.
                        filter.Filters &= ~Filters.Workspaces;
                    }
                }
            }
            return new ResultTuple<FilterDefinition>(filter);
        }

        /// <summary>
        /// Checks that every field flagged in the filter carries a value; a null filter is valid
        /// and returns no error.
        /// </summary>
        private static Error ValidateFilter(FilterDefinition filter)
        {
            if (filter == null)
            {
                return null;
            }

            Error error = null;

            //check individual filter fields
            if (filter.Filters.HasFlag(Filters.AlarmId))
            {
                error = ValidateAlarmId(filter.AlarmId);
            }
            // The first failing check wins, in the order listed; the workspace list must also be
            // non-empty, unlike the other fields which only need to be non-null.
            return error ?? 
                   ValidateNonNullFilterField(filter, Filters.Channel, filter.Channel) ??
                   ValidateNonNullFilterField(filter, Filters.CreatedBy, filter.CreatedBy) ??
                   ValidateNonNullFilterField(filter, Filters.Description, filter.Description) ??
                   ValidateNonNullFilterField(filter, Filters.DisplayName, filter.DisplayName) ??
                   ValidateNonNullFilterField(filter, Filters.Keywords, filter.Keywords) ??
                   ValidateNonNullFilterField(filter, Filters.Properties, filter.Properties) ??
                   ValidateNonNullFilterField(filter, Filters.ResourceType, filter.ResourceType) ??
                   ValidateNonEmptyFilterField(filter, Filters.Workspaces, filter.Workspaces);
        }

        private static Error ValidateFilters(List<FilterDefinition> filters)
        {
            // Select is lazy, so validation stops at the first sub-query that fails.
            return filters.Select(f => ValidateFilter(f)).FirstOrDefault(e => e != null);
        }

        /// <summary>
        /// A field passes when it is not flagged or when it holds at least one item; otherwise the
        /// error tells whether it was null or empty.
        /// </summary>
        private static Error ValidateNonEmptyFilterField(FilterDefinition filter, Filters fieldToValidate,
            System.Collections.ICollection fieldValue)
        {
            if ((fieldValue != null && fieldValue.Count > 0) || !filter.Filters.HasFlag(fieldToValidate))
            {
                return null;
            }
            
            return new Error(fieldValue == null ?
                ErrorCodes.AlarmInstanceNullFilterField : ErrorCodes.AlarmInstanceEmptyFilterField, fieldToValidate.ToString());
        }

        /// <summary>
        /// A field passes when it is not flagged or is non-null; the error names the flag that
        /// failed.
        /// </summary>
        private static Error ValidateNonNullFilterField(FilterDefinition filter, Filters fieldToValidate, object fieldValue)
        {
            if (fieldValue != null || !filter.Filters.HasFlag(fieldToValidate))
            {
                return null;
            }

            return new Error(ErrorCodes.AlarmInstanceNullFilterField, fieldToValidate.ToString());
        }

        /// <summary>
        /// Instance ids must parse as a BSON ObjectId, the id type the data store uses.
        /// </summary>
        private static Error ValidateInstanceId(string instanceId)
        {
            if (string.IsNullOrEmpty(instanceId))
            {
                return new Error(ErrorCodes.AlarmInstanceEmptyId);
            }

            ObjectId objectId;
            if (!ObjectId.TryParse(instanceId, out objectId))
            {
                return new Error(ErrorCodes.AlarmInstanceInvalidInstanceId, instanceId);
            }

            return null;
        }

        private static Error ValidateInstanceIds(IEnumerable<string> instanceIds)
        {
            foreach (var instanceId in instanceIds)
            {
                var error = ValidateInstanceId(instanceId);
                if (error != null)
                {
                    return error;
                }
            }
            return null;
        }

        private static Error ValidateAlarmId(string alarmId)
        {
            if (string.IsNullOrEmpty(alarmId))
            {
                return new Error(ErrorCodes.AlarmInstanceEmptyId);
            }
            return null;
        }

        /// <summary>
        /// Set transitions need severity 0 or higher and clear transitions must be 0 or -1; other
        /// transition types are not checked beyond being non-null.
        /// </summary>
        private static Error ValidateTransition(AlarmInstanceMessages.AlarmTransition transition)
        {
            if (transition == null)
            {
                return new Error(ErrorCodes.MissingAlarmTransition);
            }
            if (transition.TransitionType == AlarmTransitionType.Set && transition.SeverityLevel < 0)
            {
                return new Error(ErrorCodes.AlarmInstanceInvalidSeverityLevel);
            }
            if (transition.TransitionType == AlarmTransitionType.Clear)
            {
                if (transition.SeverityLevel > 0 || transition.SeverityLevel < -1)
                {
                    return new Error(ErrorCodes.AlarmInstanceInvalidSeverityLevel);
                }
            }
            return null;
        }

        // for backwards compatibility
        // call before processing transition to correct common mistakes
        private void NormalizeTransition(AlarmInstanceCreateOrUpdateRequest request)
        {
            // The request-level condition is only used when the transition carries none.
            if (string.IsNullOrEmpty(request.Transition.Condition))
            {
                request.Transition.Condition = request.Condition;
            }

            request.Transition.OccurredAt = NormalizeTimestamp(request.Transition.OccurredAt);

            // Severity 0 is treated as unset: a Set becomes 2 and a Clear becomes -1, for example
            // a Set with severity 0 is stored and compared as 2.
            if (request.Transition.TransitionType == AlarmTransitionType.Set && request.Transition.SeverityLevel == 0)
            {
                request.Transition.SeverityLevel = 2;
            }

            if (request.Transition.TransitionType == AlarmTransitionType.Clear && request.Transition.SeverityLevel == 0)
            {
                request.Transition.SeverityLevel = -1;
            }

            // notification strategies reside on both request level and transition level, combine them
            request.Transition.NotificationStrategyIds = request.Transition.NotificationStrategyIds ?? new List<string>();
            if (request.NotificationStrategyIds != null)
            {
                request.Transition.NotificationStrategyIds.AddRange(request.NotificationStrategyIds);
            }
            request.Transition.NotificationStrategyIds = request.Transition.NotificationStrategyIds.Distinct().ToList();
        }

        /// <summary>
        /// Fails on the first null or empty alarm id; ids are not checked for duplicates.
        /// </summary>
        private static Error ValidateAlarmIds(IEnumerable<string> alarmIds)
        {
            foreach (var alarmId in alarmIds)
            {
                var error = ValidateAlarmId(alarmId);
                if (error != null)
                {
                    return error;
                }
            }
            return null;
        }

        /// <summary>
        /// Given an auth result containing policies, validates that the required action is allowed for at least
        /// one workspace.  If so, returns a list of workspaces on which the actor is allowed perform the action.
        /// </summary>
        /// <param name="authResult">The AuthResult to search.</param>
        /// <param name="requiredAction">The action that must be enabled for at least one workspace.</param>
        /// <param name="includeDisabled">Whether to include policies for workspaces that require elevated authority to access.</param>
        private static ResultTuple<IEnumerable<ResourceId>> ValidateAuthAndFindAllowedResources(AuthResult authResult, string requiredAction, bool includeDisabled = true)
        {
            if (authResult == null || authResult.Status != AuthStatus.Allowed)
            {
                return new ResultTuple<IEnumerable<ResourceId>>(new Error(WebServicesErrorCodes.Unauthorized));
            }

            // With includeDisabled false the policies of disabled workspaces are ignored, so a
            // caller whose only grants are in disabled workspaces is rejected.
            var authPolicies = includeDisabled
                ? authResult.Policies
                : authResult.FilterPoliciesByDisabledWorkspaces();

            var resources = PolicyEvaluator.GetResourcePattern(requiredAction, authPolicies);
            if (!resources.Any())
            {
                return new ResultTuple<IEnumerable<ResourceId>>(new Error(WebServicesErrorCodes.Unauthorized));
            }
            return new ResultTuple<IEnumerable<ResourceId>>(resources);
        }

        private ResultTuple<string> ValidateAuthAndNormalizeWorkspace(AuthResult authResult, string givenWorkspace,
            string requiredAction = null, bool allowDisabled = true)
        {
            // Wraps the single action in an array; a null action means no privilege is required.
            var requiredActions = requiredAction == null ? null : new[] { requiredAction };
            return ValidateAuthAndNormalizeWorkspace(authResult, givenWorkspace, requiredActions, allowDisabled);
        }

        //returns normalized workspace (i.e. defaults to default workspace if none given)
        private ResultTuple<string> ValidateAuthAndNormalizeWorkspace(AuthResult authResult, string givenWorkspace,
            IEnumerable<string> requiredActions, bool allowDisabled = true)
        {
            if (authResult == null || authResult.Status != AuthStatus.Allowed)
            {
                return new ResultTuple<string>(new Error(WebServicesErrorCodes.Unauthorized));
            }

            // An explicit workspace takes priority over the caller's default; with neither, the
            // result is Unauthorized.
            var workspaceId = givenWorkspace ?? authResult.DefaultWorkspace?.Id;
            if (workspaceId == null || !AllAllowed(workspaceId, requiredActions, authResult.Policies))
            {
                return new ResultTuple<string>(new Error(WebServicesErrorCodes.Unauthorized));
            }
            var workspace = authResult.GetWorkspace(workspaceId);
            //this shouldn't be possible if the policy says you have access to it, but it's cheap to just go ahead and check
            if (workspace == null)
            {
                return new ResultTuple<string>(new Error(SkylineErrorCodes.UnknownWorkspace, workspaceId));
            }
            // Authorization is checked before the enabled flag, so an unauthorized caller sees
            // Unauthorized rather than a disabled-workspace error.
            if (!allowDisabled && !workspace.Enabled)
            {
                return new ResultTuple<string>(new Error(SkylineErrorCodes.WorkspaceDisabled, workspaceId));
            }
            return new ResultTuple<string>(workspaceId);
        }

        /// <summary>
        /// Returns the privileges an acknowledge needs; force clearing adds alarm:Transition to
        /// alarm:Acknowledge.
        /// </summary>
        private static string[] GetPrivilegesRequiredForAcknowledge(bool forceClear)
        {
            if (!forceClear)
            {
                return new[] { "alarm:Acknowledge" };
            }
            return new[] { "alarm:Acknowledge", "alarm:Transition" };
        }

        /// <summary>
        /// Holds one resource checker per required acknowledge privilege, so a workspace is allowed
        /// only when every privilege is granted in it.
        /// </summary>
        private class AcknowledgeResourceChecker
        {
            private readonly List<ResourceChecker> _checkers;

            private AcknowledgeResourceChecker(List<ResourceChecker> checkers)
            {
                _checkers = checkers;
            }

            public static ResultTuple<AcknowledgeResourceChecker> FromAuthResult(AuthResult authResult, bool forceClear)
            {
                var checkers = new List<ResourceChecker>();
                foreach (var action in GetPrivilegesRequiredForAcknowledge(forceClear))
                {
                    // Any privilege the caller lacks everywhere fails the whole batch before any
                    // instance is looked at.
                    var result = ResourceChecker.FromAuthResult(authResult, action);
                    if (result.HasError)
                    {
                        return new ResultTuple<AcknowledgeResourceChecker>(result.Error);
                    }
                    checkers.Add(result.Result);
                }

                return new ResultTuple<AcknowledgeResourceChecker>(new AcknowledgeResourceChecker(checkers));
            }

            public bool IsAllowed(string workspaceId)
            {
                return _checkers.All(c => c.IsAllowed(string.Empty, workspaceId));
            }
        }

        /// <summary>
        /// Requires every listed action to be permitted on the workspace; a null action list always
        /// passes.
        /// </summary>
        private bool AllAllowed(string workspaceId, IEnumerable<string> requiredActions,
            IEnumerable<AuthPolicy> authPolicies)
        {
            if (requiredActions == null)
            {
                return true;
            }

            var resource = new ResourceId(workspaceId);
            return requiredActions.All(requiredAction =>
                PolicyEvaluator.IsAllowed(resource, requiredAction, authPolicies));
        }

        // Give transitions reliable timestamps: unspecified is assumed to be UTC, since local time is a hard thing to pin down.
        //  Also convert Timestamps that are UTC, but stored in a DateTime typed as Local to make sure they're actually UTC.
        private DateTime NormalizeTimestamp(DateTime timestamp)
        {
            if (timestamp == DateTime.MinValue)
            {
                return DateTime.UtcNow;
            }
            switch (timestamp.Kind)
            {
                case DateTimeKind.Unspecified:
                    return DateTime.SpecifyKind(timestamp, DateTimeKind.Utc);
                case DateTimeKind.Local:
                    try
                    {
                        return TimeZoneInfo.ConvertTimeToUtc(timestamp);
                    }
                    catch (ArgumentException ex)
                    {
                        _traceLogger.Error("Exception while converting a transition's timestamp to UTC: " + ex);
                        return timestamp.ToUniversalTime();
                    }
                default:
                    return timestamp;
            }
        }

        /// <summary>
        /// Refreshes the cached running flag when the current interval has elapsed since the last
        /// poll, and after the first 2 minutes from construction switches that interval to 60
        /// minutes for good.
        /// </summary>
        private void CheckIfSysMgmtIsRunning()
        {
            if (DateTime.UtcNow - _lastTimeSysMgmtWasChecked > _currentSysMgmtServiceCheckInterval)
            {
                _sysMgmtIsRunning = SystemsManagementUtilities.CheckIfSysMgmtIsRunning(_communicator);
                _lastTimeSysMgmtWasChecked = DateTime.UtcNow;
            }

            // The switch happens once; after it the interval no longer equals the initial one, so
            // this check stays false.
            if (_currentSysMgmtServiceCheckInterval == _initialSysMgmtServiceCheckInterval &&
                DateTime.UtcNow >= _switchToLongTermCheckInterval)
            {
                _currentSysMgmtServiceCheckInterval = _longTermSysMgmtServiceCheckInterval;
            }
        }

        /// <summary>
        /// Re-reads the instance from the store with no workspace restriction so the broadcast
        /// carries its final persisted state; if the read fails, no broadcast is sent.
        /// </summary>
        private void PublishInstanceGoingInactiveBroadcast(ActiveInstanceCacheEntry cacheEntry)
        {
            var getResult = _dataStore.Get(cacheEntry.InstanceId, null);
            if (!getResult.HasError)
            {
                var transitionedToInactiveBroadcast =
                    new AlarmInstanceInstanceTransitionedToInactiveBroadcast(
                        getResult.Result.ToAlarmInstance());

                _communicator.PublishBroadcast(transitionedToInactiveBroadcast);
            }
        }

        private static bool IsForceClearOnly(AlarmInstanceAcknowledgeRequest request)
        {
            return IsForceClearOnly(request.ForceClear, request.Notes);
        }

        /// <summary>
        /// True only for a force clear that carries no notes, for example ForceClear with an empty
        /// notes list is true and with one note is false.
        /// </summary>
        private static bool IsForceClearOnly(bool forceClear, List<AlarmNote> notes)
        {
            var addNotes = notes != null && notes.Any();
            return forceClear && !addNotes;
        }

        /// <summary>
        /// Unknown workspaces count as disabled.
        /// </summary>
        private static bool IsEnabledWorkspace(AuthResult authResult, string workspaceId)
        {
            return authResult.GetWorkspace(workspaceId)?.Enabled ?? false;
        }

        /// <summary>
        /// Returns this alarm id's semaphore after acquiring it, creating one the first time the id
        /// is seen; the wait happens outside the dictionary lock so other alarms are not blocked.
        /// </summary>
        private SemaphoreSlim GetAlarmLock(AlarmIdInWorkspace id)
        {
            SemaphoreSlim alarmLock;

            lock (_alarmLocks)
            {
                if (!_alarmLocks.TryGetValue(id, out alarmLock))
                {
                    // Count 1 makes each semaphore a mutex for its alarm id.
                    alarmLock = new SemaphoreSlim(1);
                    _alarmLocks[id] = alarmLock;
                }
            }

            alarmLock.Wait();

            return alarmLock;
        }

        private List<SemaphoreSlim> GetAlarmLocks(IEnumerable<AlarmIdInWorkspace> alarmIds)
        {
            var alarmLocks = new List<SemaphoreSlim>();

            // The SortedSet sorts the AlarmIdInWorkspace values consistently for deadlock prevention
            var sortedIds = new SortedSet<AlarmIdInWorkspace>(alarmIds);

            lock (_alarmLocks)
            {
                foreach (var id in sortedIds)
                {
                    SemaphoreSlim alarmLock;
                    if (_alarmLocks.TryGetValue(id, out alarmLock))
                    {
                        alarmLocks.Add(alarmLock);
                    }
                    else
                    {
                        alarmLock = new SemaphoreSlim(1);
                        _alarmLocks[id] = alarmLock;
                        alarmLocks.Add(alarmLock);
                    }
                }
            }

            // Wait on alarm locks outside of the store lock so that
            // the alarms can be created independently and concurrently.
            foreach (var alarmLock in alarmLocks)
            {
                alarmLock.Wait();
            }

            return alarmLocks;
        }

        /// <summary>
        /// Accepts null so callers can release in a finally block even if acquisition failed.
        /// </summary>
        private static void ReleaseAlarmLock(SemaphoreSlim alarmLock)
        {
            alarmLock?.Release();
        }

        private static void ReleaseAlarmLocks(List<SemaphoreSlim> alarmLocks)
        {
            if (alarmLocks != null)
            {
                // Release locks sharing order with the GetAlarmLocks method in case they're all one object
                for (var i = alarmLocks.Count - 1; i >= 0; i--)
                {
                    alarmLocks[i]?.Release();
                }
            }
        }

        /// <summary>
        /// Disposes and forgets every per-alarm semaphore, then leaves the write lock; it must be
        /// called while the write lock is held, when no reader can be holding or waiting inside a
        /// per-alarm section.
        /// </summary>
        private void ExitWriteLock()
        {
            // Dispose semaphores with the store lock so that waiting threads don't access disposed objects
            // All waiting threads must handle the ObjectDisposedException.
            lock (_alarmLocks)
            {
                foreach (var semaphore in _alarmLocks.Values)
                {
                    semaphore.Dispose();
                }
                _alarmLocks.Clear();
            }

            // Released last so no reader can obtain a semaphore from the map before it is emptied.
            _readerWriterLock.ExitWriteLock();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the reader/writer lock and every per-alarm semaphore once; later calls do
        /// nothing, and the data store is left to its owner.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _readerWriterLock.Dispose();

                lock (_alarmLocks)
                {
                    foreach (var semaphore in _alarmLocks.Values)
                    {
                        semaphore.Dispose();
                    }
                }

                _disposed = true;
            }
        }
    }
}
