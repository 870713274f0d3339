using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.Alarms.DataObjects;
using NationalInstruments.Skyline.Alarms.Errors;
using NationalInstruments.Skyline.Alarms.Interfaces;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.Errors;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.HealthMonitoring;
using NationalInstruments.Skyline.SkylineUtilities.SystemsManagement;
using NationalInstruments.Web.ServerConfiguration.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;

namespace NationalInstruments.Skyline.Alarms
{
    /// <summary>
    /// This class implements the AlarmInstanceStore operations using the Mongo database.
    /// </summary>
    public class MongoAlarmInstanceStore : IAlarmInstanceStore, IDisposable
    {
        /// <summary>
        /// Sets the size of the persisted transition history: BuildAlarmInstanceTransitionPush and
        /// the forced clear push keep NumberOfPersistedTransitions - 1 entries, so with 100 an
        /// instance keeps its 99 newest transitions.
        /// </summary>
        internal const string Name = "MongoAlarmInstanceStore";
        internal const int NumberOfPersistedTransitions = 100;

        /// <summary>
        /// Used by Query when the request's Take is zero or negative, so an unbounded request still
        /// returns at most 10000 instances.
        /// </summary>
        private const int MaxTakeCount = 10000;

        private const string MongoAlarmInstanceCollection = "Mongo.AlarmInstanceCollection";
        private const string DefaultAlarmInstanceCollectionName = "instances";
        private const string DataVersionCollectionName = "data_version";
        private const string MongoAcknowledged = "Acknowledged";
        private const string MongoAcknowledgedAt = "AcknowledgedAt";
        private const string MongoAcknowledgedBy = "AcknowledgedBy";
        private const string MongoActive = "Active";
        private const string MongoAlarmId = "AlarmId";
        private const string MongoNotes = "Notes";
        private const string MongoOccurredAt = "OccurredAt";
        private const string MongoTransitionCount = "TransitionCount";
        private const string MongoTransitions = "Transitions";

        /// <summary>
        /// The Systems Management check runs at this interval until _switchToLongTermCheckInterval
        /// passes, then at the long-term interval. The result is cached in _sysMgmtIsRunning
        /// between checks.
        /// </summary>
        private readonly TimeSpan _initialSysMgmtServiceCheckInterval = TimeSpan.FromMinutes(2);
        private readonly TimeSpan _longTermSysMgmtServiceCheckInterval = TimeSpan.FromMinutes(60);

        private readonly ITraceLogger _traceLogger;
        private MongoClient _client;
        private IMongoDatabase _database;
        private IMongoCollection<AlarmInstanceRecord> _alarmInstanceCollection;

        // Represents alarms which are Active and may undergo multiple transitions. 
        // These alarms should already exist within the database. In memory cache entries must be pruned on in the middle transitions.
        private ActiveInstanceCache _activeInstanceCache;
        /// <summary>
        /// Read in TrySetConfiguration with a default of 30. ExpireInstances deletes inactive
        /// records whose UpdatedAt is older than this many days.
        /// </summary>
        private int _inactiveInstanceRetentionDays;

        // Locking mechanisms for thread-safe behavior:
        // We need a dictionary that maps each alarm to a lock object, as well as allow modifications to the dictionary itself (to add/remove/clear).
        // Access to this dictionary must be synchronized, thus the readerWriterLock object. This lock allows the dictionary to be called from multiple
        // threads when it's being modified by a single thread (at a time). OperationsLock objects are used when the lock objects need to know the state
        // of the AlarmInstance store.
        // Locks are fair, first come first serve. Adding a lot of operations to the AlarmInstanceStore may cause timeouts and restarts in
        // systemlink-task-host.
        private readonly Dictionary<string, SemaphoreSlim> _alarmLocks = new Dictionary<string, SemaphoreSlim>();
        /// <summary>
        /// Normal operations hold the read lock together with a per-alarm semaphore. Delete,
        /// DeleteBefore, DeleteByInstanceId and ExpireInstances take the write lock, which shuts
        /// out every other operation. The write lock also lets ExitWriteLock dispose and clear
        /// _alarmLocks, because no semaphore can be held at that point.
        /// </summary>
        private readonly ReaderWriterLockSlim _readerWriterLock = new ReaderWriterLockSlim();
        private readonly WebServerLinkGenerator _linkGenerator;
        private readonly TracePoint _traceDebug;
        private readonly MessageService _messageService;

        private DateTime _lastTimeSysMgmtWasChecked;
        private TimeSpan _currentSysMgmtServiceCheckInterval;
        private readonly DateTime _switchToLongTermCheckInterval;
        private bool _sysMgmtIsRunning;
        private bool _disposed;

        /// <summary>
        /// This class implements the AlarmInstanceStore operations using the Mongo database.
        /// </summary>
        /// <param name="traceLogger">The trace logger</param>
        /// <param name="traceDebug">The trace debug tracepoint</param>
        /// <param name="messageService">The message service</param>
        public MongoAlarmInstanceStore(ITraceLogger traceLogger, TracePoint traceDebug, MessageService messageService)
        {
            _traceLogger = traceLogger;
            _traceDebug = traceDebug;
            _messageService = messageService;
            _linkGenerator = new WebServerLinkGenerator(60);
            // This registration is process-wide. It changes how the driver serializes every
            // Dictionary<string, string>, not only the ones in this collection.
            BsonSerializer.RegisterSerializer(typeof(Dictionary<string, string>), new KeyEncodingDictionarySerializer());

            _currentSysMgmtServiceCheckInterval = _initialSysMgmtServiceCheckInterval;
            // Taken as construction time plus the initial interval. After this point
            // CheckIfSysMgmtIsRunning moves to the 60-minute interval.
            _switchToLongTermCheckInterval = DateTime.UtcNow.Add(_initialSysMgmtServiceCheckInterval);
            // MinValue makes the first CheckIfSysMgmtIsRunning call always query the service.
            _lastTimeSysMgmtWasChecked = DateTime.MinValue;
        }

        /// <summary>
        /// Connects, migrates, ensures indexes and fills the active cache. Returns null on success
        /// and an InvalidConfiguration error otherwise. The cache is only built when every database
        /// step succeeded, so on error _activeInstanceCache keeps its previous value.
        /// </summary>
        public Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            var mongoConfigSection = ConfigurationManagerService.GetSection(sections, AlarmInstanceService.Name);
            if (mongoConfigSection == null)
            {
                _traceLogger.Error("Alarm Instance Configuration Missing. Please check AlarmInstance.json in Config directory");
                return new Error(ErrorCodes.InvalidConfiguration);
            }

            var host = ConfigurationManagerService.GetValue(mongoConfigSection, "Mongo.Host", "localhost");
            var port = ConfigurationManagerService.GetValue(mongoConfigSection, "Mongo.Port", "27018"); //27018 is the default (currently hard coded to)
                                                                                                        // during installation. See the default: port on our Config.json
            port = port != "0" ? port : "27018";
            var user = ConfigurationManagerService.GetValue(mongoConfigSection, "Mongo.User", "nialarms");
            var password = ConfigurationManagerService.GetValue(mongoConfigSection, "Mongo.Password", "<mongo-password>");
            var db = ConfigurationManagerService.GetValue(mongoConfigSection, "Mongo.Database", "nialarms");

            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(port)
                || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)
                || string.IsNullOrEmpty(db))
            {
                _traceLogger.Error("Invalid database configuration. Please check AlarmInstance.json in Config directory");
                return new Error(ErrorCodes.InvalidConfiguration);
            }

            var connectionString = string.Format(CultureInfo.InvariantCulture,
                                                 "mongodb://{0}:{1}@{2}:{3}/{4}",
                                                 user,
                                                 WebUtility.UrlEncode(password),
                                                 host,
                                                 port,
                                                 db);
            _inactiveInstanceRetentionDays = ConfigurationManagerService.GetValue(mongoConfigSection, "InactiveInstanceRetentionDays", 30);

            try
            {
                _client = new MongoClient(connectionString);
                _database = _client.GetDatabase(db);
                var collectionName = ConfigurationManagerService.GetValue(mongoConfigSection, MongoAlarmInstanceCollection, DefaultAlarmInstanceCollectionName);
                // Migration runs before the collection is opened and indexed, so records are in
                // the current shape before this store reads them.
                MigrationManager migrationManager = new MigrationManager(_database, DataVersionCollectionName, collectionName);
                migrationManager.Migrate();
                _alarmInstanceCollection = _database.GetCollection<AlarmInstanceRecord>(collectionName);

                // The AlarmId index serves the active-instance update filter and the delete
                // filters. The UpdatedAt index serves the Query sort and the expiration filter.
                // Both are non-unique because one AlarmId can have many historical instances.
                _alarmInstanceCollection.Indexes.CreateOne(
                Builders<AlarmInstanceRecord>.IndexKeys.Ascending(t => t.AlarmId),
                new CreateIndexOptions
                {
                    Unique = false
                });

                _alarmInstanceCollection.Indexes.CreateOne(
                Builders<AlarmInstanceRecord>.IndexKeys.Ascending(t => t.UpdatedAt),
                new CreateIndexOptions
                {
                    Unique = false
                });
            }
            catch (MongoException e)
            {
                return new Error(ErrorCodes.InvalidConfiguration, e.Message);
            }

            // Runs only after the collection is ready, because the cache is seeded from the
            // database.
            InitializeCache();

            return null;
        }

        /// <summary>
        /// Initializes the cache of "Active" instances. This should be called after we establish the connection to the mongo database.
        /// </summary>
        private void InitializeCache()
        {
            // Every record still marked Active is loaded into memory. After this point the cache,
            // not the database, decides whether an alarm has an active instance.
            var filter = Builders<AlarmInstanceRecord>.Filter.Eq(MongoActive, true);
            var activeInstanceRecords = _alarmInstanceCollection.Find(filter).ToEnumerable();
            _activeInstanceCache = new ActiveInstanceCache(activeInstanceRecords);
        }

        #region IAlarmInstanceStore Interface

        /// <summary>
        /// This is the main "work function" of the alarm instance store. This function will take in an
        /// alarm transition, and either create a new instance record, or update an existing instance record
        /// depending on the criteria of the transition.
        /// </summary>
        /// <param name="request">Request containing the alarm id and transition to add to the instance record.</param>
        /// <returns>The instance id which was updated or created with the new transition.</returns>
        public AlarmInstanceCreateOrUpdateResponse CreateOrUpdate(AlarmInstanceCreateOrUpdateRequest request)
        {
            // Validation must come before NormalizeTransition, because normalization dereferences
            // request.Transition. Validation also has to see the raw severity before normalization
            // replaces a 0.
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

            NormalizeTransition(request);

            SemaphoreSlim alarmLock = null;
            _readerWriterLock.EnterReadLock();

            try
            {
                // The per-alarm semaphore serializes transitions for one AlarmId. Different alarms
                // proceed in parallel under the shared read lock. It is acquired inside the try so
                // that, if acquisition fails, alarmLock stays null and only the read lock is
                // released.
                alarmLock = GetAlarmLock(request.AlarmId);

                switch (request.Transition.TransitionType)
                {
                    case AlarmInstanceMessages.AlarmTransitionType.Set:
                        return HandleSetTransition(request);
                    case AlarmInstanceMessages.AlarmTransitionType.Clear:
                        return HandleClearTransition(request);
                    default:
                        // An unrecognised transition type changes nothing and answers with an
                        // empty instance id.
                        return new AlarmInstanceCreateOrUpdateResponse(request, string.Empty);
                }
            }
            finally
            {
                // Locks are released in the reverse order of acquisition: the per-alarm semaphore
                // first, then the read lock.
                ReleaseAlarmLock(alarmLock);
                _readerWriterLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Handles a transition request for setting the alarm.
        /// </summary>
        /// <param name="request">An instance of AlarmInstanceCreateOrUpdateRequest</param>
        /// <returns>An instance of AlarmInstanceCreateOrUpdateResponse with the acknowledgedAt or Reference ID field
        ///  populated if there was no error otherwise an error response with the Error field populated.</returns>
        private AlarmInstanceCreateOrUpdateResponse HandleSetTransition(AlarmInstanceCreateOrUpdateRequest request)
        {
            var cachedInstance = _activeInstanceCache.GetCacheEntry(request.AlarmId);

            if (cachedInstance == null)
            {
                if (request.Transition.TransitionType != AlarmInstanceMessages.AlarmTransitionType.Set)
                {
                    return new AlarmInstanceCreateOrUpdateResponse(request, new Error(ErrorCodes.AlarmInstanceNoActiveInstanceExists));
                }

                // There is no current active instance with the same id. Create a new one. This is very simple,
                // we just create a new instance object, copying over all values from the request.
                var newInstance = AlarmInstanceRecord.CreateFromCreateOrUpdateRequest(request);
                // The database insert comes before the cache add. If the insert throws, the cache
                // gets no entry for an instance that was never stored.
                _alarmInstanceCollection.InsertOne(newInstance);

                cachedInstance = new ActiveInstanceCacheEntry(
                    newInstance.Id,
                    newInstance.AlarmId,
                    newInstance.Clear,
                    newInstance.Acknowledged,
                    new DataObjects.AlarmTransition(request.Transition),
                    newInstance.OccurredAt,
                    newInstance.DisplayName);

                _activeInstanceCache.AddCacheEntry(request.AlarmId, cachedInstance);
                // This creation broadcast is always published, even when triggering notifications
                // below fails.
                _messageService.PublishBroadcast(new AlarmInstanceActiveInstanceCreatedBroadcast(newInstance.ToAlarmInstance()));

                // The first Set of a new instance always tries its notification strategies. On
                // failure the error is returned, but the instance stays inserted and cached.
                var triggerResult = TriggerNotificationStrategies(request.Transition.NotificationStrategyIds, request.Properties, request.Transition.Properties, request.Channel, cachedInstance);
                if (triggerResult != null)
                {
                    return new AlarmInstanceCreateOrUpdateResponse(request, triggerResult);
                }
            }
            else
            {
                // Only strictly older transitions are rejected. A transition with the same
                // OccurredAt as the latest one is accepted.
                if (cachedInstance.MostRecentTransition.OccurredAt > request.Transition.OccurredAt)
                {
                    // In this case we received a stale (out of order) transition. Reject it.
                    return new AlarmInstanceCreateOrUpdateResponse(request, new Error(ErrorCodes.AlarmInstanceStaleTransition));
                }

                // A repeated Set counts as a duplicate only while the instance is not clear. After
                // a Clear, a Set with the same severity and condition is recorded and makes the
                // instance un-clear again.
                if (!cachedInstance.Clear &&
                    cachedInstance.MostRecentTransition.SeverityLevel == request.Transition.SeverityLevel &&
                    cachedInstance.MostRecentTransition.Condition == request.Transition.Condition)
                {
                    // Multiple set transitions with the same severity do not need to be recorded. Ignore them.
                    return new AlarmInstanceCreateOrUpdateResponse(request, new Error(ErrorCodes.AlarmInstanceAlreadyTriggered));
                }

                // isSevereUpdate compares with the latest transition and decides whether the
                // acknowledgement is reset. isNewSeverityLevel compares with the highest severity
                // seen and decides whether notifications fire. Example: highest 3, latest 1, new 2
                // gives a severe update that clears the acknowledgement, but no notification.
                var isSevereUpdate = request.Transition.SeverityLevel > cachedInstance.MostRecentTransition.SeverityLevel;
                var isNewSeverityLevel = request.Transition.SeverityLevel > cachedInstance.HighestSeverityLevel;

                // Update our in-memory cache. We know the tail of the TransitionHistory is, by definition, the most recent transition. The first
                // element of the given transition list is the transition we want to update, so we only update the first element of the list.
                _alarmInstanceCollection.UpdateOne(BuildAlarmInstanceTransitionUpdateQuery(request.AlarmId),
                                                   BuildAlarmInstanceTransitionUpdate(request.Transition, true, isSevereUpdate));
                // The cache changes only after UpdateOne returns. A database exception leaves the
                // cached state as it was.
                cachedInstance.UpdateAfterTransition(false, isSevereUpdate, new DataObjects.AlarmTransition(request.Transition));

                if (isNewSeverityLevel)
                {
                    var triggerResult = TriggerNotificationStrategies(request.Transition.NotificationStrategyIds, request.Properties, request.Transition.Properties, request.Channel, cachedInstance);
                    if (triggerResult != null)
                    {
                        return new AlarmInstanceCreateOrUpdateResponse(request, triggerResult);
                    }
                }
            }

            // A duplicate or stale Set returns earlier with an error, so reaching here means the
            // transition was stored.
            return new AlarmInstanceCreateOrUpdateResponse(request, cachedInstance.InstanceId);
        }

        /// <summary>
        /// Handles a transition request for clearing the alarm.
        /// </summary>
        /// <param name="request">An instance of AlarmInstanceCreateOrUpdateRequest</param>
        /// <returns>An instance of AlarmInstanceCreateOrUpdateResponse with the acknowledgedAt or Reference ID field
        ///  populated if there was no error otherwise an error response with the Error field populated.</returns>
        private AlarmInstanceCreateOrUpdateResponse HandleClearTransition(AlarmInstanceCreateOrUpdateRequest request)
        {
            var cachedInstance = _activeInstanceCache.GetCacheEntry(request.AlarmId);
            if (cachedInstance == null)
            {
                return new AlarmInstanceCreateOrUpdateResponse(request, new Error(ErrorCodes.AlarmInstanceNoActiveInstanceExists));
            }

            // A second Clear for an instance that is already clear is rejected rather than
            // recorded.
            if (cachedInstance.Clear)
            {
                return new AlarmInstanceCreateOrUpdateResponse(request, new Error(ErrorCodes.AlarmInstanceAlreadyClear));
            }

            if (cachedInstance.MostRecentTransition.OccurredAt > request.Transition.OccurredAt)
            {
                // In this case we received a stale (out of order) transition. Reject it.
                return new AlarmInstanceCreateOrUpdateResponse(request, new Error(ErrorCodes.AlarmInstanceStaleTransition));
            }

            // Clear plus acknowledged is the end of an instance's life. The record is marked
            // inactive, its UpdatedAt is refreshed for the retention window, and the cache entry
            // is dropped.
            if (cachedInstance.Acknowledged)
            {
                // If an alarm transitions to the clear condition after having been acknowledged then the alarm will no longer be active
                // and will be refreshed with an updated timestamp value this will ensure the instance is archived properly after the 
                // specified timeframe.
                _alarmInstanceCollection.UpdateOne(BuildAlarmInstanceTransitionUpdateQuery(request.AlarmId),
                                                   BuildAlarmInstanceTransitionUpdate(request.Transition, false, false));

                _activeInstanceCache.RemoveCacheEntry(request.AlarmId);
                PublishInstanceGoingInactiveBroadcast(cachedInstance);
            }
            else
            {
                // A Clear that has not been acknowledged keeps the instance active with Clear set.
                // The Clear branch in Acknowledge later moves it to inactive.
                _alarmInstanceCollection.UpdateOne(BuildAlarmInstanceTransitionUpdateQuery(request.AlarmId),
                                                   BuildAlarmInstanceTransitionUpdate(request.Transition, true, false));

                cachedInstance.UpdateAfterTransition(true, false, new DataObjects.AlarmTransition(request.Transition));
            }

            return new AlarmInstanceCreateOrUpdateResponse(request, cachedInstance.InstanceId);
        }

        /// <summary>
        /// Builds the combined update for one transition on the active record. Clear follows the
        /// transition type. CurrentSeverityLevel always takes the new level. HighestSeverityLevel
        /// only grows, through Max. Example: highest 4 with a new level 2 keeps 4.
        /// </summary>
        private static UpdateDefinition<AlarmInstanceRecord> BuildAlarmInstanceTransitionUpdate(AlarmInstanceMessages.AlarmTransition transition, bool active, bool severityIncreasing)
        {
            var toUpdate = new List<UpdateDefinition<AlarmInstanceRecord>>
                {
                    Builders<AlarmInstanceRecord>.Update.Inc(MongoTransitionCount, 1),
                    Builders<AlarmInstanceRecord>.Update.Set(t => t.Clear, transition.TransitionType == AlarmInstanceMessages.AlarmTransitionType.Clear),
                    BuildAlarmInstanceTransitionPush(transition),
                    Builders<AlarmInstanceRecord>.Update.Set(MongoActive, active),
                    Builders<AlarmInstanceRecord>.Update.Set(t => t.CurrentSeverityLevel, transition.SeverityLevel),
                    Builders<AlarmInstanceRecord>.Update.Max(t => t.HighestSeverityLevel, transition.SeverityLevel),
                };

            // A null condition leaves the stored condition as it was, instead of erasing it.
            if (transition.Condition != null)
            {
                // Just update the condition only if it is not null
                toUpdate.Add(Builders<AlarmInstanceRecord>.Update.Set(t => t.Condition, transition.Condition));
            }

            if (severityIncreasing)
            {
                // If the severity is increasing, remove the current user's acknowledgement. The severity of the alarm has changed, so it likely
                // needs attention again.
                toUpdate.Add(Builders<AlarmInstanceRecord>.Update.Set(t => t.Acknowledged, false));
                // MinValue and null mark "not acknowledged" for AcknowledgedAt and AcknowledgedBy.
                toUpdate.Add(Builders<AlarmInstanceRecord>.Update.Set(t => t.AcknowledgedAt, DateTime.MinValue));
                toUpdate.Add(Builders<AlarmInstanceRecord>.Update.Set(t => t.AcknowledgedBy, null));
            }

            return Builders<AlarmInstanceRecord>.Update.Combine(toUpdate).AddTimestampUpdate();
        }

        private static UpdateDefinition<AlarmInstanceRecord> BuildAlarmInstanceTransitionPush(AlarmInstanceMessages.AlarmTransition transition)
        {
            // The push sorts the whole array newest first, then keeps the first maxTransitions
            // elements. Example: 99 stored plus one new leaves the 99 newest, and the oldest is
            // dropped.
            var maxTransitions =  NumberOfPersistedTransitions - 1;

            // The stored array is ordered by OccurredAt descending, not by arrival order.
            return Builders<AlarmInstanceRecord>.Update.PushEach(
                        MongoTransitions,
                        new List<DataObjects.AlarmTransition> { new DataObjects.AlarmTransition(transition) }, // Make a copy
                        maxTransitions,
                        sort: Builders<DataObjects.AlarmTransition>.Sort.Descending(MongoOccurredAt)).AddTimestampUpdate();
        }

        private static FilterDefinition<AlarmInstanceRecord> BuildAlarmInstanceTransitionUpdateQuery(string alarmId)
        {
            // Only the active record for the alarm is matched. Earlier inactive instances with the
            // same AlarmId are never changed by transitions or acknowledgements.
            return Builders<AlarmInstanceRecord>.Filter.And(
                Builders<AlarmInstanceRecord>.Filter.Eq(MongoAlarmId, alarmId),
                Builders<AlarmInstanceRecord>.Filter.Eq(MongoActive, true));
        }

        /// <summary>
        /// Acknowledges an alarm (adds a note and sets the acknowledged field to true in the data store). 
        /// If user is null or empty and force clear is true, the instance will still be cleared as there is no 
        /// current authenticated user.
        /// </summary>
        /// <param name="request">Request containing the alarm instance ID to acknowledge and a note to add to the instance.</param>
        /// <returns>The instance Id of the acknowledged instance.</returns>
        public AlarmInstanceAcknowledgeResponse Acknowledge(AlarmInstanceAcknowledgeRequest request)
        {
            var error = ValidateAlarmIds(request.AlarmIds);
            if (error != null)
            {
                return new AlarmInstanceAcknowledgeResponse(request, error);
            }

            List<SemaphoreSlim> alarmLocks = null;
            _readerWriterLock.EnterReadLock();
            try
            {
                // Locks are taken in sorted order, so two requests with overlapping ids cannot
                // wait on each other in opposite order.
                alarmLocks = GetAlarmLocks(request.AlarmIds);

                var acknowledgedAlarms = new List<string>();
                var alreadyAcknowledgedAlarms = new List<string>();
                // Ids with no active cached instance are not touched. They are reported back in
                // nonCachedInstances.
                var cacheEntries = _activeInstanceCache.GetCacheEntries(request.AlarmIds, out var nonCachedInstances);
                // A null Notes list gives null here, and AcknowledgeInstance then pushes no notes.
                var alarmNotes = request.Notes?.Select(t => new DataObjects.AlarmNote(t)).ToList();

                foreach (var cacheEntry in cacheEntries)
                {
                    // Without ForceClear, an already acknowledged alarm keeps its original
                    // AcknowledgedBy and AcknowledgedAt.
                    if (cacheEntry.Acknowledged && !request.ForceClear)
                    {
                        // Do not re-acknowledge an already acknowledged alarm (as to not overwrite the acknowledging user).
                        // If the forceClear flag is set to true, that means the acknowledge was processed after an unexpected user-logout, and
                        // we should still process the request, checking the alarm status first.
                        alreadyAcknowledgedAlarms.Add(cacheEntry.AlarmId);
                    }
                    else if (cacheEntry.Clear)
                    {
                        // If the alarm has cleared already, remove it from the active instance cache so it is moved to its permanent instance record.
                        // It doesn't particularly matter whether request.ForceClear is true.
                        // If the user has been logged out, we should remove the user from the record.
                        // If the user has not been logged out, this doesn't really matter because the operation was processed
                        // prior to the transition.
                        error = AcknowledgeInstance(cacheEntry.AlarmId, request.User,
                            active: false,
                            notes: alarmNotes,
                            forcingClear: false,
                            forcedClearTransition: null);

                        if (error != null)
                        {
                            return new AlarmInstanceAcknowledgeResponse(request, error);
                        }

                        acknowledgedAlarms.Add(cacheEntry.AlarmId);
                        // The cache entry is removed only after the database update reported no
                        // error.
                        _activeInstanceCache.RemoveCacheEntry(cacheEntry.AlarmId);

                        PublishInstanceGoingInactiveBroadcast(cacheEntry);
                    }
                    else if (request.ForceClear)
                    {
                        // If the alarm has not cleared and the forceClear flag is set to true, we want to clear the instance by adding a transition
                        // to the instance which will set the instance's "Clear" flag.
                        //
                        // Example: We log out while an alarm is active. Posting an acknowledge request with the forceClear flag set to true
                        // will acknowledge the alarm and add a "forced clear" transition which will clear the alarm, and also remove the active
                        // flag in the instance so it is saved to its permanent record rather than being active.
                        error = AcknowledgeInstance(cacheEntry.AlarmId, request.User,
                            active: false,
                            notes: alarmNotes,
                            forcingClear: true,
                            forcedClearTransition: GenerateForcedClearTransition());

                        if (error != null)
                        {
                            return new AlarmInstanceAcknowledgeResponse(request, error);
                        }

                        acknowledgedAlarms.Add(cacheEntry.AlarmId);
                        _activeInstanceCache.RemoveCacheEntry(cacheEntry.AlarmId);

                        PublishInstanceGoingInactiveBroadcast(cacheEntry);
                    }
                    else
                    {
                        // The alarm is still active. Acknowledge the alarm in the database and in memory.
                        error = AcknowledgeInstance(cacheEntry.AlarmId, request.User,
                            active: true,
                            notes: alarmNotes,
                            forcingClear: false,
                            forcedClearTransition: null);

                        if (error != null)
                        {
                            return new AlarmInstanceAcknowledgeResponse(request, error);
                        }

                        // The in-memory flag is set only after the database write succeeded, so
                        // the cache does not claim an acknowledgement that was not stored.
                        cacheEntry.Acknowledged = true;
                        acknowledgedAlarms.Add(cacheEntry.AlarmId);
                    }
                }

                return new AlarmInstanceAcknowledgeResponse(request,
                                                            acknowledgedAlarms,
                                                            nonCachedInstances,
                                                            alreadyAcknowledgedAlarms);
            }
            finally
            {
                ReleaseAlarmLocks(alarmLocks);
                _readerWriterLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Adds note(s) to the alarm instance in the data store.
        /// </summary>
        /// <param name="request">Request containing the alarm instance Id to add a note to. The notes to add into the instance.</param>
        /// <returns>Returns an empty response if no error.</returns>
        public AlarmInstanceAddNotesResponse AddNotes(AlarmInstanceAddNotesRequest request)
        {
            var error = ValidateInstanceId(request.InstanceId);
            if (error != null)
            {
                return new AlarmInstanceAddNotesResponse(request, error);
            }

            // Notes without a timestamp get the current UTC time. This changes the request's own
            // note objects.
            foreach (var note in request.Notes)
            {
                if (note.CreatedAt == DateTime.MinValue)
                {
                    note.CreatedAt = DateTime.UtcNow;
                }
            }

            var filter = Builders<AlarmInstanceRecord>.Filter.Eq(t => t.Id, request.InstanceId);
            var update = Builders<AlarmInstanceRecord>.Update.PushEach(MongoNotes, request.Notes.Select(t => new DataObjects.AlarmNote(t)));

            try
            {
                // A MatchedCount other than 1 means no record has this id. Any record matches,
                // whether active or inactive.
                if (_alarmInstanceCollection.UpdateOne(filter, update.AddTimestampUpdate()).MatchedCount != 1)
                {
                    return new AlarmInstanceAddNotesResponse(request, new Error(ErrorCodes.AlarmInstanceInstanceNotFound, request.InstanceId));
                }

                return new AlarmInstanceAddNotesResponse(request);
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error(String.Format("Mongo exception occurred while adding notes to an instance: {0}", ex));
                return new AlarmInstanceAddNotesResponse(request, new Error(ErrorCodes.AlarmInstanceDatabaseError));
            }
        }

        /// <summary>
        /// Implementation of the get method. This method communicates with a Mongo database to retrieve a single instance.
        /// </summary>
        /// <param name="request">Request containing the alarm instance Id to retrieve.</param>
        /// <returns>Returns the instance requested.</returns>
        public AlarmInstanceGetResponse Get(AlarmInstanceGetRequest request)
        {
            var error = ValidateInstanceId(request.InstanceId);
            if (error != null)
            {
                return new AlarmInstanceGetResponse(request, error);
            }

            var filter = Builders<AlarmInstanceRecord>.Filter.Eq(t => t.Id, request.InstanceId);
            try
            {
                var instance = _alarmInstanceCollection.Find(filter).FirstOrDefault();
                {
                    if (instance == null)
                    {
                        return new AlarmInstanceGetResponse(request, new Error(ErrorCodes.AlarmInstanceInstanceNotFound, request.InstanceId));
                    }

                    var alarmInstance = instance.ToAlarmInstance();
                    // Template expansion changes only the returned object. The stored DisplayName
                    // and Description keep their templates.
                    ExpandTemplatesForInstance(alarmInstance);

                    return new AlarmInstanceGetResponse(request, alarmInstance);
                }
            }
            catch (MongoException ex)
            {
                _traceLogger.Error(String.Format("Failed to get an instance from the database. Exception: {0}", ex));
                return new AlarmInstanceGetResponse(request, new Error(ErrorCodes.AlarmInstanceDatabaseError));
            }
        }

        /// <summary>
        /// Implementation of the query method. This method communicates with a Mongo database to retrieve instances which match a given query
        ///  with criteria defined in the request.
        /// </summary>
        /// <param name="request">Request containing a query definition and options such as Take and Skip to control the returned result.</param>
        /// <returns>Returns the instances found for the query given with any options applied.</returns>
        public AlarmInstanceQueryResponse Query(AlarmInstanceQueryRequest request)
        {
            var mongoFilter = BuildMongoFilter(request.Filter);
            if (mongoFilter.HasError)
            {
                return new AlarmInstanceQueryResponse(request, mongoFilter.Error);
            }

            var filter = mongoFilter.Result;

            if (request.SubQueries != null)
            {
                var subQueryFilter = BuildSubQueryFilter(filter, request.SubQueries);

                if (subQueryFilter.HasError)
                {
                    return new AlarmInstanceQueryResponse(request, subQueryFilter.Error);
                }

                filter = subQueryFilter.Result;
            }

            try
            {
                List<AlarmInstance> result;
                long instanceCount;
                // A Take of zero or less means "up to MaxTakeCount".
                var take = request.Take <= 0 ? MaxTakeCount : request.Take;
                var cursor = _alarmInstanceCollection.Find(filter);
                // Here every matching record is read into memory, so the cost grows with the whole
                // match set and not with Take.
                if (request.ReturnMostRecentlyOccurredOnly)
                {
                    // If ReturnMostRecentlyOccurredOnly is set true, we must pull all instances from the database which match the given filter,
                    // find the most recent instance for each match, then sort the list according to the request before skip and take are applied.
                    result = GetMostRecentlyOccurred(cursor, request.OrderBy);
                    // The count is the number of distinct AlarmIds and is taken before Skip and
                    // Take. Example: 7 records across 3 alarms with Take 2 give a count of 3 and 2
                    // results.
                    instanceCount = result.Count;
                    result = result.Skip(request.Skip).Take(take).ToList();
                }
                else
                {
                    // Without ReturnMostRecentlyOccurredOnly the order is by UpdatedAt. With it
                    // the order is by OccurredAt.
                    if (request.OrderBy == OrderBy.Ascending)
                    {
                        cursor = cursor.SortBy(t => t.UpdatedAt);
                    }
                    else
                    {
                        cursor = cursor.SortByDescending(t => t.UpdatedAt);
                    }

                    // The total is counted before Skip and Limit are applied, so paging does not
                    // change instanceCount.
                    instanceCount = cursor.Count();
                    result = cursor.Skip(request.Skip).Limit(take).Project(r => r.ToAlarmInstance()).ToList();
                }

                ExpandTemplatesForInstances(result);

                return new AlarmInstanceQueryResponse(request, (int)instanceCount, result);
            }
            catch (MongoException ex)
            {
                _traceLogger.Error(String.Format("Mongo exception occurred while querying instances: {0}", ex));
                return new AlarmInstanceQueryResponse(request, new Error(ErrorCodes.AlarmInstanceDatabaseError));
            }
        }

        /// <summary>
        /// Deletes all instances found with the given AlarmIds.
        /// </summary>
        /// <param name="request">Request containing the AlarmIds to delete.</param>
        /// <returns>Returns an error if one occurred, else an empty response object.</returns>
        public AlarmInstanceDeleteResponse Delete(AlarmInstanceDeleteRequest request)
        {
            // An empty or null id list succeeds without touching the database or taking the write
            // lock.
            if (request.AlarmIds == null || !request.AlarmIds.Any())
            {
                return new AlarmInstanceDeleteResponse(request);
            }

            var error = ValidateAlarmIds(request.AlarmIds);
            if (error != null)
            {
                return new AlarmInstanceDeleteResponse(request, error);
            }

            // The write lock waits for every in-flight read-locked operation, so no transition for
            // these alarms can run between the delete and the cache removal.
            _readerWriterLock.EnterWriteLock();

            try
            {
                _alarmInstanceCollection.DeleteMany(Builders<AlarmInstanceRecord>.Filter.In(MongoAlarmId, request.AlarmIds));
                // The cache is pruned only after DeleteMany returns. If it throws, the catch
                // leaves the cache unchanged.
                _activeInstanceCache.RemoveCacheEntries(request.AlarmIds);

                return new AlarmInstanceDeleteResponse(request);
            }
            catch (MongoException ex)
            {
                _traceLogger.Error(String.Format("Failed to delete instances from the database. Exception: {0}", ex));
                return new AlarmInstanceDeleteResponse(request, new Error(ErrorCodes.AlarmInstanceDatabaseError));
            }
            finally
            {
                ExitWriteLock();
            }
        }

        /// <summary>
        /// Deletes instances (and cache entries) with the given AlarmIds and occurring before the given timestamp.
        /// </summary>
        /// <param name="request">Request containing AlarmIds and OccurredAt.</param>
        /// <returns>Returns an error if one occurred, else an empty response object.</returns>
        public AlarmInstanceDeleteBeforeResponse DeleteBefore(AlarmInstanceDeleteBeforeRequest request)
        {
            if (request.AlarmIds == null || !request.AlarmIds.Any())
            {
                return new AlarmInstanceDeleteBeforeResponse(request);
            }

            var error = ValidateAlarmIds(request.AlarmIds);
            if (error != null)
            {
                return new AlarmInstanceDeleteBeforeResponse(request, error);
            }

            _readerWriterLock.EnterWriteLock();

            try
            {
                // Lt is strict, so an instance whose OccurredAt equals request.OccurredAt is kept.
                _alarmInstanceCollection.DeleteMany(Builders<AlarmInstanceRecord>.Filter.And(
                    Builders<AlarmInstanceRecord>.Filter.In(MongoAlarmId, request.AlarmIds),
                    Builders<AlarmInstanceRecord>.Filter.Lt(MongoOccurredAt, request.OccurredAt)));
                // Cache entries are pruned with the same before-timestamp rule as the database, so
                // an active instance that survives the delete stays cached.
                _activeInstanceCache.RemoveCacheEntriesCreatedBefore(request.AlarmIds, request.OccurredAt);

                return new AlarmInstanceDeleteBeforeResponse(request);
            }
            catch (MongoException ex)
            {
                _traceLogger.Error(String.Format("Failed to delete instances from the database. Exception: {0}", ex));
                return new AlarmInstanceDeleteBeforeResponse(request, new Error(ErrorCodes.AlarmInstanceDatabaseError));
            }
            finally
            {
                ExitWriteLock();
            }
        }

        /// <summary>
        /// Deletes an instance with the given instance ID.
        /// </summary>
        /// <param name="request">Request containing the Alarm Instance's instance ID to delete.</param>
        /// <returns>Returns an error if one occurred, else an empty response object.</returns>
        public AlarmInstanceDeleteByInstanceIdResponse DeleteByInstanceId(AlarmInstanceDeleteByInstanceIdRequest request)
        {
            if (request.InstanceIds == null || !request.InstanceIds.Any())
            {
                return new AlarmInstanceDeleteByInstanceIdResponse(request);
            }

            var error = ValidateInstanceIds(request.InstanceIds);
            if (error != null)
            {
                return new AlarmInstanceDeleteByInstanceIdResponse(request, error);
            }

            _readerWriterLock.EnterWriteLock();

            try
            {
                var filter = Builders<AlarmInstanceRecord>.Filter.In(t => t.Id, request.InstanceIds);

                try
                {
                    _alarmInstanceCollection.DeleteMany(filter);
                    // Instance ids that are not in the cache are ignored by the removal. Only
                    // active instances are cached.
                    _activeInstanceCache.RemoveCacheEntriesByInstanceId(request.InstanceIds);
                }
                catch (MongoException ex)
                {
                    _traceLogger.Error(String.Format("Failed to delete instances from the database. Exception: {0}", ex));
                    return new AlarmInstanceDeleteByInstanceIdResponse(request, new Error(ErrorCodes.AlarmInstanceDatabaseError));
                }

                return new AlarmInstanceDeleteByInstanceIdResponse(request);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        /// <summary>
        /// Adds the instance record counts to the given statistics.
        /// </summary>
        /// <param name="stats">The statistics to add to.</param>
        public void AddStats(Dictionary<string, string> stats)
        {
            // An empty BsonDocument filter matches every record, so this counts the whole
            // collection.
            stats.Add("InstanceRecords", _alarmInstanceCollection.Count(new BsonDocument()).ToString(CultureInfo.CurrentCulture));
            stats.Add("ActiveInstanceRecords", _alarmInstanceCollection.Count(record => record.Active).ToString(CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Cleans up the Instances that are inactive, older than the retention days specified in AlarmInstance.json file.
        /// Instances which are permanently kept are not expired.
        /// </summary>
        public Error ExpireInstances()
        {
            var inactiveRecords = Builders<AlarmInstanceRecord>.Filter.Eq(t => t.Active, false);
            // Example: with 30 retention days, an inactive record last updated 31 days ago is
            // deleted, and one updated 29 days ago is kept.
            var olderThanRetentionRecords = Builders<AlarmInstanceRecord>.Filter.Lt(t => t.UpdatedAt, DateTime.UtcNow.AddDays(-_inactiveInstanceRetentionDays));
            // Records carrying the exemption keyword are never expired, however old.
            var notPermanentRecords = Builders<AlarmInstanceRecord>.Filter.Where(t => !t.Keywords.Contains(AlarmInstanceService.ExpirationExemptionKeyword));

            _readerWriterLock.EnterWriteLock();

            try
            {
                // All three conditions must hold. Active instances are never removed here,
                // whatever their age.
                _alarmInstanceCollection.DeleteMany(inactiveRecords & olderThanRetentionRecords & notPermanentRecords);
                return null;
            }
            catch (MongoException ex)
            {
                _traceLogger.Error(String.Format("Error while trying to expire instances: {0}", ex));
                return new Error(ErrorCodes.AlarmInstanceDatabaseError);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        /// <summary>
        /// Expands the templates for a list of instances.
        /// </summary>
        /// <param name="instances"></param>
        private void ExpandTemplatesForInstances(List<AlarmInstance> instances)
        {
            AddSystemPropertyForInstancesHavingMinionIdProperty(instances);
            ExpandTemplatesForInlineProperties(instances);
        }

        private void AddSystemPropertyForInstancesHavingMinionIdProperty(List<AlarmInstance> instances)
        {
            // Only the last transition's properties are checked, together with the instance's own
            // properties.
            var instancesHavingMinionIdProperty = instances.Where(t =>
                    (t.Properties != null && t.Properties.ContainsKey("minionId")) ||
                    (t.Transitions != null &&
                     t.Transitions.Any() &&
                     t.Transitions.Last().Properties.ContainsKey("minionId"))).ToList();

            if (instancesHavingMinionIdProperty.Any())
            {
                CheckIfSysMgmtIsRunning();
                // If Systems Management is not running, an empty map is used, and
                // GetSystemDisplayString receives no host names.
                var minionIdToHostNameMap = _sysMgmtIsRunning ?
                    SystemsManagementUtilities.GetMinionIdToHostNameMap(_messageService, _traceLogger).Result
                    : new Dictionary<string, string>();

                minionIdToHostNameMap = minionIdToHostNameMap ?? new Dictionary<string, string>();

                foreach (var instance in instancesHavingMinionIdProperty)
                {
                    // Properties is made non-null here. GetMinionIdFromAlarmInstance depends on
                    // this when it falls back to instance.Properties.
                    instance.Properties = instance.Properties ?? new Dictionary<string, string>();
                    // The System property is recalculated on every read and overwrites any stored
                    // value.
                    instance.Properties[SkylineUtilities.HealthMonitoring.Constants.System] = SystemParameterUtilities.GetSystemDisplayString(GetMinionIdFromAlarmInstance(instance), minionIdToHostNameMap);
                }
            }
        }

        /// <summary>
        /// The last transition's minionId wins. The instance's own property is used only when the
        /// transition has none or an empty one.
        /// </summary>
        private static string GetMinionIdFromAlarmInstance(AlarmInstance instance)
        {
            var minionId = string.Empty;

            if (instance.Transitions != null && instance.Transitions.Any())
            {
                instance.Transitions.Last().Properties.TryGetValue("minionId", out minionId);
            }

            if (string.IsNullOrEmpty(minionId))
            {
                instance.Properties.TryGetValue("minionId", out minionId);
            }

            return minionId;
        }

        private void ExpandTemplatesForInlineProperties(List<AlarmInstance> instances)
        {
            foreach (var instance in instances)
            {
                // A copy is made so that merging transition properties does not change
                // instance.Properties.
                var substitutionProperties = new Dictionary<string, string>(instance.Properties);
                OverwritePropertiesFromLastTransition(substitutionProperties, instance);
                UpdateTemplatedProperties(instance, substitutionProperties);
            }
        }

        /// <summary>
        /// For display expansion, values from the last transition override instance properties.
        /// This is the opposite precedence to GetMessageTemplateSubstitutionFields.
        /// </summary>
        private void OverwritePropertiesFromLastTransition(Dictionary<string, string> substitutionProperties, AlarmInstance instance)
        {
            var latestTransition = instance.Transitions.LastOrDefault();
            if (latestTransition == null)
            {
                return;
            }

            foreach (var property in latestTransition.Properties)
            {
                substitutionProperties[property.Key] = property.Value;
            }
        }

        private void UpdateTemplatedProperties(AlarmInstance instance, Dictionary<string, string> substitutionProperties)
        {
            instance.DisplayName = RegexUtility.ExpandTemplatedString(instance.DisplayName, substitutionProperties);
            instance.Description = RegexUtility.ExpandTemplatedString(instance.Description, substitutionProperties);
        }

        /// <summary>
        /// Expands the templatable properties for an instance.
        /// </summary>
        /// <param name="instance"></param>
        private void ExpandTemplatesForInstance(AlarmInstance instance)
        {
            ExpandTemplatesForInstances(new List<AlarmInstance> { instance });
        }
        #endregion IAlarmInstanceStore Interface

        #region helper functions

        private static ResultTuple<FilterDefinition<AlarmInstanceRecord>> BuildMongoFilter(FilterDefinition requestFilter)
        {
            FilterDefinition<AlarmInstanceRecord> filter = Builders<AlarmInstanceRecord>.Filter.Empty;
            Filters options = requestFilter.Filters;
            if (options.HasFlag(Filters.AlarmId))
            {
                var error = ValidateAlarmId(requestFilter.AlarmId);
                if (error != null)
                {
                    return new ResultTuple<FilterDefinition<AlarmInstanceRecord>>(error);
                }

                filter &= Builders<AlarmInstanceRecord>.Filter.Eq(MongoAlarmId, requestFilter.AlarmId);
            }

            if (options.HasFlag(Filters.Channel))
            {
                // A '*' in the channel switches from exact match to a glob converted to a regex.
                if (requestFilter.Channel.Contains("*"))
                {
                    var regex = RegexUtility.GetGlobRegex(requestFilter.Channel);
                    filter &= Builders<AlarmInstanceRecord>.Filter.Regex(record => record.Channel, new BsonRegularExpression(regex));
                }
                else
                {
                    filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.Channel.Equals(requestFilter.Channel));
                }
            }

            if (options.HasFlag(Filters.DisplayName))
            {
                // Case-insensitive substring match on both sides.
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.DisplayName.ToUpperInvariant().Contains(requestFilter.DisplayName.ToUpperInvariant()));
            }

            if (options.HasFlag(Filters.Description))
            {
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.Description.ToUpperInvariant().Contains(requestFilter.Description.ToUpperInvariant()));
            }

            if (options.HasFlag(Filters.Active))
            {
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.Active == requestFilter.Active);
            }

            if (options.HasFlag(Filters.Clear))
            {
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.Clear == requestFilter.Clear);
            }

            if (options.HasFlag(Filters.Acknowledged))
            {
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.Acknowledged == requestFilter.Acknowledged);
            }

            if (options.HasFlag(Filters.AcknowledgedAtMin))
            {
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.AcknowledgedAt >= requestFilter.AcknowledgedAtMin);
            }
            if (options.HasFlag(Filters.AcknowledgedAtMax))
            {
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.AcknowledgedAt <= requestFilter.AcknowledgedAtMax);
            }
            if (options.HasFlag(Filters.OccurredAtMin))
            {
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.OccurredAt >= requestFilter.OccurredAtMin);
            }
            if (options.HasFlag(Filters.OccurredAtMax))
            {
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.OccurredAt <= requestFilter.OccurredAtMax);
            }
            if (options.HasFlag(Filters.CreatedBy))
            {
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.CreatedBy == requestFilter.CreatedBy);
            }
            if (options.HasFlag(Filters.Keywords))
            {
                // All requires every requested keyword to be present. The record may also have
                // other keywords.
                filter &= Builders<AlarmInstanceRecord>.Filter.All("Keywords", requestFilter.Keywords);
            }
            if (options.HasFlag(Filters.Properties))
            {
                // Each requested property adds its own AND clause, so a record must contain every
                // key with exactly that value.
                foreach (var kvp in requestFilter.Properties)
                {
                    filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.Properties.ContainsKey(kvp.Key) && record.Properties[kvp.Key] == kvp.Value);
                }
            }

            if (options.HasFlag(Filters.CurrentSeverityLevelMin))
            {
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.CurrentSeverityLevel >= requestFilter.CurrentSeverityLevelMin);
            }

            if (options.HasFlag(Filters.CurrentSeverityLevelMax))
            {
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.CurrentSeverityLevel <= requestFilter.CurrentSeverityLevelMax);
            }

            if (options.HasFlag(Filters.HighestSeverityLevelMin))
            {
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.HighestSeverityLevel >= requestFilter.HighestSeverityLevelMin);
            }

            if (options.HasFlag(Filters.HighestSeverityLevelMax))
            {
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.HighestSeverityLevel <= requestFilter.HighestSeverityLevelMax);
            }

            if (options.HasFlag(Filters.ResourceType))
            {
                filter &= Builders<AlarmInstanceRecord>.Filter.Where(record => record.ResourceType.Equals(requestFilter.ResourceType));
            }
            // Flags are combined with AND. With no flags set the filter stays Empty and matches
            // every record.
            return new ResultTuple<FilterDefinition<AlarmInstanceRecord>>(filter);
        }

        /// <summary>
        /// The result is master AND (sub1 OR sub2 ...). Example: master Active=true with
        /// sub-queries Clear=true and Acknowledged=false gives active instances that are either
        /// clear or not acknowledged. An empty list returns the master filter unchanged.
        /// </summary>
        private static ResultTuple<FilterDefinition<AlarmInstanceRecord>> BuildSubQueryFilter(FilterDefinition<AlarmInstanceRecord> masterFilter, List<FilterDefinition> subQueries)
        {
            if (subQueries == null || !subQueries.Any())
            {
                return new ResultTuple<FilterDefinition<AlarmInstanceRecord>>(masterFilter);
            }

            var subQueryFilters = new List<FilterDefinition<AlarmInstanceRecord>>();

            foreach (var subQuery in subQueries)
            {
                var subQueryFilterResult = BuildMongoFilter(subQuery);

                if (subQueryFilterResult.HasError)
                {
                    // One invalid sub-query fails the whole query.
                    return new ResultTuple<FilterDefinition<AlarmInstanceRecord>>(subQueryFilterResult.Error);
                }

                subQueryFilters.Add(masterFilter & subQueryFilterResult.Result);
            }

            return new ResultTuple<FilterDefinition<AlarmInstanceRecord>>(Builders<AlarmInstanceRecord>.Filter.Or(subQueryFilters));
        }

        /// <summary>
        /// Keeps one record per AlarmId, the one with the latest OccurredAt.
        /// </summary>
        private static List<AlarmInstance> GetMostRecentlyOccurred(IAsyncCursorSource<AlarmInstanceRecord> cursor, OrderBy orderBy)
        {
            var instanceMap = new Dictionary<string, AlarmInstanceRecord>();

            foreach (var instance in cursor.ToEnumerable())
            {
                AlarmInstanceRecord existingInstance;
                if (instanceMap.TryGetValue(instance.AlarmId, out existingInstance))
                {
                    // The comparison is strict, so when two records tie on OccurredAt the one read
                    // first is kept.
                    if (instance.OccurredAt > existingInstance.OccurredAt)
                    {
                        instanceMap[instance.AlarmId] = instance;
                    }
                }
                else
                {
                    instanceMap[instance.AlarmId] = instance;
                }
            }

            if (orderBy == OrderBy.Ascending)
            {
                return instanceMap.Values.OrderBy(t => t.OccurredAt).Select(t => t.ToAlarmInstance()).ToList();
            }

            return instanceMap.Values.OrderByDescending(t => t.OccurredAt).Select(t => t.ToAlarmInstance()).ToList();
        }

        private static Error ValidateInstanceId(string instanceId)
        {
            if (string.IsNullOrEmpty(instanceId))
            {
                return new Error(ErrorCodes.AlarmInstanceEmptyId);
            }

            ObjectId id;
            // Instance ids must parse as a Mongo ObjectId, a 24-character hex string. Anything
            // else is rejected before a query is built.
            if (!ObjectId.TryParse(instanceId, out id))
            {
                return new Error(ErrorCodes.AlarmInstanceInvalidInstanceId, instanceId);
            }

            return null;
        }

        private static Error ValidateInstanceIds(IEnumerable<string> instanceIds)
        {
            foreach (string instanceId in instanceIds)
            {
                Error error = ValidateInstanceId(instanceId);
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

        private static Error ValidateAlarmIds(IEnumerable<string> alarmIds)
        {
            foreach (string alarmId in alarmIds)
            {
                Error error = ValidateAlarmId(alarmId);
                if (error != null)
                {
                    return error;
                }
            }

            return null;
        }

        private static Error ValidateTransition(AlarmInstanceMessages.AlarmTransition transition)
        {
            if (transition == null)
            {
                return new Error(ErrorCodes.MissingAlarmTransition);
            }

            // A Set needs a severity of 0 or higher. NormalizeTransition later replaces 0 with the
            // default level.
            if ((transition.TransitionType == AlarmInstanceMessages.AlarmTransitionType.Set) && (transition.SeverityLevel < 0))
            {
                return new Error(ErrorCodes.AlarmInstanceInvalidSeverityLevel);
            }

            if (transition.TransitionType == AlarmInstanceMessages.AlarmTransitionType.Clear)
            {
                // A clear transition can have a the severity level that should be used while the alarm is clear.
                // Additionally the condition may cleared.
                if (transition.SeverityLevel > 0 || transition.SeverityLevel < -1)
                {
                    return new Error(ErrorCodes.AlarmInstanceInvalidSeverityLevel);
                }
            }

            return null;
        }

        /// <summary>
        /// Normalizes the alarm transition by copying 
        /// </summary>
        /// <param name="request"></param>
        private void NormalizeTransition(AlarmInstanceCreateOrUpdateRequest request)
        {
            // An empty condition is treated like a missing one and takes the request's condition.
            if (string.IsNullOrEmpty(request.Transition.Condition))
            {
                // Default the transition condition to the request condition, if the transition one is not set.
                request.Transition.Condition = request.Condition;
            }

            request.Transition.OccurredAt = NormalizeTimestamp(request.Transition.OccurredAt);

            if (request.Transition.TransitionType == AlarmInstanceMessages.AlarmTransitionType.Set && request.Transition.SeverityLevel == 0)
            {
                request.Transition.SeverityLevel = AlarmConstants.DefaultSeverityLevel;
            }

            if (request.Transition.TransitionType == AlarmInstanceMessages.AlarmTransitionType.Clear && request.Transition.SeverityLevel == 0)
            {
                request.Transition.SeverityLevel = AlarmConstants.ClearSeverityLevel;
            }

            // Request-level strategy ids are merged into the transition's list, and duplicates are
            // then removed. Example: transition ["a"] and request ["a", "b"] give ["a", "b"]. Both
            // the request and its transition are changed in place.
            request.Transition.NotificationStrategyIds = request.Transition.NotificationStrategyIds ?? new List<string>();
            if (request.NotificationStrategyIds != null)
            {
                request.Transition.NotificationStrategyIds.AddRange(request.NotificationStrategyIds);
            }

            request.Transition.NotificationStrategyIds = request.Transition.NotificationStrategyIds.Distinct().ToList();
        }

        private Error AcknowledgeInstance(string alarmId, string user, bool active, IEnumerable<DataObjects.AlarmNote> notes, bool forcingClear, DataObjects.AlarmTransition forcedClearTransition)
        {
            // Only the active record is updated. If the alarm has no active record, nothing
            // matches.
            var filter = BuildAlarmInstanceTransitionUpdateQuery(alarmId);

            var updates = new List<UpdateDefinition<AlarmInstanceRecord>>
            {
                Builders<AlarmInstanceRecord>.Update.Set(MongoAcknowledgedAt, DateTime.UtcNow),
                Builders<AlarmInstanceRecord>.Update.Set(MongoAcknowledgedBy, user),
                Builders<AlarmInstanceRecord>.Update.Set(MongoAcknowledged, true),
                Builders<AlarmInstanceRecord>.Update.Set(MongoActive, active)
            };

            if (notes != null)
            {
                updates.Add(Builders<AlarmInstanceRecord>.Update.PushEach(MongoNotes, notes));
            }

            if (forcingClear)
            {
                // The forced clear uses the same history cap and the same newest-first ordering as
                // a normal transition push.
                updates.Add(Builders<AlarmInstanceRecord>.Update.PushEach(MongoTransitions, new[] { forcedClearTransition }, NumberOfPersistedTransitions - 1,
                    sort: Builders<DataObjects.AlarmTransition>.Sort.Descending(MongoOccurredAt)));
                updates.Add(Builders<AlarmInstanceRecord>.Update.Set(t => t.Clear, true));
                updates.Add(Builders<AlarmInstanceRecord>.Update.Inc(MongoTransitionCount, 1));
                // Only the current severity is changed. HighestSeverityLevel keeps the peak
                // reached while the alarm was set.
                updates.Add(Builders<AlarmInstanceRecord>.Update.Set(t => t.CurrentSeverityLevel, AlarmConstants.ClearSeverityLevel));
            }

            var update = Builders<AlarmInstanceRecord>.Update.Combine(updates).AddTimestampUpdate();

            try
            {
                _alarmInstanceCollection.UpdateOne(filter, update);
                return null;
            }
            catch (MongoException ex)
            {
                _traceLogger.Error(String.Format("Failed to acknowledge an instance in the database. Exception: {0}", ex));
                return new Error(ErrorCodes.AlarmInstanceDatabaseError);
            }
        }

        private static DataObjects.AlarmTransition GenerateForcedClearTransition()
        {
            // The forced clear is stamped with the current time. Because the history is sorted, it
            // lands at the head as the newest transition.
            return new DataObjects.AlarmTransition(DataObjects.AlarmTransitionType.Clear,
                "Forced clear",
                string.Empty,
                DateTime.UtcNow,
                AlarmConstants.ClearSeverityLevel,
                new Dictionary<string, string>(),
                new List<string>());
        }

        /// <summary>
        /// Builds the substitution fields for notification templates. Instance properties win over
        /// transition properties. The special fields are added only when the caller has not
        /// supplied them, so a supplied value always takes precedence.
        /// </summary>
        private Dictionary<string, string> GetMessageTemplateSubstitutionFields(Dictionary<string, string> instanceProperties, Dictionary<string, string> transitionProperties, string channel, ActiveInstanceCacheEntry cacheEntry)
        {
            instanceProperties = instanceProperties ?? new Dictionary<string, string>();
            transitionProperties = transitionProperties ?? new Dictionary<string, string>();

            //Start with the instance properties
            var allProperties = new Dictionary<string, string>(instanceProperties);
            foreach (var transitionProperty in transitionProperties)
            {
                //Add but don't overwrite the transition properties. Having them in the instance is the canonical way we know unless or until we replace that approach
                if (!allProperties.ContainsKey(transitionProperty.Key))
                {
                    allProperties.Add(transitionProperty.Key, transitionProperty.Value);
                }
            }

            // Add the special properties that represent resource type and the minion id (NOTE: not host name, strip off the "hosts/" portion of the tag)
            if (!allProperties.ContainsKey("minionId"))
            {
                // The minion id is derived from the channel tag path when no property supplies it.
                allProperties.Add("minionId", TagPathUtilities.GetMinionIdFromTagPath(channel));
            }

            if (!allProperties.ContainsKey(AlarmConstants.ServerUrl))
            {
                var serverUrl = GetServerUrl();
                if (serverUrl == null || String.IsNullOrEmpty(serverUrl.ToString()))
                {
                    allProperties.Add(AlarmConstants.ServerUrl, "(link unavailable because the web server is not running)");
                }
                else
                {
                    allProperties.Add(AlarmConstants.ServerUrl, serverUrl.ToString());
                }
            }

            if (!allProperties.ContainsKey(AlarmConstants.AlarmLink))
            {
                // ServerUrl is always present at this point, because the block above adds it when
                // it is missing.
                var serverUrl = allProperties[AlarmConstants.ServerUrl];
                if (serverUrl == "(link unavailable because the web server is not running)")
                {
                    allProperties.Add(AlarmConstants.AlarmLink, "(link unavailable because the web server is not running)");
                }
                else
                {
                    var uri = new Uri(serverUrl);
                    allProperties.Add(AlarmConstants.AlarmLink,
                        new Uri(uri, "/nialarm/v1/instances/" + cacheEntry.InstanceId).ToString()
                    );
                }
            }

            if (!allProperties.ContainsKey(AlarmConstants.AlarmName))
            {
                allProperties.Add(AlarmConstants.AlarmName, cacheEntry.DisplayName);
            }

            if (!allProperties.ContainsKey(AlarmConstants.AlarmOccurredAt))
            {
                // The timestamp is formatted with the current culture and then labelled as UTC.
                allProperties.Add(AlarmConstants.AlarmOccurredAt, cacheEntry.OccurredAt + " (UTC)");
            }

            if (!allProperties.ContainsKey(AlarmConstants.AlarmSeverity))
            {
                allProperties.Add(AlarmConstants.AlarmSeverity, AlarmConstants.GetSeverityDisplayString(cacheEntry.MostRecentTransition.SeverityLevel));
            }

            return allProperties;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Logging the exception")]
        private Uri GetServerUrl() 
        {
            try
            {
                // This blocks on the asynchronous lookup. Any failure, including an invalid URI,
                // is logged at debug level and gives null, which the caller shows as "link
                // unavailable".
                return new Uri(_linkGenerator.GetWebServerBaseUriAsync().Result);
            }
            catch (Exception ex)
            {
                _traceLogger.Log(_traceDebug, "Could not get web server URL. Reason: " + ex.Message);
                return null;
            }
        }

        private Error TriggerNotificationStrategies(List<string> notificationStrategyIds, Dictionary<string, string> instanceProperties, Dictionary<string, string> transitionProperties, string channel, ActiveInstanceCacheEntry cacheEntry)
        {
            var triggerStrategiesRequest = new NotificationApplyNotificationStrategiesRequest(
                    notificationStrategyIds,
                    GetMessageTemplateSubstitutionFields(instanceProperties, transitionProperties, channel, cacheEntry)
                );

            // A null reply is treated as the notification service being unavailable.
            var response = _messageService.PublishSynchronousMessage(triggerStrategiesRequest)?.ToNotificationApplyNotificationStrategiesResponse();
            if (response == null)
            {
                _traceLogger.Error("The notification service did not respond to a request to trigger notification strategies. Is it running and/or installed?");
                return new Error(SkylineErrorCodes.InternalServiceError);
            }

            if (response.HasError)
            {
                var message = string.Format("Error when trying to trigger notification strategies: {0}", response.Error);
                // A missing address group recipient is logged only at debug level, but it is still
                // returned to the caller as an error.
                if (response.Error.Code.Equals(SmtpErrorCodes.GenericAddressGroupRecipientRequired))
                {
                    _traceLogger.Log(_traceDebug, message);
                }
                else
                {
                    _traceLogger.Error(message);
                }

                return response.Error;
            }

            // Strategy ids the notification service did not recognise are reported as one
            // comma-separated error after the other strategies were applied.
            if (response.NotFound != null && response.NotFound.Any())
            {
                return new Error(NotificationErrorCodes.NotificationNotificationStrategyNotFound, string.Join(", ", response.NotFound));
            }

            return null;
        }

        private DateTime NormalizeTimestamp(DateTime timestamp)
        {
            // MinValue stands for "no time given" and becomes the current UTC time.
            if (timestamp == DateTime.MinValue)
            {
                // If no occurred time is sent, default to now.
                return DateTime.UtcNow;
            }

            // If the DateTimeKind is Unspecified, assume it is UTC
            if (timestamp.Kind == DateTimeKind.Unspecified)
            {
                // Unspecified times are relabelled as UTC without shifting the clock value.
                return DateTime.SpecifyKind(timestamp, DateTimeKind.Utc);
            }

            // Otherwise, enforce the database convention that all timestamps are stored in UTC.
            if (timestamp.Kind == DateTimeKind.Local)
            {
                try
                {
                    // Local times are converted so that everything stored is UTC. If the
                    // conversion throws an ArgumentException, the error is logged and
                    // ToUniversalTime is used instead.
                    return TimeZoneInfo.ConvertTimeToUtc(timestamp);
                }
                catch (ArgumentException ex)
                {
                    _traceLogger.Error("Exception while converting a transition's timestamp to UTC: " + ex);
                    return timestamp.ToUniversalTime();
                }
            }

            // If the kind is UTC, don't touch it
            return timestamp;
        }

        private void CheckIfSysMgmtIsRunning()
        {
            // The service is queried only after the current interval has passed. In between, the
            // cached result is reused.
            if (DateTime.UtcNow - _lastTimeSysMgmtWasChecked > _currentSysMgmtServiceCheckInterval)
            {
                _sysMgmtIsRunning = SystemsManagementUtilities.CheckIfSysMgmtIsRunning(_messageService);
                _lastTimeSysMgmtWasChecked = DateTime.UtcNow;
            }

            // The switch to the long interval happens once, the first time a check is made after
            // _switchToLongTermCheckInterval.
            if (_currentSysMgmtServiceCheckInterval == _initialSysMgmtServiceCheckInterval && DateTime.UtcNow >= _switchToLongTermCheckInterval)
            {
                _currentSysMgmtServiceCheckInterval = _longTermSysMgmtServiceCheckInterval;
            }
        }

        private void PublishInstanceGoingInactiveBroadcast(ActiveInstanceCacheEntry cacheEntry)
        {
            try
            {
                // The record is read back from the database after the update, so the broadcast
                // carries the stored state. A database error is only logged and does not fail the
                // operation that caused it.
                var instanceFilter = Builders<AlarmInstanceRecord>.Filter.Eq(t => t.Id, cacheEntry.InstanceId);
                var instanceRecord = _alarmInstanceCollection.Find(instanceFilter).FirstOrDefault();

                if (instanceRecord != null)
                {
                    _messageService.PublishBroadcast(new AlarmInstanceInstanceTransitionedToInactiveBroadcast(instanceRecord.ToAlarmInstance()));
                }
            }
            catch (MongoException ex)
            {
                _traceLogger.Error(string.Format("Unexpected database error: {0}", ex));
            }
        }

        private SemaphoreSlim GetAlarmLock(string id)
        {
            // An empty id gets no lock. ReleaseAlarmLock accepts the resulting null.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            SemaphoreSlim resourceLock;

            lock (_alarmLocks)
            {
                if (!_alarmLocks.TryGetValue(id, out resourceLock))
                {
                    // With a count of 1, the semaphore lets one operation per alarm run at a time.
                    resourceLock = new SemaphoreSlim(initialCount: 1);
                    _alarmLocks[id] = resourceLock;
                }
            }

            // The wait happens outside the dictionary lock, so a long-held alarm does not block
            // lock lookups for other alarms.
            resourceLock.Wait();

            return resourceLock;
        }

        private List<SemaphoreSlim> GetAlarmLocks(IEnumerable<string> alarmIds)
        {
            // Empty ids are skipped, the same way GetAlarmLock skips them.
            alarmIds = alarmIds.Where(t => !string.IsNullOrEmpty(t));

            var alarmLocks = new List<SemaphoreSlim>();

            // The SortedSet removes duplicate ids. Without that, a repeated id would make this
            // thread wait a second time on a semaphore it already holds. It also gives one fixed
            // acquisition order for all callers.
            var lockIds = new SortedSet<string>(alarmIds);
            lock (_alarmLocks)
            {
                foreach (var lockId in lockIds)
                {
                    if (_alarmLocks.TryGetValue(lockId, out var resourceLock))
                    {
                        alarmLocks.Add(resourceLock);
                    }
                    else
                    {
                        resourceLock = new SemaphoreSlim(initialCount: 1);
                        _alarmLocks[lockId] = resourceLock;
                        alarmLocks.Add(resourceLock);
                    }
                }
            }

            // The waits happen in sorted order after the dictionary lock is released.
            foreach (var lockObj in alarmLocks)
            {
                lockObj.Wait();
            }

            return alarmLocks;
        }

        private static void ReleaseAlarmLock(SemaphoreSlim alarmLock)
        {
            alarmLock?.Release();
        }

        private static void ReleaseAlarmLocks(List<SemaphoreSlim> alarmLocks)
        {
            if (alarmLocks != null)
            {
                // Loop in reverse order to unlock
                for (int i = alarmLocks.Count - 1; i >= 0; i--)
                {
                    alarmLocks[i]?.Release();
                }
            }
        }

        private void ExitWriteLock()
        {
            lock (_alarmLocks)
            {
                // This runs under the write lock, and per-alarm semaphores are taken only under
                // the read lock. So no operation holds or waits on one of them while they are
                // disposed.
                foreach (var lockObject in _alarmLocks.Values)
                {
                    lockObject.Dispose();
                }

                // Later operations create fresh semaphores on demand.
                _alarmLocks.Clear();
            }

            // The write lock is released only after the dictionary is emptied, so no reader can
            // pick up a disposed semaphore.
            _readerWriterLock.ExitWriteLock();
        }

        #endregion

        #region IDispose
        /// <summary>
        /// Public implementation of Dispose pattern callable by consumers.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected implementation of Dispose pattern.
        /// </summary>
        /// <param name="disposing">is disposing or not</param>
        protected virtual void Dispose(bool disposing)
        {
            // The _disposed flag makes a second Dispose call do nothing.
            if (disposing && !_disposed)
            {
                _readerWriterLock.Dispose();

                lock (_alarmLocks)
                {
                    foreach (var lockObject in _alarmLocks.Values)
                    {
                        // Disposed semaphores are left in the dictionary. The store must not be
                        // used after Dispose.
                        lockObject.Dispose();
                    }
                }

                _linkGenerator.Dispose();

                // Set disposed flag
                _disposed = true;
            }
        }
        #endregion
    }
}
