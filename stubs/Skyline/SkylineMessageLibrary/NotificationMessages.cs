// Stand-in for the SystemLink platform (notification service and its messages); written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages
{
    /// <summary>
    /// Asks the notification service to apply notification strategies, filling their templates with the fields.
    /// </summary>
    public class NotificationApplyNotificationStrategiesRequest : GenericMessage
    {
        public NotificationApplyNotificationStrategiesRequest()
        {
        }

        public NotificationApplyNotificationStrategiesRequest(List<string> notificationStrategyIds, Dictionary<string, string> templateFields)
        {
            NotificationStrategyIds = notificationStrategyIds;
            TemplateFields = templateFields;
        }

        public List<string> NotificationStrategyIds { get; set; }
        public Dictionary<string, string> TemplateFields { get; set; }
    }

    public class NotificationApplyNotificationStrategiesResponse : GenericMessage
    {
        public NotificationApplyNotificationStrategiesResponse()
        {
        }

        public NotificationApplyNotificationStrategiesResponse(GenericMessage request, Error error = null) : base(request, error)
        {
        }

        /// <summary>
        /// The strategy ids that do not exist.
        /// </summary>
        public List<string> NotFound { get; set; } = new List<string>();
    }

    public static class NotificationMessageExtensions
    {
        public static NotificationApplyNotificationStrategiesResponse ToNotificationApplyNotificationStrategiesResponse(this GenericMessage generic) =>
            generic.ToMessage<NotificationApplyNotificationStrategiesResponse>();
    }

    /// <summary>
    /// The notification service stand-in, started by the bus: it logs each request, keeps it in
    /// <see cref="ReceivedRequests"/> and answers OK.
    /// </summary>
    public static class NotificationService
    {
        /// <summary>
        /// The requests received so far (lock the list to read it while the bus runs).
        /// </summary>
        public static List<NotificationApplyNotificationStrategiesRequest> ReceivedRequests { get; } =
            new List<NotificationApplyNotificationStrategiesRequest>();

        internal static void Start(MessageService messageService)
        {
            var subscriber = new MessageSubscriber(messageService, "Notification");
            subscriber.RegisterCallback(nameof(NotificationApplyNotificationStrategiesRequest), generic =>
            {
                var request = generic.ToMessage<NotificationApplyNotificationStrategiesRequest>();
                var fields = request.TemplateFields ?? new Dictionary<string, string>();
                Console.WriteLine($"[Notification] Applying strategies [{string.Join(", ", request.NotificationStrategyIds ?? new List<string>())}] " +
                    $"with fields {{{string.Join(", ", fields.Select(f => f.Key + "=" + f.Value))}}}");
                lock (ReceivedRequests)
                {
                    ReceivedRequests.Add(request);
                }
                messageService.PublishResponse(new NotificationApplyNotificationStrategiesResponse(request));
            });
        }
    }
}
