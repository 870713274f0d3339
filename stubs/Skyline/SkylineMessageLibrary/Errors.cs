// Stand-in for the SystemLink platform (error codes of other services); written from this project's callers.
using System.Net;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.Errors
{
    public static class SmtpErrorCodes
    {
        public static readonly ErrorCode GenericAddressGroupRecipientRequired = new ErrorCode("Smtp.GenericAddressGroupRecipientRequired", -253001, HttpStatusCode.BadRequest, "The address group needs at least one recipient.");
    }

    public static class NotificationErrorCodes
    {
        public static readonly ErrorCode NotificationNotificationStrategyNotFound = new ErrorCode("Notification.NotificationStrategyNotFound", -253101, HttpStatusCode.NotFound, "Notification strategies not found: {0}");
    }
}
