using System;
using System.Linq;
using System.Net;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlarmInstanceService.Tests
{
    /// <summary>
    /// Helpers that reach the service the way the host and other services do: HTTP requests and bus messages.
    /// </summary>
    public abstract class ServiceTestBase
    {
        protected const string Admin = "fake-admin-key";
        /// <summary>
        /// Bounds every HTTP and bus request made by these helpers.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Whole seconds, an hour ago: transitions of a test occur at Base + n seconds.
        /// </summary>
        protected static readonly DateTime Base = new DateTime(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc).AddHours(-1);

        protected ServiceTestBase(ServiceFixture fixture)
        {
            Fixture = fixture;
        }

        protected ServiceFixture Fixture { get; }

        protected static DateTime At(int seconds) => Base.AddSeconds(seconds);

        /// <summary>
        /// A new alarm id (or tag), so that a test sees only its own instances.
        /// </summary>
        protected static string NewId(string prefix = "alarm") => prefix + "." + Guid.NewGuid().ToString("N");

        protected static HttpResponse Http(HttpMethod method, string uri, object body = null, string apiKey = Admin)
        {
            // A string body goes out unchanged; any other object, including a JObject, is
            // serialized with Json.NET; null sends no body.
            var request = new HttpRequest { Method = method, Uri = uri, Body = body as string ?? (body == null ? null : JsonConvert.SerializeObject(body)) };
            request.Header.ApiKey = apiKey;
            var response = MessageService.Default.Request(request, Timeout);
            // A null reply means nothing answered within Timeout; failing here gives a clearer
            // message than a null dereference later.
            Assert.NotNull(response);
            return response.ToMessage<HttpResponse>();
        }

        protected static T Bus<T>(GenericMessage request, string apiKey = Admin) where T : GenericMessage
        {
            request.Header.ApiKey = apiKey;
            var response = MessageService.Default.Request(request, Timeout);
            Assert.NotNull(response);
            return response.ToMessage<T>();
        }

        protected static HttpResponse Post(string path, object body, string apiKey = Admin) => Http(HttpMethod.POST, "nialarm/v1/" + path, body, apiKey);

        /// <summary>
        /// Ordinal order makes the result independent of culture and case rules: "b,a,C" becomes
        /// "C,a,b".
        /// </summary>
        protected static string Sorted(string names) => string.Join(",", names.Split(',').OrderBy(n => n, StringComparer.Ordinal));

        protected static JObject Json(HttpResponse response) => JObject.Parse(response.Body);

        /// <summary>
        /// Null when the body has no error object.
        /// </summary>
        protected static string ErrorName(HttpResponse response) => (string)Json(response)["error"]?["name"];

        /// <summary>
        /// POST nialarm/v1/instances with a transition (occurring now unless given) and the extra top-level fields.
        /// </summary>
        protected static HttpResponse Transition(string alarmId, string type, int severity, DateTime? at = null, object extra = null, string apiKey = Admin)
        {
            // Without at, occurredAt is the clock reading at this call, not Base.
            var body = JObject.FromObject(new { alarmId, transition = new { transitionType = type, severityLevel = severity, occurredAt = at ?? DateTime.UtcNow } });
            if (extra != null)
            {
                // Top-level fields of extra are added to the body; a field named alarmId or
                // transition replaces the value or merges into the existing object.
                body.Merge(JObject.FromObject(extra));
            }
            return Post("instances", body, apiKey);
        }

        protected static string Set(string alarmId, int severity = 2, DateTime? at = null, object extra = null)
        {
            var response = Transition(alarmId, "SET", severity, at, extra);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (string)Json(response)["instanceId"];
        }

        protected static void Clear(string alarmId, DateTime? at = null) =>
            Assert.Equal(HttpStatusCode.OK, Transition(alarmId, "CLEAR", 0, at).StatusCode);

        protected static JObject Acknowledge(string alarmId, bool forceClear = false)
        {
            // Acknowledges only this one alarm id.
            var response = Post("acknowledge-instances", new { alarmIds = new[] { alarmId }, forceClear });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return Json(response);
        }

        protected static JObject Get(string instanceId)
        {
            var response = Http(HttpMethod.GET, "nialarm/v1/instances/" + instanceId);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return Json(response);
        }

        protected static HttpStatusCode GetStatus(string instanceId) => Http(HttpMethod.GET, "nialarm/v1/instances/" + instanceId).StatusCode;

        /// <summary>
        /// POST nialarm/v1/query-instances; the matches' alarm ids without the tag prefix, in the order returned.
        /// </summary>
        protected static string Query(JObject body, string tag, out int totalCount, string apiKey = Admin)
        {
            var response = Post("query-instances", body, apiKey);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var json = Json(response);
            // The cast throws if the response has no totalCount.
            totalCount = (int)json["totalCount"];
            // Assumes every alarm id starts with the tag plus one separator character, as NewId
            // builds them. Tag "t.ab" and id "t.ab.x" give "x"; a shorter id throws.
            return string.Join(",", json["filterMatches"].Select(m => ((string)m["alarmId"]).Substring(tag.Length + 1)));
        }
    }
}
