/*
 * Tracks the schema version of stored alarm instances in a separate version collection and
 * supplies the steps that bring older data up to the latest version. Each migration is registered
 * under the version it starts from and returns the version it leaves the data at, forming the
 * chain 0 to 1 to 2 to 3, where 3 is LatestVersion. Later migrations assume earlier ones have run,
 * so they must run in that order. On downgrade the instance collection is renamed to a backup
 * instead of being migrated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.Alarms
{
    public class MigrationManager : DataMigrationManager
    {
        private readonly string _instanceCollectionName;
        private readonly string _apiKey;

        private readonly IMongoDatabase _database;
        private readonly IUserServicesFacade _userServices;
        private readonly IMongoCollection<DataVersionModel> _dataVersionCollection;
        private readonly IMongoCollection<BsonDocument> _instanceCollection;
        private readonly Dictionary<int, Func<int>> _migrations;

        public override int LatestVersion
        {
            get
            {
                return 3;
            }
        }

        public MigrationManager(IMongoDatabase database, IUserServicesFacade userServices, string apiKey, string dataVersionCollectionName, string instanceCollectionName)
        {
            _apiKey = apiKey;
            _database = database;
            _userServices = userServices;
            _instanceCollectionName = instanceCollectionName;

            _instanceCollection = _database.GetCollection<BsonDocument>(instanceCollectionName);
            _dataVersionCollection = _database.GetCollection<DataVersionModel>(dataVersionCollectionName);

            _migrations = new Dictionary<int, Func<int>>
            {
                {0, RunMigrationZero},
                {1, RunMigrationOne},
                {2, RunMigrationTwo}
            };
        }


        /// <summary>
        /// Reads every version record and sorts them in memory by Timestamp, so the newest record
        /// wins. An empty collection yields 0, which makes a fresh database start from migration
        /// zero.
        /// </summary>
        public override int GetCurrentVersion()
        {
            var filter = Builders<DataVersionModel>.Filter.Empty;
            var dataVersion = _dataVersionCollection.Find(filter).ToEnumerable().OrderByDescending(t => t.Timestamp).FirstOrDefault();
            if (dataVersion == null)
            {
                return 0;
            }

            return dataVersion.Version;
        }

        /// <summary>
        /// Appends a new record rather than overwriting, so earlier versions stay as history and
        /// GetCurrentVersion picks the latest by timestamp.
        /// </summary>
        public override void UpdateVersion(int version)
        {
            var dataVersion = new DataVersionModel
            {
                Id = ObjectId.GenerateNewId().ToString(),
                Timestamp = DateTime.UtcNow,
                Version = version
            };

            _dataVersionCollection.InsertOne(dataVersion);
        }

        /// <summary>
        /// Returns null when no step starts at the given version, for example 3 or higher.
        /// </summary>
        public override Func<int> GetMigration(int version)
        {
            Func<int> migration;
            return !_migrations.TryGetValue(version, out migration) ? null : migration;
        }

        /// <summary>
        /// After the rename, no collection holds the instance data under its old name. Stamping
        /// LatestVersion then marks the now-missing data as current, so no migrations run on it.
        /// </summary>
        public override void HandleDowngrade()
        {
            BackupCollection(_instanceCollectionName);
            UpdateVersion(LatestVersion);
        }

        private void BackupCollection(string collectionName)
        {
            var filterCollectionExists = Builders<BsonDocument>
                .Filter
                .Eq("name", collectionName);
            // Looks up the collection by name first because renaming a collection that does not
            // exist would throw.
            var oldInstanceCollection = _database.ListCollections(new ListCollectionsOptions { Filter = filterCollectionExists })
                .ToEnumerable();

            var collectionExists = oldInstanceCollection.Any();
            if (!collectionExists) return;

            var backupName = $"{collectionName}_backup_{DateTime.UtcNow}";
            _database.RenameCollection(collectionName, backupName);
        }

        private int RunMigrationZero()
        {
            // Maps numeric Clear values to booleans, with 0 becoming true and 1 becoming false.
            // The second filter cannot catch the values just set to true, because boolean and
            // integer BSON values do not match each other.
            var filterClearTrue = Builders<BsonDocument>.Filter.Eq("Clear", 0);
            var updateClearTrue = Builders<BsonDocument>.Update.Set("Clear", true);
            _instanceCollection.UpdateMany(filterClearTrue, updateClearTrue);

            var filterClearFalse = Builders<BsonDocument>.Filter.Eq("Clear", 1);
            var updateClearFalse = Builders<BsonDocument>.Update.Set("Clear", false);
            _instanceCollection.UpdateMany(filterClearFalse, updateClearFalse);

            return 1;
        }

        private int RunMigrationOne()
        {
            // Depends on migration zero, because only documents whose Clear is a boolean are
            // touched. Every such document gets HighestSeverityLevel 2; cleared ones get
            // CurrentSeverityLevel -1 and uncleared ones 2.
            var warningUpdate = Builders<BsonDocument>.Update.Set("HighestSeverityLevel", 2);

            var filterClearTrue = Builders<BsonDocument>.Filter.Eq("Clear", true);
            var inactiveUpdate = Builders<BsonDocument>.Update.Set("CurrentSeverityLevel", -1);
            _instanceCollection.UpdateMany(filterClearTrue, Builders<BsonDocument>.Update.Combine(warningUpdate, inactiveUpdate));

            var filterClearFalse = Builders<BsonDocument>.Filter.Eq("Clear", false);
            var activeUpdate = Builders<BsonDocument>.Update.Set("CurrentSeverityLevel", 2);
            _instanceCollection.UpdateMany(filterClearFalse, Builders<BsonDocument>.Update.Combine(warningUpdate, activeUpdate));

            return 2;
        }

        private int RunMigrationTwo()
        {
            // The workspace is fetched once and its Id is written to every instance, overwriting
            // any existing Workspace value.
            var globalDefaultWorkspace = _userServices.GetGlobalDefaultWorkspace(_apiKey);
            var globalDefaultWorkspaceId = globalDefaultWorkspace.Id;

            var emptyFilter = Builders<BsonDocument>.Filter.Empty;
            var update = Builders<BsonDocument>.Update.Set("Workspace", globalDefaultWorkspaceId);
            _instanceCollection.UpdateMany(emptyFilter, update);
            return 3;
        }
    }
}
