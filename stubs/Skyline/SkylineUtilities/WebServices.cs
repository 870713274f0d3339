// Stand-in for the SystemLink platform (web service helpers); written from this project's callers.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NationalInstruments.Skyline.MessageBus;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.SkylineUtilities.WebServices
{
    public static class WebServicesErrorCodes
    {
        public static readonly ErrorCode Unauthorized = new ErrorCode("SkylineWebServices.Unauthorized", -252001, HttpStatusCode.Unauthorized, "Unauthorized.");
        public static readonly ErrorCode BadRequest = new ErrorCode("SkylineWebServices.BadRequest", -252002, HttpStatusCode.BadRequest, "The request is not valid: {0}");
    }

    /// <summary>
    /// An error as a web service returns it in JSON.
    /// </summary>
    public class HttpError
    {
        public HttpError()
        {
        }

        public HttpError(Error error)
        {
            Name = error.Code?.Name;
            Code = error.Code?.Code ?? 0;
            Message = error.Message;
            Args = error.Args;
            StatusCode = error.Code?.HttpStatusCode ?? HttpStatusCode.InternalServerError;
            InnerErrors = error.InnerErrors?.Select(e => new HttpError(e)).ToList();
        }

        public string Name { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }
        public List<string> Args { get; set; }
        public string ResourceType { get; set; }
        public string ResourceId { get; set; }
        public List<HttpError> InnerErrors { get; set; }

        [JsonIgnore]
        public HttpStatusCode StatusCode { get; set; }

        public void AddInnerError(Error error, string resourceType, string resourceId)
        {
            InnerErrors = InnerErrors ?? new List<HttpError>();
            InnerErrors.Add(new HttpError(error) { ResourceType = resourceType, ResourceId = resourceId });
        }
    }
}
