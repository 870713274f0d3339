using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.Alarms;
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.Alarms.Errors;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;
using NationalInstruments.Web.ServerConfiguration.Utilities;
using Xunit;
using AlarmService = NationalInstruments.Skyline.Alarms.AlarmInstanceService;

namespace AlarmInstanceService.Tests
{
    /// <summary>
    /// Start-up (configuration, data migration, active-instance cache), notifications and broadcasts.
    /// </summary>
    [Collection("service")]
    public class LifecycleTests : ServiceTestBase
    {
        private static readonly FilterDefinition<BsonDocument> All = FilterDefinition<BsonDocument>.Empty;

        public LifecycleTests(ServiceFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void Restart_LoadsTheActiveInstancesAndKeepsTheDataVersion()
        {
            var alarmId = NewId();
            var strategy = NewId("strategy");
            var extra = new { notificationStrategyIds = new[] { strategy } };
            var id = Set(alarmId, 3, At(1), extra);

            Fixture.Restart();
            var stale = Transition(alarmId, "CLEAR", 0, At(0));
            var lower = Transition(alarmId, "SET", 2, At(2), extra);
            var cleared = Transition(alarmId, "CLEAR", 0, At(3));

            Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
            Assert.Equal(id, (string)Json(lower)["instanceId"]);
            Assert.Equal(id, (string)Json(cleared)["instanceId"]);
            // the loaded cache knows the highest severity: the lower SET notifies no one
            Assert.Single(Notifications(strategy));
            var versions = Fixture.Mongo.GetDatabase("nialarms").GetCollection<BsonDocument>("data_version").Find(All).ToList();
            Assert.Equal(new[] { 1, 2, 3 }, versions.Select(v => v["Version"].AsInt32));
        }

        /// <summary>
        /// Disposing the service while create-or-update requests stream in: it must return (the race is tried a few times).
        /// </summary>
        [Fact]
        public void Dispose_WhileCreateOrUpdatesAreQueued_Returns()
        {
            for (var attempt = 0; attempt < 10; attempt++)
            {
                var service = new AlarmService(new ManualResetEvent(false));
                for (var i = 0; i < 50; i++)
                {
                    var request = new AlarmInstanceCreateOrUpdateRequest(new AlarmTransition { TransitionType = AlarmTransitionType.Set, OccurredAt = At(1) },
                        NewId(), null, null, null, null, null, null, null, null, null, null);
                    request.Header.ApiKey = Admin;
                    MessageService.Default.Publish(request);
                }

                var returned = System.Threading.Tasks.Task.Run(service.Dispose).Wait(TimeSpan.FromSeconds(20));

                if (!returned)
                {
                    // a service whose Dispose hangs keeps its bus subscriptions: a newer service takes them over
                    Fixture.Restart();
                }
                Assert.True(returned, "Dispose did not return.");
            }
        }

        private static NotificationApplyNotificationStrategiesRequest[] Notifications(string strategy)
        {
            lock (NotificationService.ReceivedRequests)
            {
                return NotificationService.ReceivedRequests.Where(r => r.NotificationStrategyIds.Contains(strategy)).ToArray();
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("{'AlarmInstance':{'Mongo.Host':'127.0.0.1','Mongo.Port':'{port}','Mongo.Password':'wrong'}}")]
        public void Start_WithoutAUsableConfiguration_FailsWithInvalidConfiguration(string config)
        {
            var dir = Directory.CreateTempSubdirectory("alarm-config-").FullName;
            if (config != null)
            {
                File.WriteAllText(Path.Combine(dir, "AlarmInstance.json"), config.Replace("{port}", Fixture.Port.ToString()));
            }
            var shutdown = new ManualResetEvent(false);
            Environment.SetEnvironmentVariable("SKYLINE_CONFIG_DIR", dir);
            try
            {
                using var service = new AlarmService(shutdown);

                Assert.Equal(ErrorCodes.InvalidConfiguration, service.ConfigurationError?.Code);
                Assert.True(shutdown.WaitOne(0));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SKYLINE_CONFIG_DIR", Fixture.ConfigDir);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void NewOrMoreSevereSet_AppliesTheNotificationStrategies()
        {
            var alarmId = NewId();
            var strategy = NewId("strategy");
            var extra = new { channel = "minion1.tank1.level", displayName = "Tank 1 level", notificationStrategyIds = new[] { strategy }, properties = new { tank = "1" } };
            WebServerLinkGenerator.WebServerBaseUri = "http://localhost:5080/";
            try
            {
                var id = Set(alarmId, 3, At(1), extra);
                Set(alarmId, 2, At(2), extra);
                Set(alarmId, 4, At(3), extra);

                var received = Notifications(strategy);
                Assert.Equal(2, received.Length);
                var fields = received[0].TemplateFields;
                Assert.Equal("http://localhost:5080/#alarmsnotifications/active/" + id, fields["alarm_link"]);
                Assert.Equal("Tank 1 level", fields["alarm_name"]);
                Assert.StartsWith(TimeZoneInfo.ConvertTimeFromUtc(At(1), TimeZoneInfo.Local).ToString("F", CultureInfo.CurrentCulture), fields["alarm_occurred_at"]);
                Assert.Equal("High", fields["alarm_severity"]);
                Assert.Equal("http://localhost:5080/", fields["server_url"]);
                Assert.Equal("minion1", fields["minionId"]);
                Assert.Equal("1", fields["tank"]);
                Assert.Equal("Critical", received[1].TemplateFields["alarm_severity"]);
            }
            finally
            {
                WebServerLinkGenerator.WebServerBaseUri = null;
            }
        }

        [Fact]
        public void CreatedAndGoneInactive_AreBroadcast()
        {
            var alarmId = NewId();
            var created = new BlockingCollection<AlarmInstance>();
            var inactive = new BlockingCollection<AlarmInstance>();
            using var createdSubscriber = MessageService.Default.Subscribe(nameof(AlarmInstanceActiveInstanceCreatedBroadcast),
                m => created.Add(m.ToMessage<AlarmInstanceActiveInstanceCreatedBroadcast>().Instance));
            using var inactiveSubscriber = MessageService.Default.Subscribe(nameof(AlarmInstanceInstanceTransitionedToInactiveBroadcast),
                m => inactive.Add(m.ToMessage<AlarmInstanceInstanceTransitionedToInactiveBroadcast>().Instance));

            var id = Set(alarmId, 2, At(1));
            Acknowledge(alarmId);
            Clear(alarmId, At(2));

            var createdInstance = Next(created, alarmId);
            Assert.Equal(id, createdInstance.InstanceId);
            Assert.True(createdInstance.Active);
            var goneInstance = Next(inactive, alarmId);
            Assert.Equal(id, goneInstance.InstanceId);
            Assert.False(goneInstance.Active);
            Assert.True(goneInstance.Clear);
        }

        private static AlarmInstance Next(BlockingCollection<AlarmInstance> broadcasts, string alarmId)
        {
            while (broadcasts.TryTake(out var instance, TimeSpan.FromSeconds(10)))
            {
                if (instance.AlarmId == alarmId)
                {
                    return instance;
                }
            }
            throw new Xunit.Sdk.XunitException("No broadcast for " + alarmId);
        }

        private IMongoDatabase NewDatabase() => Fixture.Mongo.GetDatabase("migration_" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void Migrate_BringsLegacyDocumentsToVersion3()
        {
            var database = NewDatabase();
            var instances = database.GetCollection<BsonDocument>("instances");
            instances.InsertMany(new[] { new BsonDocument { { "AlarmId", "cleared" }, { "Clear", 0 } }, new BsonDocument { { "AlarmId", "set" }, { "Clear", 1 } } });
            var manager = new MigrationManager(database, new UserServicesFacade(), null, "data_version", "instances");

            manager.Migrate();

            var docs = instances.Find(All).ToList().ToDictionary(d => d["AlarmId"].AsString);
            Assert.True(docs["cleared"]["Clear"].AsBoolean);
            Assert.Equal(-1, docs["cleared"]["CurrentSeverityLevel"].AsInt32);
            Assert.False(docs["set"]["Clear"].AsBoolean);
            Assert.Equal(2, docs["set"]["CurrentSeverityLevel"].AsInt32);
            Assert.All(docs.Values, d => Assert.Equal(2, d["HighestSeverityLevel"].AsInt32));
            Assert.All(docs.Values, d => Assert.Equal("ws-default", d["Workspace"].AsString));
            Assert.Equal(3, manager.GetCurrentVersion());
        }

        [Fact]
        public void Migrate_FromANewerVersion_BacksUpTheInstances()
        {
            var database = NewDatabase();
            database.GetCollection<BsonDocument>("instances").InsertOne(new BsonDocument("AlarmId", "future"));
            database.GetCollection<BsonDocument>("data_version").InsertOne(new BsonDocument { { "_id", "v4" }, { "Timestamp", DateTime.UtcNow.AddMinutes(-1) }, { "Version", 4 } });
            var manager = new MigrationManager(database, new UserServicesFacade(), null, "data_version", "instances");

            manager.Migrate();

            var names = database.ListCollectionNames().ToList();
            Assert.DoesNotContain("instances", names);
            var backup = Assert.Single(names, n => n.StartsWith("instances_backup_"));
            Assert.Equal("future", database.GetCollection<BsonDocument>(backup).Find(All).Single()["AlarmId"].AsString);
            Assert.Equal(3, manager.GetCurrentVersion());
        }
    }
}
