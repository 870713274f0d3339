// Stand-in for the SystemLink platform (message bus library); written from this project's callers.
using System.Net;

namespace NationalInstruments.Skyline.MessageBus.Errors
{
    public static class SkylineErrorCodes
    {
        public static readonly ErrorCode InternalServiceError = new ErrorCode("Skyline.InternalServiceError", -251041, HttpStatusCode.InternalServerError, "An internal service error occurred.");
        public static readonly ErrorCode NotSupported = new ErrorCode("Skyline.NotSupported", -251042, HttpStatusCode.NotImplemented, "The operation is not supported.");
        public static readonly ErrorCode OneOrMoreErrorsOccurred = new ErrorCode("Skyline.OneOrMoreErrorsOccurred", -251043, HttpStatusCode.BadRequest, "One or more errors occurred. See the inner errors for details.");
        public static readonly ErrorCode UnknownWorkspace = new ErrorCode("Skyline.UnknownWorkspace", -251044, HttpStatusCode.NotFound, "The workspace '{0}' does not exist.");
        public static readonly ErrorCode WorkspaceDisabled = new ErrorCode("Skyline.WorkspaceDisabled", -251045, HttpStatusCode.Forbidden, "The workspace '{0}' is disabled.");
    }
}
