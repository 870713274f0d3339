using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlarmInstanceService.Tests
{
    /// <summary>
    /// POST nialarm/v1/query-instances: filters, sub-queries, most-recent-only, paging and order.
    /// Each test tags its instances with a resource type of its own and queries by it.
    /// </summary>
    [Collection("service")]
    public class QueryTests : ServiceTestBase
    {
        public QueryTests(ServiceFixture fixture) : base(fixture)
        {
        }

        private static string CreateSet(string tag, string name, int severity, object fields)
        {
            var body = JObject.FromObject(fields);
            body["resourceType"] = tag;
            return Set(tag + "." + name, severity, null, body);
        }

        [Theory]
        [InlineData("{}", "A,B,C,D")]
        [InlineData("{'channel':'m1.*'}", "A,B")]
        [InlineData("{'displayName':'TANK'}", "A,C")]
        [InlineData("{'currentSeverityLevelMin':2,'currentSeverityLevelMax':3}", "A,D")]
        [InlineData("{'highestSeverityLevelMin':4}", "C")]
        [InlineData("{'keywords':['k1','k2']}", "A")]
        [InlineData("{'properties':{'site':'south'}}", "B")]
        [InlineData("{'active':false}", "C")]
        [InlineData("{'active':true,'acknowledged':true}", "D")]
        [InlineData("{'subQueries':[{'channel':'m1.pump.flow'},{'highestSeverityLevelMin':4}]}", "B,C")]
        public void Query_FindsTheMatchingInstances(string filter, string expected)
        {
            var tag = NewId("query");
            CreateSet(tag, "A", 3, new { channel = "m1.tank.level", displayName = "Tank level high", keywords = new[] { "k1", "k2" }, properties = new Dictionary<string, string> { { "site", "north" } } });
            CreateSet(tag, "B", 1, new { channel = "m1.pump.flow", displayName = "Pump flow", keywords = new[] { "k1" }, properties = new Dictionary<string, string> { { "site", "south" } } });
            CreateSet(tag, "C", 4, new { channel = "m2.tank.temp", displayName = "Hot tank" });
            Clear(tag + ".C");
            Acknowledge(tag + ".C");
            CreateSet(tag, "D", 2, new { channel = "m2.drain", displayName = "Drain" });
            Acknowledge(tag + ".D");
            var body = JObject.Parse(filter);
            body["resourceType"] = tag;

            var found = Query(body, tag, out var totalCount);

            Assert.Equal(expected, Sorted(found));
            Assert.Equal(expected.Split(',').Length, totalCount);
        }

        [Fact]
        public void Query_ReturnMostRecentlyOccurredOnly_KeepsTheLatestInstanceOfEachAlarm()
        {
            var tag = NewId("recent");
            var alarmId = tag + ".X";
            Set(alarmId, 2, At(1), new { resourceType = tag });
            Acknowledge(alarmId, true);
            var latest = Set(alarmId, 2, At(2), new { resourceType = tag });

            var all = Query(new JObject { ["resourceType"] = tag }, tag, out var allCount);
            var response = Post("query-instances", new { resourceType = tag, returnMostRecentlyOccurredOnly = true });

            Assert.Equal("X,X", all);
            Assert.Equal(2, allCount);
            var json = Json(response);
            Assert.Equal(1, (int)json["totalCount"]);
            Assert.Equal(latest, (string)Assert.Single(json["filterMatches"])["instanceId"]);
        }

        [Theory]
        [InlineData(0, 2, "Ascending", "A,B")]
        [InlineData(2, 0, "Ascending", "C")]
        [InlineData(0, 2, "Descending", "C,B")]
        public void Query_PagesAndOrdersByUpdateTime(int skip, int take, string orderBy, string expected)
        {
            var tag = NewId("page");
            foreach (var name in new[] { "A", "B", "C" })
            {
                Set(tag + "." + name, 2, null, new { resourceType = tag });
                Thread.Sleep(5);
            }

            var found = Query(new JObject { ["resourceType"] = tag, ["skip"] = skip, ["take"] = take, ["orderBy"] = orderBy }, tag, out var totalCount);

            Assert.Equal(expected, found);
            Assert.Equal(3, totalCount);
        }
    }
}
