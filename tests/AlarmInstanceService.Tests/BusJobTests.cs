/*
 * Drives the alarm instance service through its message-bus requests, checking each reply and then
 * checking stored state with ServiceTestBase helpers such as GetStatus. All classes in the
 * "service" xUnit collection share one ServiceFixture and run one after another. Each test
 * therefore works on fresh alarm ids from NewId, so instances left by other tests never match its
 * requests. Besides a full round trip, it covers refused requests (no transition, an unknown API
 * key, service stats), the three delete requests, and instance expiration started either by a
 * direct request or by a timer callback token.
 */
using System;
using System.Collections.Generic;
using System.Net;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.Alarms.Errors;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using Xunit;

namespace AlarmInstanceService.Tests
{
    /// <summary>
    /// The message-bus jobs: the alarm instance requests, expiration and service stats.
    /// </summary>
    [Collection("service")]
    public class BusJobTests : ServiceTestBase
    {
        /// <summary>
        /// The fixture comes from the "service" collection, so this class shares its service and
        /// database with the other classes in that collection.
        /// </summary>
        public BusJobTests(ServiceFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// The display name template "Bus {p}" together with the property p = "v" is what lets the
        /// round-trip test expect the display name "Bus v". The transition is passed through
        /// unchanged, so a null one reaches the service as a request without a transition.
        /// </summary>
        private static AlarmInstanceCreateOrUpdateRequest CreateRequest(string alarmId, AlarmTransition transition) =>
            new AlarmInstanceCreateOrUpdateRequest(transition, alarmId, "bus", null, "minion1.bus", "rt", "cond", "Bus {p}", "desc",
                new Dictionary<string, string> { { "p", "v" } }, null, null);

        [Fact]
        public void CreateGetAddNotesAcknowledgeQuery_OverTheBus()
        {
            var alarmId = NewId();

            // The requests run in order on one alarm: a SET at severity 3, a note added by
            // instance id, an acknowledgement by alarm id, then a get and a query, so the get must
            // reflect all three changes.
            var created = Bus<AlarmInstanceCreateOrUpdateResponse>(CreateRequest(alarmId, new AlarmTransition { TransitionType = AlarmTransitionType.Set, SeverityLevel = 3, OccurredAt = At(1) }));
            var notes = Bus<AlarmInstanceAddNotesResponse>(new AlarmInstanceAddNotesRequest(created.InstanceId, new List<AlarmNote> { new AlarmNote { Note = "bus note", User = "bus-user" } }));
            var acknowledged = Bus<AlarmInstanceAcknowledgeResponse>(new AlarmInstanceAcknowledgeRequest(new List<string> { alarmId }, false, null, "bus-user"));
            var got = Bus<AlarmInstanceGetResponse>(new AlarmInstanceGetRequest(created.InstanceId));
            // The filter names only this test's fresh alarm id, so exactly one match is expected,
            // as the TotalCount of 1 below checks.
            var queried = Bus<AlarmInstanceQueryResponse>(new AlarmInstanceQueryRequest(
                new FilterDefinition { Filters = Filters.AlarmId, AlarmId = alarmId }, null, OrderBy.Ascending, false, 0, 0));

            Assert.False(created.HasError);
            Assert.False(notes.HasError);
            // The acknowledge reply lists alarm ids, not instance ids, because the request named
            // the alarm.
            Assert.Equal(new[] { alarmId }, acknowledged.Acknowledged);
            Assert.False(got.HasError);
            Assert.Equal(alarmId, got.Instance.AlarmId);
            Assert.Equal("Bus v", got.Instance.DisplayName);
            Assert.Equal(3, got.Instance.CurrentSeverityLevel);
            Assert.Equal("bus note", Assert.Single(got.Instance.Notes).Note);
            Assert.True(got.Instance.Acknowledged);
            Assert.Equal("bus-user", got.Instance.AcknowledgedBy);
            Assert.Equal(1, queried.TotalCount);
            Assert.Equal(created.InstanceId, Assert.Single(queried.FilterMatches).InstanceId);
        }

        [Fact]
        public void CreateOrUpdate_WithoutTransition_IsRefused()
        {
            // The service answers with an error inside the response rather than failing the call,
            // and its code must be MissingAlarmTransition.
            var missingTransition = Bus<AlarmInstanceCreateOrUpdateResponse>(CreateRequest(NewId(), null));

            Assert.Equal(ErrorCodes.MissingAlarmTransition, missingTransition.Error?.Code);
        }

        [Fact]
        public void DeleteDeleteBeforeDeleteByInstanceId_OverTheBus()
        {
            // Three alarms, one for each delete request: by alarm id, by alarm id before a time,
            // and by instance id. The "before" instance occurs at At(1), earlier than the At(2)
            // cutoff sent below.
            var byAlarm = NewId();
            var before = NewId();
            var byAlarmId = Set(byAlarm);
            var beforeId = Set(before, 2, At(1));
            var byInstanceId = Set(NewId());
            // A well-formed ObjectId that no instance has. It must come back in Failed without
            // stopping the deletion of the real id in the same batch.
            var unknown = ObjectId.GenerateNewId().ToString();

            var deleted = Bus<AlarmInstanceDeleteResponse>(new AlarmInstanceDeleteRequest(new List<string> { byAlarm }));
            var deletedBefore = Bus<AlarmInstanceDeleteBeforeResponse>(new AlarmInstanceDeleteBeforeRequest(new List<string> { before }, At(2)));
            var deletedById = Bus<AlarmInstanceDeleteByInstanceIdResponse>(new AlarmInstanceDeleteByInstanceIdRequest(new List<string> { byInstanceId, unknown }));

            Assert.False(deleted.HasError);
            Assert.False(deletedBefore.HasError);
            Assert.Equal(new[] { byInstanceId }, deletedById.Deleted);
            Assert.Equal(new[] { unknown }, deletedById.Failed);
            // Each deletion is confirmed by a NotFound from GetStatus, not only by the replies.
            Assert.Equal(HttpStatusCode.NotFound, GetStatus(byAlarmId));
            Assert.Equal(HttpStatusCode.NotFound, GetStatus(beforeId));
            Assert.Equal(HttpStatusCode.NotFound, GetStatus(byInstanceId));
        }

        [Fact]
        public void UnknownApiKey_IsUnauthorized()
        {
            // The instance exists, so the Unauthorized error can only come from the unrecognised
            // key passed as Bus's second argument.
            var id = Set(NewId());

            var response = Bus<AlarmInstanceGetResponse>(new AlarmInstanceGetRequest(id), "unknown-key");

            Assert.Equal(WebServicesErrorCodes.Unauthorized, response.Error?.Code);
        }

        [Fact]
        public void QueryServiceStats_IsNotSupported()
        {
            var response = Bus<AlarmInstanceQueryServiceStatsResponse>(new AlarmInstanceQueryServiceStatsRequest());

            // Service stats are answered with the NotSupported error code rather than with data.
            Assert.Equal(SkylineErrorCodes.NotSupported, response.Error?.Code);
        }

        /// <summary>
        /// Expiration removes instances inactive for longer than the retention (30 days), except permanent ones.
        /// </summary>
        [Theory]
        [InlineData("request", true)]
        [InlineData("AlarmInstance.InstanceExpiration", true)]
        [InlineData("OtherToken", false)]
        public void Expiration_RemovesOldInactiveInstancesOnly(string trigger, bool oldInactiveGone)
        {
            // longAgo lies 60 days back, twice the 30-day retention. All four instances occur
            // then. The permanent one carries the keyword nialarminstancePermanent, oldActive is
            // never acknowledged, and the other two are acknowledged with true.
            var longAgo = DateTime.UtcNow.AddDays(-60);
            var oldAlarm = NewId("old");
            var oldInactive = Set(oldAlarm, 2, longAgo);
            Acknowledge(oldAlarm, true);
            var permanentAlarm = NewId("permanent");
            var permanent = Set(permanentAlarm, 2, longAgo, new { keywords = new[] { "nialarminstancePermanent" } });
            Acknowledge(permanentAlarm, true);
            var oldActive = Set(NewId("active"), 2, longAgo);
            var recentAlarm = NewId("recent");
            var recentInactive = Set(recentAlarm, 2, longAgo);
            Acknowledge(recentAlarm, true);
            // the retention counts from the last update: the old and permanent instances went inactive long ago
            Fixture.Mongo.GetDatabase("nialarms").GetCollection<BsonDocument>("instances").UpdateMany(
                Builders<BsonDocument>.Filter.In("_id", new[] { ObjectId.Parse(oldInactive), ObjectId.Parse(permanent) }),
                Builders<BsonDocument>.Update.Set("UpdatedAt", longAgo));

            // "request" sends the explicit expiration request. Any other value is sent as the
            // token of a timer callback, and only "AlarmInstance.InstanceExpiration" is expected
            // to start expiration. "OtherToken" must therefore leave the old inactive instance in
            // place.
            GenericMessage response = trigger == "request"
                ? Bus<AlarmInstanceTriggerInstanceExpirationResponse>(new AlarmInstanceTriggerInstanceExpirationRequest())
                : Bus<TimerCallbackResponseRoutedMessage>(new TimerCallbackResponseRoutedMessage { Token = trigger });

            // Even a callback with an unrelated token gets a reply without an error.
            Assert.False(response.HasError);
            Assert.Equal(oldInactiveGone ? HttpStatusCode.NotFound : HttpStatusCode.OK, GetStatus(oldInactive));
            // These three survive in every case: the keyword exempts the permanent one, oldActive
            // was never acknowledged, and recentInactive's UpdatedAt was not moved back, so its
            // last update falls inside the retention even though it occurred 60 days ago.
            Assert.Equal(HttpStatusCode.OK, GetStatus(permanent));
            Assert.Equal(HttpStatusCode.OK, GetStatus(oldActive));
            Assert.Equal(HttpStatusCode.OK, GetStatus(recentInactive));
        }
    }
}
