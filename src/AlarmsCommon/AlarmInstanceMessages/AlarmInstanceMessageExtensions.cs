/*
 * Typed views of a GenericMessage, one extension method per alarm instance request type. Each
 * method only forwards to GenericMessage.ToMessage<T> with its own type. How the conversion works,
 * and what comes back for a message of another type, is decided by that call.
 */
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.Alarms.AlarmInstanceMessages
{
    /// <summary>
    /// Reads a message from the bus as one of the alarm instance requests; null when it is not one.
    /// </summary>
    public static class AlarmInstanceMessageExtensions
    {
        /// <summary>
        /// The callers pick the method matching the request they expect; nothing here checks the
        /// message kind first.
        /// </summary>
        public static AlarmInstanceCreateOrUpdateRequest ToAlarmInstanceCreateOrUpdateRequest(this GenericMessage generic) =>
            generic.ToMessage<AlarmInstanceCreateOrUpdateRequest>();

        public static AlarmInstanceAcknowledgeRequest ToAlarmInstanceAcknowledgeRequest(this GenericMessage generic) =>
            generic.ToMessage<AlarmInstanceAcknowledgeRequest>();

        public static AlarmInstanceGetRequest ToAlarmInstanceGetRequest(this GenericMessage generic) =>
            generic.ToMessage<AlarmInstanceGetRequest>();

        public static AlarmInstanceAddNotesRequest ToAlarmInstanceAddNotesRequest(this GenericMessage generic) =>
            generic.ToMessage<AlarmInstanceAddNotesRequest>();

        public static AlarmInstanceQueryRequest ToAlarmInstanceQueryRequest(this GenericMessage generic) =>
            generic.ToMessage<AlarmInstanceQueryRequest>();

        public static AlarmInstanceDeleteRequest ToAlarmInstanceDeleteRequest(this GenericMessage generic) =>
            generic.ToMessage<AlarmInstanceDeleteRequest>();

        public static AlarmInstanceDeleteBeforeRequest ToAlarmInstanceDeleteBeforeRequest(this GenericMessage generic) =>
            generic.ToMessage<AlarmInstanceDeleteBeforeRequest>();

        public static AlarmInstanceDeleteByInstanceIdRequest ToAlarmInstanceDeleteByInstanceIdRequest(this GenericMessage generic) =>
            generic.ToMessage<AlarmInstanceDeleteByInstanceIdRequest>();

        /// <summary>
        /// The stats request has no fields of its own, so the converted message carries only what
        /// GenericMessage holds.
        /// </summary>
        public static AlarmInstanceQueryServiceStatsRequest ToAlarmInstanceQueryServiceStatsRequest(this GenericMessage generic) =>
            generic.ToMessage<AlarmInstanceQueryServiceStatsRequest>();
    }
}
