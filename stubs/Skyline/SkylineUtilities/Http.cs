// Stand-in for the SystemLink platform (HTTP routing and helpers); written from this project's callers.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace NationalInstruments.Skyline.SkylineUtilities.Http
{
    public class UriTemplateMatch
    {
        public Dictionary<string, string> BoundVariables { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public class RouteMatch
    {
        public int Version { get; set; }
        public UriTemplateMatch UriTemplateMatch { get; } = new UriTemplateMatch();
    }

    /// <summary>
    /// Routes HTTP requests by method and path template ("{version}" is the number after a "v", "{name}" one path segment).
    /// </summary>
    public class HttpRouter
    {
        private readonly ITraceLogger _traceLogger;
        private readonly List<(HttpMethod Method, Regex Path, Func<HttpRequest, RouteMatch, AuthResult, HttpResponse> Handler, bool Auth)> _routes =
            new List<(HttpMethod, Regex, Func<HttpRequest, RouteMatch, AuthResult, HttpResponse>, bool)>();

        public HttpRouter(ITraceLogger traceLogger, int numberOfConsumers)
        {
            _traceLogger = traceLogger;
        }

        public void AddRoute(HttpMethod method, string template, Func<HttpRequest, RouteMatch, HttpResponse> handler) =>
            Add(method, template, (request, match, auth) => handler(request, match), false);

        public void AddRouteAuth(HttpMethod method, string template, Func<HttpRequest, RouteMatch, AuthResult, HttpResponse> handler) =>
            Add(method, template, handler, true);

        public HttpResponse ExecuteRoute(HttpRequest request)
        {
            var path = (request.Uri ?? string.Empty).Split('?')[0].Trim('/');
            foreach (var route in _routes)
            {
                var found = route.Path.Match(path);
                if (route.Method != request.Method || !found.Success)
                {
                    continue;
                }
                var match = new RouteMatch();
                foreach (var name in route.Path.GetGroupNames())
                {
                    if (char.IsDigit(name[0]))
                    {
                        continue;
                    }
                    match.UriTemplateMatch.BoundVariables[name] = Uri.UnescapeDataString(found.Groups[name].Value);
                }
                match.Version = found.Groups["version"].Success ? int.Parse(found.Groups["version"].Value) : 0;
                HttpResponse response;
                if (route.Auth && request.AuthResult?.Status != AuthStatus.Allowed)
                {
                    response = HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
                }
                else
                {
                    try
                    {
                        response = route.Handler(request, match, request.AuthResult);
                    }
                    catch (Exception e)
                    {
                        _traceLogger.Error($"Error while handling {request.Method} {request.Uri}: {e}");
                        response = HttpUtility.CreateHttpResponse(request, new Error(SkylineErrorCodes.InternalServiceError));
                    }
                }
                response.Header.CorrelationId = request.Header.CorrelationId;
                return response;
            }
            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NotFound);
        }

        private void Add(HttpMethod method, string template, Func<HttpRequest, RouteMatch, AuthResult, HttpResponse> handler, bool auth)
        {
            var pattern = Regex.Escape(template.Trim('/')).Replace(@"\{version}", @"(?<version>\d+)");
            pattern = Regex.Replace(pattern, @"\\\{(\w+)}", "(?<$1>[^/]+)");
            _routes.Add((method, new Regex("^" + pattern + "$", RegexOptions.IgnoreCase), handler, auth));
        }
    }

    /// <summary>
    /// JSON bodies of HTTP requests and responses (camelCase names, enums as strings, ISO dates).
    /// </summary>
    public static class HttpUtility
    {
        public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Converters = { new StringEnumConverter() }
        };

        /// <summary>
        /// Reads the body as <typeparamref name="T"/>; an empty or invalid body or a missing required property gives a 400 error.
        /// </summary>
        public static ResultTuple<T> DeserializeRequest<T>(HttpRequest request)
        {
            try
            {
                var body = string.IsNullOrWhiteSpace(request.Body) ? default : JsonConvert.DeserializeObject<T>(request.Body, SerializerSettings);
                return body == null
                    ? new ResultTuple<T>(new Error(WebServicesErrorCodes.BadRequest, "The request body is empty."))
                    : new ResultTuple<T>(body);
            }
            catch (JsonException e)
            {
                return new ResultTuple<T>(new Error(WebServicesErrorCodes.BadRequest, e.Message));
            }
        }

        public static HttpResponse CreateHttpResponse(HttpRequest request) => new HttpResponse(request, HttpStatusCode.OK);

        public static HttpResponse CreateHttpResponse(HttpRequest request, HttpStatusCode statusCode) => new HttpResponse(request, statusCode);

        public static HttpResponse CreateHttpResponse(HttpRequest request, object body) => CreateHttpResponse(request, body, HttpStatusCode.OK);

        public static HttpResponse CreateHttpResponse(HttpRequest request, Error error) => CreateHttpResponse(request, new HttpError(error));

        public static HttpResponse CreateHttpResponse(HttpRequest request, Error error, HttpStatusCode statusCode) =>
            CreateHttpResponse(request, new { Error = new HttpError(error) }, statusCode);

        public static HttpResponse CreateHttpResponse(HttpRequest request, HttpError error) =>
            CreateHttpResponse(request, new { Error = error }, error.StatusCode);

        private static HttpResponse CreateHttpResponse(HttpRequest request, object body, HttpStatusCode statusCode)
        {
            var response = new HttpResponse(request, statusCode) { Body = JsonConvert.SerializeObject(body, SerializerSettings) };
            response.Headers["Content-Type"] = "application/json";
            return response;
        }
    }
}
