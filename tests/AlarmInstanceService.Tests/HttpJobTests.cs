/*
 * Exercises each HTTP route of the alarm instance service under nialarm/ through ServiceTestBase
 * helpers. Http makes raw calls with a method, path and optional key, while Post, Get and Json
 * work with paths relative to the v1 routes and their JSON bodies. Tests create instances with Set
 * and acknowledge them with Acknowledge, then read them back over HTTP to see what each route
 * changed. Several tests also probe the service's cache of active instances indirectly: after a
 * delete, a CLEAR either finds no instance or still finds one, and a repeated SET must make a new
 * instance. Notes and acknowledgements sent without a user are expected to carry "user-admin".
 */
using System;
using System.Collections.Generic;
using System.Net;
using MongoDB.Bson;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlarmInstanceService.Tests
{
    /// <summary>
    /// The HTTP jobs (routes under nialarm/), one test each.
    /// </summary>
    [Collection("service")]
    public class HttpJobTests : ServiceTestBase
    {
        /// <summary>
        /// Shares the "service" collection fixture, so these tests run one after another with the
        /// bus tests against the same service.
        /// </summary>
        public HttpJobTests(ServiceFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Each row is a GET with an expected status and, when not null, a substring of the body.
        /// The root lists the v1 operations, the v1 route lists its operations, v2 does not exist,
        /// and can-write answers OK for the admin key but Unauthorized, naming
        /// SkylineWebServices.Unauthorized, when no key is sent.
        /// </summary>
        [Theory]
        [InlineData("nialarm", Admin, HttpStatusCode.OK, "/nialarm/v1/instances")]
        [InlineData("nialarm/v1", Admin, HttpStatusCode.OK, "/nialarm/v1/acknowledge-instances-by-instance-id")]
        [InlineData("nialarm/v2", Admin, HttpStatusCode.NotFound, null)]
        [InlineData("nialarm/v1/can-write", Admin, HttpStatusCode.OK, null)]
        [InlineData("nialarm/v1/can-write", null, HttpStatusCode.Unauthorized, "SkylineWebServices.Unauthorized")]
        public void RootVersionAndCanWrite_Answer(string uri, string apiKey, HttpStatusCode status, string bodyPart)
        {
            var response = Http(HttpMethod.GET, uri, null, apiKey);

            Assert.Equal(status, response.StatusCode);
            // A null bodyPart skips the body check, so those rows test the status alone.
            if (bodyPart != null)
            {
                Assert.Contains(bodyPart, response.Body);
            }
        }

        [Fact]
        public void CreateThenGet_ReturnsEveryFieldSent()
        {
            var alarmId = NewId();
            var strategy = NewId("strategy");
            // Every field the create takes is set. Both the instance and its transition carry a
            // "site" property with different values, so the read-back shows which one each field
            // and template uses.
            var created = Post("instances", new
            {
                alarmId,
                workspace = "ws-second",
                channel = "minion1.tank1.level",
                displayName = "Tank {tank} level",
                description = "Level at {site}",
                properties = new Dictionary<string, string> { { "tank", "1" }, { "site", "north" } },
                keywords = new[] { "tanks" },
                condition = "High",
                resourceType = "tank",
                createdBy = "tester",
                notificationStrategyIds = new[] { strategy },
                transition = new
                {
                    transitionType = "SET",
                    severityLevel = 3,
                    occurredAt = At(1),
                    condition = "Level > 90",
                    shortText = "too high",
                    detailText = "the level is 95",
                    properties = new Dictionary<string, string> { { "site", "south" } },
                    keywords = new[] { "level" }
                }
            });
            Assert.Equal(HttpStatusCode.OK, created.StatusCode);
            var id = (string)Json(created)["instanceId"];

            var instance = Get(id);

            Assert.Equal(id, (string)instance["instanceId"]);
            Assert.Equal(alarmId, (string)instance["alarmId"]);
            Assert.Equal("ws-second", (string)instance["workspace"]);
            Assert.True((bool)instance["active"]);
            Assert.False((bool)instance["clear"]);
            Assert.False((bool)instance["acknowledged"]);
            Assert.Equal(At(1), (DateTime)instance["occurredAt"]);
            Assert.Equal("minion1.tank1.level", (string)instance["channel"]);
            // templates take the instance properties, overridden by the latest transition's
            Assert.Equal("Tank 1 level", (string)instance["displayName"]);
            // Worked example: "Level at {site}" takes "south" from the transition, while the
            // instance's own properties still keep site = "north", as the next assertion checks.
            Assert.Equal("Level at south", (string)instance["description"]);
            Assert.Equal("north", (string)instance["properties"]["site"]);
            Assert.Equal(new[] { "tanks" }, instance["keywords"].Values<string>());
            Assert.Equal("High", (string)instance["condition"]);
            Assert.Equal("tank", (string)instance["resourceType"]);
            Assert.Equal("tester", (string)instance["createdBy"]);
            Assert.Equal(new[] { strategy }, instance["notificationStrategyIds"].Values<string>());
            // With a single transition, the current and highest severity both equal its level 3.
            Assert.Equal(3, (int)instance["currentSeverityLevel"]);
            Assert.Equal(3, (int)instance["highestSeverityLevel"]);
            var transition = Assert.Single(instance["transitions"]);
            // The type is sent as "SET" but comes back as "Set".
            Assert.Equal("Set", (string)transition["transitionType"]);
            Assert.Equal(3, (int)transition["severityLevel"]);
            Assert.Equal(At(1), (DateTime)transition["occurredAt"]);
            Assert.Equal("Level > 90", (string)transition["condition"]);
            Assert.Equal("too high", (string)transition["shortText"]);
            Assert.Equal("the level is 95", (string)transition["detailText"]);
            Assert.Equal("south", (string)transition["properties"]["site"]);
            Assert.Equal(new[] { "level" }, transition["keywords"].Values<string>());
        }

        [Fact]
        public void AcknowledgeInstances_AcknowledgesAddsNotesAndListsTheOthers()
        {
            // Three ids, one per outcome list: fresh has an unacknowledged instance, done is
            // acknowledged before the call, and missing never gets an instance.
            var fresh = NewId();
            var done = NewId();
            var missing = NewId();
            var id = Set(fresh);
            Set(done);
            Acknowledge(done);

            // The notes carry no user, so the user checked below must be filled in from the
            // requesting key.
            var response = Post("acknowledge-instances", new { alarmIds = new[] { fresh, done, missing }, notes = new[] { new { note = "seen" } } });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var json = Json(response);
            Assert.Equal(new[] { fresh }, json["acknowledged"].Values<string>());
            Assert.Equal(new[] { done }, json["alreadyAcknowledged"].Values<string>());
            Assert.Equal(new[] { missing }, json["notFound"].Values<string>());
            var instance = Get(id);
            Assert.True((bool)instance["acknowledged"]);
            // Acknowledging does not clear the alarm: the instance stays active.
            Assert.True((bool)instance["active"]);
            Assert.Equal("user-admin", (string)instance["acknowledgedBy"]);
            var note = Assert.Single(instance["notes"]);
            Assert.Equal("seen", (string)note["note"]);
            Assert.Equal("user-admin", (string)note["user"]);
        }

        [Fact]
        public void AcknowledgeByInstanceId_AcknowledgesAndReportsUnknownIds()
        {
            var id = Set(NewId());
            // A valid ObjectId with no instance. It lands in failed while the call still answers
            // OK, and the error's inner errors name each failure as Alarms.InstanceNotFound.
            var unknown = ObjectId.GenerateNewId().ToString();

            var response = Post("acknowledge-instances-by-instance-id", new { instanceIds = new[] { id, unknown } });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var json = Json(response);
            Assert.Equal(new[] { id }, json["acknowledged"].Values<string>());
            Assert.Equal(new[] { unknown }, json["failed"].Values<string>());
            Assert.Equal("Alarms.InstanceNotFound", (string)json["error"]["innerErrors"][0]["name"]);
            Assert.True((bool)Get(id)["acknowledged"]);
        }

        [Fact]
        public void AddNotes_AddsNotesWithTheRequestingUser()
        {
            var id = Set(NewId());

            var response = Post($"instances/{id}/notes", new { notes = new[] { new { note = "looking into it" } } });
            var unknown = Post($"instances/{ObjectId.GenerateNewId()}/notes", new { notes = new[] { new { note = "x" } } });

            // A successful add answers 204 with no body, and an unknown instance id answers 404.
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            var note = Assert.Single(Get(id)["notes"]);
            Assert.Equal("looking into it", (string)note["note"]);
            Assert.Equal("user-admin", (string)note["user"]);
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        }

        [Fact]
        public void DeleteInstances_DeletesEveryInstanceOfTheAlarms()
        {
            var alarmId = NewId();
            // Two instances of one alarm: the first at At(1) is acknowledged with true, then a SET
            // at At(2) gives a second id. The route must remove both, not only the latest.
            var old = Set(alarmId, 2, At(1));
            Acknowledge(alarmId, true);
            var active = Set(alarmId, 2, At(2));

            var response = Post("delete-instances", new { alarmIds = new[] { alarmId } });

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, GetStatus(old));
            Assert.Equal(HttpStatusCode.NotFound, GetStatus(active));
            // the active instance left the cache too: a CLEAR finds none
            Assert.Equal(HttpStatusCode.NotFound, Transition(alarmId, "CLEAR", 0).StatusCode);
        }

        [Fact]
        public void DeleteInstancesBefore_DeletesOnlyOlderInstances()
        {
            var alarmId = NewId();
            // The cutoff At(15) falls between old at At(10) and recent at At(20), so only old may
            // be deleted.
            var old = Set(alarmId, 2, At(10));
            Acknowledge(alarmId, true);
            var recent = Set(alarmId, 2, At(20));

            var response = Post("delete-instances-before", new { alarmIds = new[] { alarmId }, occurredAt = At(15) });

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, GetStatus(old));
            Assert.Equal(HttpStatusCode.OK, GetStatus(recent));
            // the newer active instance stays in the cache: a CLEAR finds it
            Clear(alarmId);
        }

        [Fact]
        public void DeleteByInstanceId_DeletesAndReportsFailures()
        {
            var alarmId = NewId();
            var first = Set(alarmId);
            var second = Set(NewId());
            var unknown = ObjectId.GenerateNewId().ToString();

            var batch = Post("delete-instances-by-instance-id", new { instanceIds = new[] { first, unknown } });
            // The first DELETE of one id answers 204 and the repeat answers 404 because the
            // instance is already gone. The batch above instead answers OK and reports deleted and
            // failed ids in lists.
            var single = Http(HttpMethod.DELETE, "nialarm/v1/instances/" + second);
            var again = Http(HttpMethod.DELETE, "nialarm/v1/instances/" + second);

            Assert.Equal(HttpStatusCode.OK, batch.StatusCode);
            Assert.Equal(new[] { first }, Json(batch)["deleted"].Values<string>());
            Assert.Equal(new[] { unknown }, Json(batch)["failed"].Values<string>());
            Assert.Equal(HttpStatusCode.NoContent, single.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, again.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, GetStatus(first));
            Assert.Equal(HttpStatusCode.NotFound, GetStatus(second));
            // the deleted active instance left the cache: the same SET makes a new instance
            Assert.NotEqual(first, Set(alarmId));
        }
    }
}
