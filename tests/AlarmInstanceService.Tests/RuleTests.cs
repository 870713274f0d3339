using System.Linq;
using System.Net;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlarmInstanceService.Tests
{
    /// <summary>
    /// The rules of transitions, acknowledgement, notes, workspaces and request validation.
    /// </summary>
    [Collection("service")]
    public class RuleTests : ServiceTestBase
    {
        public RuleTests(ServiceFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Steps "TYPE severity second" separated by ";": all but the last succeed, the last is refused.
        /// </summary>
        [Theory]
        [InlineData("SET 2 10; SET 3 5", HttpStatusCode.Conflict, "Alarms.StaleTransition")]
        [InlineData("SET 2 10; CLEAR 0 5", HttpStatusCode.Conflict, "Alarms.StaleTransition")]
        [InlineData("SET 2 10; SET 2 20", HttpStatusCode.Conflict, "Alarms.InstanceAlreadyTriggered")]
        [InlineData("SET 2 10; CLEAR 0 20; CLEAR -1 30", HttpStatusCode.Conflict, "Alarms.InstanceAlreadyClear")]
        [InlineData("CLEAR 0 10", HttpStatusCode.NotFound, "Alarms.NoActiveInstance")]
        [InlineData("SET -1 10", HttpStatusCode.BadRequest, "Alarms.InvalidSeverityLevel")]
        [InlineData("SET 2 10; CLEAR 1 20", HttpStatusCode.BadRequest, "Alarms.InvalidSeverityLevel")]
        public void Transition_IsRefused(string steps, HttpStatusCode status, string errorName)
        {
            var alarmId = NewId();
            var parsed = steps.Split(';').Select(s => s.Trim().Split(' ')).ToList();
            HttpResponse response = null;

            foreach (var step in parsed)
            {
                Assert.True(response == null || response.StatusCode == HttpStatusCode.OK, response?.Body);
                response = Transition(alarmId, step[0], int.Parse(step[1]), At(int.Parse(step[2])));
            }

            Assert.Equal(status, response.StatusCode);
            Assert.Equal(errorName, ErrorName(response));
        }

        [Theory]
        [InlineData(3, false, 3, 3)]
        [InlineData(1, true, 1, 2)]
        public void Set_OnAcknowledgedInstance_UnacknowledgesOnlyWhenMoreSevere(int severity, bool stillAcknowledged, int current, int highest)
        {
            var alarmId = NewId();
            var id = Set(alarmId, 2, At(1));
            Acknowledge(alarmId);

            var response = Transition(alarmId, "SET", severity, At(2));
            var instance = Get(id);
            var again = Acknowledge(alarmId);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(id, (string)Json(response)["instanceId"]);
            Assert.Equal(stillAcknowledged, (bool)instance["acknowledged"]);
            // the active-instance cache agrees
            Assert.Equal(stillAcknowledged ? "alreadyAcknowledged" : "acknowledged", again.Properties().Single(p => p.Value.Any()).Name);
            Assert.Equal(current, (int)instance["currentSeverityLevel"]);
            Assert.Equal(highest, (int)instance["highestSeverityLevel"]);
            Assert.Equal(2, instance["transitions"].Count());
        }

        [Fact]
        public void Clear_DeactivatesOnlyAcknowledgedInstances()
        {
            var acknowledgedFirst = NewId();
            var clearedFirst = NewId();
            var acknowledgedFirstId = Set(acknowledgedFirst, 2, At(1));
            var clearedFirstId = Set(clearedFirst, 2, At(1));

            Acknowledge(acknowledgedFirst);
            Clear(acknowledgedFirst, At(2));
            Clear(clearedFirst, At(2));
            var whileClear = Get(clearedFirstId);
            var acknowledged = Acknowledge(clearedFirst);

            var inactive = Get(acknowledgedFirstId);
            Assert.False((bool)inactive["active"]);
            Assert.True((bool)inactive["clear"]);
            Assert.True((bool)whileClear["active"]);
            Assert.True((bool)whileClear["clear"]);
            Assert.Equal(-1, (int)whileClear["currentSeverityLevel"]);
            Assert.Equal(new[] { clearedFirst }, acknowledged["acknowledged"].Values<string>());
            Assert.False((bool)Get(clearedFirstId)["active"]);
        }

        [Fact]
        public void ForceClearAcknowledge_ClearsAndDeactivates()
        {
            var alarmId = NewId();
            var id = Set(alarmId, 3, At(1));

            var response = Acknowledge(alarmId, true);

            Assert.Equal(new[] { alarmId }, response["acknowledged"].Values<string>());
            var instance = Get(id);
            Assert.False((bool)instance["active"]);
            Assert.True((bool)instance["clear"]);
            Assert.True((bool)instance["acknowledged"]);
            Assert.Equal(-1, (int)instance["currentSeverityLevel"]);
            Assert.Equal(3, (int)instance["highestSeverityLevel"]);
            var last = instance["transitions"].Last();
            Assert.Equal("Clear", (string)last["transitionType"]);
            Assert.Equal("Forced clear", (string)last["condition"]);
            Assert.Equal(-1, (int)last["severityLevel"]);
        }

        [Theory]
        [InlineData("acknowledge-instances", "{'alarmIds':['{alarm}'],'notes':[{'note':'n','user':'mallory'}]}")]
        [InlineData("acknowledge-instances-by-instance-id", "{'instanceIds':['{id}'],'notes':[{'note':'n','user':'mallory'}]}")]
        [InlineData("instances/{id}/notes", "{'notes':[{'note':'n','user':'mallory'}]}")]
        public void NotesWithAUser_AreRefused(string path, string body)
        {
            var alarmId = NewId();
            var id = Set(alarmId);

            var response = Post(path.Replace("{id}", id), body.Replace("{alarm}", alarmId).Replace("{id}", id));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("Alarms.NoteUserIsReadOnly", ErrorName(response));
            var instance = Get(id);
            Assert.False((bool)instance["acknowledged"]);
            Assert.Empty(instance["notes"]);
        }

        [Theory]
        [InlineData(Admin, "ws-second", HttpStatusCode.OK, "ws-second")]
        [InlineData(Admin, null, HttpStatusCode.OK, "ws-default")]
        [InlineData("fake-disabled-default-key", null, HttpStatusCode.Forbidden, "Skyline.WorkspaceDisabled")]
        [InlineData("fake-read-only-key", null, HttpStatusCode.Unauthorized, "SkylineWebServices.Unauthorized")]
        public void Create_UsesTheGivenOrDefaultWorkspaceIfAllowed(string apiKey, string workspace, HttpStatusCode status, string workspaceOrError)
        {
            var response = Transition(NewId(), "SET", 2, null, new { workspace }, apiKey);

            Assert.Equal(status, response.StatusCode);
            Assert.Equal(workspaceOrError, status == HttpStatusCode.OK
                ? (string)Get((string)Json(response)["instanceId"])["workspace"]
                : ErrorName(response));
        }

        [Theory]
        [InlineData(Admin, null, "B")]
        [InlineData(Admin, "*", "A,B")]
        [InlineData(Admin, "ws-second", "A")]
        [InlineData("fake-read-only-key", "*", "A,B")]
        public void Query_LooksInTheRequestedWorkspaces(string apiKey, string workspace, string expected)
        {
            var tag = NewId("ws");
            Set(tag + ".A", 2, null, new { resourceType = tag, workspace = "ws-second" });
            Set(tag + ".B", 2, null, new { resourceType = tag });
            var body = new JObject { ["resourceType"] = tag };
            if (workspace != null)
            {
                body["workspaces"] = new JArray(workspace);
            }

            Assert.Equal(expected, Sorted(Query(body, tag, out _, apiKey)));
        }

        [Theory]
        [InlineData(HttpMethod.POST, "instances", "{'alarmId':'','transition':{'transitionType':'SET'}}", "Alarms.EmptyId")]
        [InlineData(HttpMethod.POST, "instances", "{'transition':{'transitionType':'SET'}}", "SkylineWebServices.BadRequest")]
        [InlineData(HttpMethod.GET, "instances/not-an-instance-id", null, "Alarms.InvalidInstanceId")]
        [InlineData(HttpMethod.POST, "query-instances", "{'alarmId':''}", "Alarms.EmptyId")]
        public void InvalidRequests_AreBadRequests(HttpMethod method, string path, string body, string errorName)
        {
            var response = Http(method, "nialarm/v1/" + path, body);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal(errorName, ErrorName(response));
        }
    }
}
