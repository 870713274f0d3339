// Stand-in for the SystemLink platform (HTTP messages of the web server); written from this project's callers.
using System.Collections.Generic;
using System.Net;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages
{
    public enum HttpMethod
    {
        GET,
        POST,
        PUT,
        PATCH,
        DELETE
    }

    /// <summary>
    /// An HTTP request the web server hands to a service: Uri is the path and query, e.g. "nialarm/v1/instances/5?x=1".
    /// </summary>
    public class HttpRequest : GenericMessage
    {
        public HttpMethod Method { get; set; }
        public string Uri { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
        public string Body { get; set; }
    }

    public class HttpResponse : GenericMessage
    {
        public HttpResponse()
        {
        }

        public HttpResponse(GenericMessage request, HttpStatusCode statusCode) : base(request)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
        public string Body { get; set; }
    }

    public static class HttpMessageExtensions
    {
        public static HttpRequest ToHttpRequest(this GenericMessage generic) => generic.ToMessage<HttpRequest>();
    }
}
