/*
 * Stores alarm instance records in one MongoDB collection and turns each service operation into a
 * filter plus one combined update. The constructor builds a connection string from configuration,
 * runs the data migration and ensures ascending indexes on AlarmId, UpdatedAt and Active. Updates
 * reach records in one of two ways. ActiveInstance targets the single active instance of an alarm
 * in a workspace. Instance targets one instance by id, limited to the caller's allowed workspaces.
 * UpdateOne stamps UpdatedAt on each update. Apart from GetActiveAlarmInstances, all database
 * calls after construction go through Run, which returns AlarmInstanceDatabaseError instead of
 * throwing on MongoException or TimeoutException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.Alarms.DataObjects;
using NationalInstruments.Skyline.Alarms.Errors;
using NationalInstruments.Skyline.Alarms.Interfaces;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;

namespace NationalInstruments.Skyline.Alarms
{
    /// <summary>
    /// Keeps the alarm instance records in a Mongo database.
    /// </summary>
    public class MongoAlarmDataStore : IAlarmDataStore
    {
        /// <summary>
        /// The migration uses this collection to record which data version the instance collection
        /// has reached.
        /// </summary>
        private const string DataVersionCollectionName = "data_version";
        /// <summary>
        /// The current severity level written when an acknowledgement forces a clear.
        /// </summary>
        private const int ClearSeverityLevel = -1;

        private static readonly FilterDefinitionBuilder<AlarmInstanceRecord> Filter = Builders<AlarmInstanceRecord>.Filter;
        private static readonly UpdateDefinitionBuilder<AlarmInstanceRecord> Update = Builders<AlarmInstanceRecord>.Update;

        private readonly ITraceLogger _traceLogger;
        /// <summary>
        /// How long an inactive instance is kept, measured from its last update, before
        /// ExpireInstances deletes it.
        /// </summary>
        private readonly TimeSpan _inactiveInstanceRetention;
        private readonly IMongoCollection<AlarmInstanceRecord> _collection;

        /// <summary>
        /// Connects to the database named in the configuration section, migrates its data and creates the indexes.
        /// </summary>
        /// <exception cref="SkylineException">The configuration is invalid or the database cannot be reached.</exception>
        public MongoAlarmDataStore(Dictionary<string, string> configSection, IUserServicesFacade userServicesFacade, ITraceLogger traceLogger, TimeSpan inactiveInstanceRetention)
        {
            _traceLogger = traceLogger;
            _inactiveInstanceRetention = inactiveInstanceRetention;

            var host = ConfigurationManagerService.GetValue(configSection, "Mongo.Host", "localhost");
            var port = ConfigurationManagerService.GetValue(configSection, "Mongo.Port", "27018");
            // A configured port of "0" falls back to the same port as the default.
            port = port != "0" ? port : "27018";
            var user = ConfigurationManagerService.GetValue(configSection, "Mongo.User", "nialarms");
            var password = ConfigurationManagerService.GetValue(configSection, "Mongo.Password", "<mongo-password>");
            var db = ConfigurationManagerService.GetValue(configSection, "Mongo.Database", "nialarms");
            // Any empty setting stops construction with InvalidConfiguration before a connection
            // is attempted.
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(port)
                || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)
                || string.IsNullOrEmpty(db))
            {
                _traceLogger.Error("Invalid database configuration. Please check AlarmInstance.json in Config directory");
                throw new SkylineException(new Error(ErrorCodes.InvalidConfiguration));
            }

            // The password is URL-encoded so that characters such as '@' or ':' in it cannot split
            // the connection URI.
            var connectionString = string.Format(CultureInfo.InvariantCulture, "mongodb://{0}:{1}@{2}:{3}/{4}",
                user, WebUtility.UrlEncode(password), host, port, db);
            try
            {
                var settings = MongoClientSettings.FromConnectionString(connectionString);
                // With a 10-second server selection timeout, an unreachable server fails
                // construction with a TimeoutException, which the catch below turns into
                // InvalidConfiguration.
                settings.ServerSelectionTimeout = TimeSpan.FromSeconds(10);
                var database = new MongoClient(settings).GetDatabase(db);
                var collectionName = ConfigurationManagerService.GetValue(configSection, "Mongo.AlarmInstanceCollection", "instances");
                // Migration runs before the collection is opened and indexed, so the indexes are
                // built over migrated data.
                new MigrationManager(database, userServicesFacade, null, DataVersionCollectionName, collectionName).Migrate();

                _collection = database.GetCollection<AlarmInstanceRecord>(collectionName);
                // MongoDB treats creating an index that already exists with the same keys as a
                // no-op, so this step can repeat on every start.
                _collection.Indexes.CreateMany(new[] { "AlarmId", "UpdatedAt", "Active" }.Select(field =>
                    new CreateIndexModel<AlarmInstanceRecord>(Builders<AlarmInstanceRecord>.IndexKeys.Ascending(field))));
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error("Could not connect to the alarm instance database: " + ex);
                throw new SkylineException(new Error(ErrorCodes.InvalidConfiguration, ex.Message));
            }
        }

        /// <summary>
        /// Works only on the active instance of the alarm. It returns null whether or not an
        /// instance matched, because the match result of UpdateOne is not checked.
        /// </summary>
        public Error AcknowledgeInstance(AlarmIdInWorkspace alarmId, string user, bool active, IEnumerable<DataObjects.AlarmNote> notes, bool forcingClear, DataObjects.AlarmTransition forcedClearTransition)
        {
            var updates = new List<UpdateDefinition<AlarmInstanceRecord>>
            {
                Update.Set(r => r.AcknowledgedAt, DateTime.UtcNow),
                Update.Set(r => r.AcknowledgedBy, user),
                Update.Set(r => r.Acknowledged, true),
                Update.Set(r => r.Active, active)
            };
            // Null notes leave the Notes array untouched; otherwise each note is appended in
            // order.
            if (notes != null)
            {
                updates.Add(Update.PushEach(r => r.Notes, notes));
            }

            // A forced clear records the clear transition in the same update as the
            // acknowledgement. MongoDB applies an update to one document atomically, so readers
            // never see one change without the other.
            if (forcingClear)
            {
                updates.Add(PushTransition(forcedClearTransition));
                updates.Add(Update.Set(r => r.Clear, true));
                updates.Add(Update.Inc(r => r.TransitionCount, 1));
                updates.Add(Update.Set(r => r.CurrentSeverityLevel, ClearSeverityLevel));
            }

            return Run(() =>
            {
                UpdateOne(ActiveInstance(alarmId), updates);
                return null;
            });
        }

        /// <summary>
        /// Returns InstanceNotFound both when the id does not exist and when the instance's
        /// workspace is outside the allowed resources.
        /// </summary>
        public Error AddNotes(string instanceId, IEnumerable<DataObjects.AlarmNote> notes, IEnumerable<ResourceId> allowedResources)
        {
            return Run(() => UpdateOne(Instance(instanceId, allowedResources), new List<UpdateDefinition<AlarmInstanceRecord>> { Update.PushEach(r => r.Notes, notes) })
                ? null
                : new Error(ErrorCodes.AlarmInstanceInstanceNotFound, instanceId));
        }

        public Error Delete(IEnumerable<string> alarmIds, string workspaceId)
        {
            // Removes every instance, active or inactive, of the listed alarms in one workspace.
            // An empty alarmIds list matches nothing.
            return DeleteMany(Filter.In(r => r.AlarmId, alarmIds) & Filter.Eq(r => r.Workspace, workspaceId));
        }

        public Error DeleteBefore(IEnumerable<string> alarmIds, string workspaceId, DateTime occurredAt)
        {
            // The comparison is strict, so an instance that occurred exactly at occurredAt is
            // kept.
            return DeleteMany(Filter.In(r => r.AlarmId, alarmIds) & Filter.Eq(r => r.Workspace, workspaceId) & Filter.Lt(r => r.OccurredAt, occurredAt));
        }

        public Error DeleteByInstanceId(string instanceId, IEnumerable<ResourceId> allowedResources)
        {
            return Run(() => _collection.DeleteOne(Instance(instanceId, allowedResources)).DeletedCount > 0
                ? null
                : new Error(ErrorCodes.AlarmInstanceInstanceNotFound, instanceId));
        }

        public Error ExpireInstances()
        {
            // Deletes inactive instances whose UpdatedAt is older than now minus the retention;
            // for example, with 30 days, an instance last updated 31 days ago goes. AnyNe is a $ne
            // on the Keywords array, which matches only records where no keyword equals the
            // exemption keyword, so exempt instances are kept.
            return DeleteMany(Filter.Eq(r => r.Active, false)
                & Filter.Lt(r => r.UpdatedAt, DateTime.UtcNow - _inactiveInstanceRetention)
                & Filter.AnyNe(r => r.Keywords, AlarmInstanceService.ExpirationExemptionKeyword));
        }

        public ResultTuple<AlarmInstanceRecord> Get(string instanceId, IEnumerable<ResourceId> allowedResources)
        {
            return Run(() =>
            {
                var record = _collection.Find(Instance(instanceId, allowedResources)).FirstOrDefault();
                return record == null
                    ? new ResultTuple<AlarmInstanceRecord>(new Error(ErrorCodes.AlarmInstanceInstanceNotFound, instanceId))
                    : new ResultTuple<AlarmInstanceRecord>(record);
            }, error => new ResultTuple<AlarmInstanceRecord>(error));
        }

        /// <summary>
        /// This call is not wrapped in Run, so database exceptions reach the caller.
        /// </summary>
        public IEnumerable<AlarmInstanceRecord> GetActiveAlarmInstances()
        {
            return _collection.Find(Filter.Eq(r => r.Active, true)).ToList();
        }

        public Error InsertInstance(AlarmInstanceRecord instance)
        {
            return Run(() =>
            {
                _collection.InsertOne(instance);
                return null;
            });
        }

        /// <summary>
        /// Each sub-query is ANDed with the main filter, and the results are ORed. For example,
        /// main {Active} with sub-queries [{AlarmId a}, {AlarmId b}] gives (Active and a) or
        /// (Active and b). The workspace restriction is then ANDed onto the whole.
        /// </summary>
        public ResultTuple<List<AlarmInstanceMessages.AlarmInstance>> Query(AlarmInstanceMessages.FilterDefinition filter, List<AlarmInstanceMessages.FilterDefinition> subQueries, int skip, int take, OrderBy orderBy, bool returnMostRecentlyOccurredOnly, IEnumerable<ResourceId> allowedResources, out int totalCount)
        {
            var mainFilter = BuildFilter(filter);
            var mongoFilter = subQueries?.Count > 0 ? Filter.Or(subQueries.Select(subQuery => mainFilter & BuildFilter(subQuery)).ToList()) : mainFilter;
            mongoFilter &= InResources(allowedResources);

            // The count is kept in a local because an out parameter cannot be assigned inside a
            // lambda. If the database fails before counting, totalCount stays 0.
            var count = 0;
            var result = Run(() =>
            {
                var find = _collection.Find(mongoFilter);
                List<AlarmInstanceRecord> records;
                if (returnMostRecentlyOccurredOnly)
                {
                    // Keep the most recently occurred instance of each alarm, then order and page them here.
                    var latest = find.ToList().GroupBy(r => (r.AlarmId, r.Workspace)).Select(g => g.MaxBy(r => r.OccurredAt));
                    // This branch orders by OccurredAt; the other branch orders by UpdatedAt.
                    records = (orderBy == OrderBy.Ascending ? latest.OrderBy(r => r.OccurredAt) : latest.OrderByDescending(r => r.OccurredAt)).ToList();
                    // The total is the number of (AlarmId, Workspace) groups before paging. For
                    // example, three instances of alarm A and one of alarm B give a count of 2.
                    count = records.Count;
                    records = records.Skip(skip).Take(take).ToList();
                }
                else
                {
                    // The total comes from a separate count of all matches, so it ignores paging.
                    // For example, 120 matches with skip 100 and take 50 give a count of 120 and
                    // 20 records.
                    count = (int)_collection.CountDocuments(mongoFilter);
                    find = orderBy == OrderBy.Ascending ? find.SortBy(r => r.UpdatedAt) : find.SortByDescending(r => r.UpdatedAt);
                    records = find.Skip(skip).Limit(take).ToList();
                }

                return new ResultTuple<List<AlarmInstanceMessages.AlarmInstance>>(records.Select(r => r.ToAlarmInstance()).ToList());
            }, error => new ResultTuple<List<AlarmInstanceMessages.AlarmInstance>>(error));
            totalCount = count;
            return result;
        }

        /// <summary>
        /// Updates the active instance of the alarm. Clear becomes true only for a Clear
        /// transition. $max keeps the larger HighestSeverityLevel; for example, highest 3 with a
        /// new level of 1 keeps 3 and sets the current level to 1.
        /// </summary>
        public Error TransitionInstance(AlarmIdInWorkspace alarmId, DataObjects.AlarmTransition transition, bool stillActive, bool severityIncreasing)
        {
            var updates = new List<UpdateDefinition<AlarmInstanceRecord>>
            {
                Update.Inc(r => r.TransitionCount, 1),
                Update.Set(r => r.Clear, transition.TransitionType == DataObjects.AlarmTransitionType.Clear),
                PushTransition(transition),
                Update.Set(r => r.Active, stillActive),
                Update.Set(r => r.CurrentSeverityLevel, transition.SeverityLevel),
                Update.Max(r => r.HighestSeverityLevel, transition.SeverityLevel)
            };
            // A null condition keeps the stored one.
            if (transition.Condition != null)
            {
                updates.Add(Update.Set(r => r.Condition, transition.Condition));
            }

            if (severityIncreasing)
            {
                // A more severe alarm needs attention again, so the acknowledgement is removed.
                updates.Add(Update.Set(r => r.Acknowledged, false));
                updates.Add(Update.Set(r => r.AcknowledgedAt, DateTime.MinValue));
                updates.Add(Update.Set(r => r.AcknowledgedBy, null));
            }

            // As in AcknowledgeInstance, a missing active instance still returns null.
            return Run(() =>
            {
                UpdateOne(ActiveInstance(alarmId), updates);
                return null;
            });
        }

        // Transitions are kept newest first and capped; the creating transition is kept apart in the record.
        private static UpdateDefinition<AlarmInstanceRecord> PushTransition(DataObjects.AlarmTransition transition)
        {
            // After the push, the array is sorted by OccurredAt with the newest first and trimmed
            // to the first NumberOfPersistedTransitions - 1 entries. A transition arriving late
            // with an older time is sorted into place and may be the one dropped.
            return Update.PushEach(r => r.Transitions, new[] { transition }, InternalAlarmConstants.NumberOfPersistedTransitions - 1,
                sort: Builders<DataObjects.AlarmTransition>.Sort.Descending(t => t.OccurredAt));
        }

        private static FilterDefinition<AlarmInstanceRecord> ActiveInstance(AlarmIdInWorkspace alarmId)
        {
            // If more than one record matched, UpdateOne would change only the first.
            return Filter.Eq(r => r.AlarmId, alarmId.AlarmId) & Filter.Eq(r => r.Workspace, alarmId.WorkspaceId) & Filter.Eq(r => r.Active, true);
        }

        private static FilterDefinition<AlarmInstanceRecord> Instance(string instanceId, IEnumerable<ResourceId> allowedResources)
        {
            // Combining the id with the workspace restriction makes an instance in a disallowed
            // workspace look the same as a missing one.
            return Filter.Eq(r => r.Id, instanceId) & InResources(allowedResources);
        }

        // No resources given, or a resource in every workspace, means no restriction.
        private static FilterDefinition<AlarmInstanceRecord> InResources(IEnumerable<ResourceId> allowedResources)
        {
            if (allowedResources == null || allowedResources.Any(r => r.Workspace == "*"))
            {
                return Filter.Empty;
            }

            // An empty, non-null list gives an In with no values, which matches no record.
            return Filter.In(r => r.Workspace, allowedResources.Select(r => r.Workspace));
        }

        /// <summary>
        /// Each set flag adds one AND clause that reads the matching field of the definition. A
        /// null definition, or one with no flags, gives the empty filter, which matches every
        /// record.
        /// </summary>
        private static FilterDefinition<AlarmInstanceRecord> BuildFilter(AlarmInstanceMessages.FilterDefinition definition)
        {
            var filter = Filter.Empty;
            var options = definition?.Filters ?? Filters.None;
            if (options.HasFlag(Filters.AlarmId))
            {
                filter &= Filter.Eq(r => r.AlarmId, definition.AlarmId);
            }

            if (options.HasFlag(Filters.Channel))
            {
                // A channel containing '*' is matched as a glob through a regular expression; any
                // other channel must match exactly.
                filter &= definition.Channel.Contains('*')
                    ? Filter.Regex(r => r.Channel, new BsonRegularExpression(RegexUtility.GetGlobRegex(definition.Channel)))
                    : Filter.Eq(r => r.Channel, definition.Channel);
            }

            if (options.HasFlag(Filters.DisplayName))
            {
                // The text is escaped and matched case-insensitively anywhere in the field; for
                // example, "pump" matches "Main Pump 2".
                filter &= Filter.Regex(r => r.DisplayName, new BsonRegularExpression(Regex.Escape(definition.DisplayName), "i"));
            }

            if (options.HasFlag(Filters.Description))
            {
                filter &= Filter.Regex(r => r.Description, new BsonRegularExpression(Regex.Escape(definition.Description), "i"));
            }

            if (options.HasFlag(Filters.Active))
            {
                filter &= Filter.Eq(r => r.Active, definition.Active);
            }

            if (options.HasFlag(Filters.Clear))
            {
                filter &= Filter.Eq(r => r.Clear, definition.Clear);
            }

            if (options.HasFlag(Filters.Acknowledged))
            {
                filter &= Filter.Eq(r => r.Acknowledged, definition.Acknowledged);
            }

            if (options.HasFlag(Filters.AcknowledgedAtMin))
            {
                // Both ends of each date and severity range are inclusive.
                filter &= Filter.Gte(r => r.AcknowledgedAt, definition.AcknowledgedAtMin);
            }

            if (options.HasFlag(Filters.AcknowledgedAtMax))
            {
                filter &= Filter.Lte(r => r.AcknowledgedAt, definition.AcknowledgedAtMax);
            }

            if (options.HasFlag(Filters.OccurredAtMin))
            {
                filter &= Filter.Gte(r => r.OccurredAt, definition.OccurredAtMin);
            }

            if (options.HasFlag(Filters.OccurredAtMax))
            {
                filter &= Filter.Lte(r => r.OccurredAt, definition.OccurredAtMax);
            }

            if (options.HasFlag(Filters.CurrentSeverityLevelMin))
            {
                filter &= Filter.Gte(r => r.CurrentSeverityLevel, definition.CurrentSeverityLevelMin);
            }

            if (options.HasFlag(Filters.CurrentSeverityLevelMax))
            {
                filter &= Filter.Lte(r => r.CurrentSeverityLevel, definition.CurrentSeverityLevelMax);
            }

            if (options.HasFlag(Filters.HighestSeverityLevelMin))
            {
                filter &= Filter.Gte(r => r.HighestSeverityLevel, definition.HighestSeverityLevelMin);
            }

            if (options.HasFlag(Filters.HighestSeverityLevelMax))
            {
                filter &= Filter.Lte(r => r.HighestSeverityLevel, definition.HighestSeverityLevelMax);
            }

            if (options.HasFlag(Filters.CreatedBy))
            {
                filter &= Filter.Eq(r => r.CreatedBy, definition.CreatedBy);
            }

            if (options.HasFlag(Filters.ResourceType))
            {
                filter &= Filter.Eq(r => r.ResourceType, definition.ResourceType);
            }

            if (options.HasFlag(Filters.Keywords))
            {
                // A record must carry every listed keyword, and it may carry others.
                filter &= Filter.All(r => r.Keywords, definition.Keywords);
            }

            if (options.HasFlag(Filters.Properties))
            {
                foreach (var property in definition.Properties)
                {
                    // Each property is matched by its dotted path inside the Properties
                    // subdocument, and all listed properties must match.
                    filter &= Filter.Eq("Properties." + property.Key, property.Value);
                }
            }

            if (options.HasFlag(Filters.Workspaces))
            {
                // In Query this is ANDed with the allowed-resources filter, so a workspace must
                // pass both.
                filter &= Filter.In(r => r.Workspace, definition.Workspaces);
            }

            return filter;
        }

        /// <summary>
        /// Adds the UpdatedAt stamp to the caller's list and sends all updates as one combined
        /// update. It returns true when a document matched, even if no value changed.
        /// </summary>
        private bool UpdateOne(FilterDefinition<AlarmInstanceRecord> filter, List<UpdateDefinition<AlarmInstanceRecord>> updates)
        {
            // ExpireInstances and the UpdatedAt ordering in Query both depend on this stamp.
            updates.Add(Update.Set(r => r.UpdatedAt, DateTime.UtcNow));
            return _collection.UpdateOne(filter, Update.Combine(updates)).MatchedCount > 0;
        }

        private Error DeleteMany(FilterDefinition<AlarmInstanceRecord> filter)
        {
            return Run(() =>
            {
                // Deleting zero documents counts as success.
                _collection.DeleteMany(filter);
                return null;
            });
        }

        private Error Run(Func<Error> operation)
        {
            return Run(operation, error => error);
        }

        /// <summary>
        /// Only MongoException and TimeoutException are caught, and other exceptions propagate. The
        /// full exception is logged, and the caller gets a generic database error without the
        /// exception text.
        /// </summary>
        private T Run<T>(Func<T> operation, Func<Error, T> onError)
        {
            try
            {
                return operation();
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error("Alarm instance database error: " + ex);
                return onError(new Error(ErrorCodes.AlarmInstanceDatabaseError));
            }
        }
    }
}
