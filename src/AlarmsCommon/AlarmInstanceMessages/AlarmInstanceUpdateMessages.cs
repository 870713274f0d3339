/*
 * Messages that change alarm instances, plus two broadcasts. A create-or-update request carries
 * one transition and the alarm's metadata, and its response returns the instance id. An
 * acknowledge request names alarms and can carry notes and a user; its response sorts the ids into
 * three lists. An add-notes request targets a single instance by id. The two broadcasts each carry
 * a whole AlarmInstance.
 */
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.Alarms.AlarmInstanceMessages
{
    /// <summary>
    /// Applies a transition to the active instance of an alarm, creating the instance on a new SET.
    /// </summary>
    public class AlarmInstanceCreateOrUpdateRequest : GenericMessage
    {
        public AlarmInstanceCreateOrUpdateRequest()
        {
        }

        /// <summary>
        /// The parameters are in a different order from the properties, with the transition first
        /// and the workspace last, so positional callers must follow this signature.
        /// </summary>
        public AlarmInstanceCreateOrUpdateRequest(AlarmTransition transition, string alarmId, string createdBy,
            List<string> notificationStrategyIds, string channel, string resourceType, string condition,
            string displayName, string description, Dictionary<string, string> properties, List<string> keywords,
            string workspaceId)
        {
            Transition = transition;
            AlarmId = alarmId;
            CreatedBy = createdBy;
            NotificationStrategyIds = notificationStrategyIds;
            Channel = channel;
            ResourceType = resourceType;
            Condition = condition;
            DisplayName = displayName;
            Description = description;
            Properties = properties;
            Keywords = keywords;
            WorkspaceId = workspaceId;
        }

        /// <summary>
        /// When the record is created from this request, the transition is stored as both the first
        /// and the only kept one, and both severity levels are set from it.
        /// </summary>
        public AlarmTransition Transition { get; set; }
        /// <summary>
        /// This identifies the alarm, not the instance; the new record keeps it next to a freshly
        /// generated instance id.
        /// </summary>
        public string AlarmId { get; set; }
        public string CreatedBy { get; set; }
        public List<string> NotificationStrategyIds { get; set; }
        public string Channel { get; set; }
        public string ResourceType { get; set; }
        public string Condition { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// On record creation, null Properties and Keywords become empty collections, while a null
        /// NotificationStrategyIds is stored as null.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }
        public List<string> Keywords { get; set; }
        public string WorkspaceId { get; set; }
    }

    public class AlarmInstanceCreateOrUpdateResponse : GenericMessage
    {
        public AlarmInstanceCreateOrUpdateResponse()
        {
        }

        /// <summary>
        /// Failure form: InstanceId stays null.
        /// </summary>
        public AlarmInstanceCreateOrUpdateResponse(GenericMessage request, Error error) : base(request, error)
        {
        }

        /// <summary>
        /// Success form: only the request goes to the base.
        /// </summary>
        public AlarmInstanceCreateOrUpdateResponse(GenericMessage request, string instanceId) : base(request)
        {
            InstanceId = instanceId;
        }

        public string InstanceId { get; set; }
    }

    public class AlarmInstanceAcknowledgeRequest : GenericMessage
    {
        public AlarmInstanceAcknowledgeRequest()
        {
        }

        /// <summary>
        /// The ids name alarms, not instances.
        /// </summary>
        public AlarmInstanceAcknowledgeRequest(List<string> alarmIds, bool forceClear, List<AlarmNote> notes, string user)
        {
            AlarmIds = alarmIds;
            ForceClear = forceClear;
            Notes = notes;
            User = user;
        }

        public List<string> AlarmIds { get; set; }
        public bool ForceClear { get; set; }
        public List<AlarmNote> Notes { get; set; }
        public string User { get; set; }
    }

    public class AlarmInstanceAcknowledgeResponse : GenericMessage
    {
        public AlarmInstanceAcknowledgeResponse()
        {
        }

        public AlarmInstanceAcknowledgeResponse(GenericMessage request, Error error) : base(request, error)
        {
        }

        /// <summary>
        /// The id lists are stored as given and in this order: acknowledged, then not found, then
        /// already acknowledged.
        /// </summary>
        public AlarmInstanceAcknowledgeResponse(GenericMessage request, List<string> acknowledged, List<string> notFound,
            List<string> alreadyAcknowledged) : base(request)
        {
            Acknowledged = acknowledged;
            NotFound = notFound;
            AlreadyAcknowledged = alreadyAcknowledged;
        }

        public List<string> Acknowledged { get; set; }
        public List<string> NotFound { get; set; }
        public List<string> AlreadyAcknowledged { get; set; }
    }

    public class AlarmInstanceAddNotesRequest : GenericMessage
    {
        public AlarmInstanceAddNotesRequest()
        {
        }

        /// <summary>
        /// The notes are added to the single instance named by instanceId.
        /// </summary>
        public AlarmInstanceAddNotesRequest(string instanceId, List<AlarmNote> notes)
        {
            InstanceId = instanceId;
            Notes = notes;
        }

        public string InstanceId { get; set; }
        public List<AlarmNote> Notes { get; set; }
    }

    public class AlarmInstanceAddNotesResponse : GenericMessage
    {
        public AlarmInstanceAddNotesResponse()
        {
        }

        /// <summary>
        /// The error defaults to null, so a success reply needs only the request.
        /// </summary>
        public AlarmInstanceAddNotesResponse(GenericMessage request, Error error = null) : base(request, error)
        {
        }
    }

    /// <summary>
    /// Published when a SET creates a new active instance.
    /// </summary>
    public class AlarmInstanceActiveInstanceCreatedBroadcast : GenericMessage
    {
        public AlarmInstanceActiveInstanceCreatedBroadcast()
        {
        }

        /// <summary>
        /// The instance is stored by reference, not copied.
        /// </summary>
        public AlarmInstanceActiveInstanceCreatedBroadcast(AlarmInstance instance)
        {
            Instance = instance;
        }

        public AlarmInstance Instance { get; set; }
    }

    /// <summary>
    /// Published when an instance stops being active (cleared and acknowledged).
    /// </summary>
    public class AlarmInstanceInstanceTransitionedToInactiveBroadcast : GenericMessage
    {
        public AlarmInstanceInstanceTransitionedToInactiveBroadcast()
        {
        }

        public AlarmInstanceInstanceTransitionedToInactiveBroadcast(AlarmInstance instance)
        {
            Instance = instance;
        }

        public AlarmInstance Instance { get; set; }
    }
}
