/*
 * The stored form of an alarm instance in MongoDB. It is built from a create-or-update request and
 * turned back into a message AlarmInstance when read. Storage keeps the transitions newest first,
 * apart from the creating transition. ToAlarmInstance reverses the kept list and puts the first
 * transition back at the front when it has dropped out. TransitionCount is what tells it whether
 * the first transition has dropped out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;

namespace NationalInstruments.Skyline.Alarms.DataObjects
{
    /// <summary>
    /// An alarm instance as stored in the database. The transitions are kept newest first and capped at
    /// <see cref="InternalAlarmConstants.NumberOfPersistedTransitions"/> - 1; the creating transition is kept apart.
    /// </summary>
    public class AlarmInstanceRecord
    {
        /// <summary>
        /// BsonRepresentation stores this string as an ObjectId, so any value written here must
        /// parse as one.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        public string AlarmId { get; set; }
        public string Workspace { get; set; }
        public bool Active { get; set; }
        public bool Clear { get; set; }
        public bool Acknowledged { get; set; }

        /// <summary>
        /// The driver reads these DateTimes back with Kind set to Utc.
        /// </summary>
        [BsonDateTimeOptions(Kind = DateTimeKind.Utc)]
        public DateTime AcknowledgedAt { get; set; }

        public string AcknowledgedBy { get; set; }

        [BsonDateTimeOptions(Kind = DateTimeKind.Utc)]
        public DateTime OccurredAt { get; set; }

        [BsonDateTimeOptions(Kind = DateTimeKind.Utc)]
        public DateTime UpdatedAt { get; set; }

        public string CreatedBy { get; set; }
        public string Channel { get; set; }
        public string ResourceType { get; set; }
        public string Condition { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<string> Keywords { get; set; }
        public List<string> NotificationStrategyIds { get; set; }
        public List<AlarmNote> Notes { get; set; }
        public List<AlarmTransition> Transitions { get; set; }
        /// <summary>
        /// On creation this is the same object as Transitions[0]; it stays apart when that entry
        /// leaves the kept list.
        /// </summary>
        public AlarmTransition FirstTransition { get; set; }

        /// <summary>
        /// The number of transitions ever applied, the first one included.
        /// </summary>
        public int TransitionCount { get; set; }

        public int CurrentSeverityLevel { get; set; }
        public int HighestSeverityLevel { get; set; }

        /// <summary>
        /// Active is set to true, while Clear and Acknowledged keep their false defaults and
        /// AcknowledgedAt stays DateTime.MinValue. The Id is generated here, not by the database.
        /// </summary>
        public static AlarmInstanceRecord CreateFromCreateOrUpdateRequest(AlarmInstanceCreateOrUpdateRequest request)
        {
            // This single converted object is used for both FirstTransition and the kept list, and
            // it also supplies OccurredAt and both severity levels.
            var transition = new AlarmTransition(request.Transition);
            return new AlarmInstanceRecord
            {
                Id = ObjectId.GenerateNewId().ToString(),
                AlarmId = request.AlarmId,
                Workspace = request.WorkspaceId,
                Active = true,
                OccurredAt = transition.OccurredAt,
                UpdatedAt = DateTime.UtcNow,
                CreatedBy = request.CreatedBy,
                Channel = request.Channel,
                ResourceType = request.ResourceType,
                Condition = request.Condition,
                DisplayName = request.DisplayName,
                Description = request.Description,
                Properties = request.Properties ?? new Dictionary<string, string>(),
                Keywords = request.Keywords ?? new List<string>(),
                NotificationStrategyIds = request.NotificationStrategyIds,
                Notes = new List<AlarmNote>(),
                Transitions = new List<AlarmTransition> { transition },
                FirstTransition = transition,
                TransitionCount = 1,
                CurrentSeverityLevel = transition.SeverityLevel,
                HighestSeverityLevel = transition.SeverityLevel
            };
        }

        /// <summary>
        /// The instance with its transitions oldest first: the first transition leads when it is no longer among the kept ones.
        /// </summary>
        public AlarmInstance ToAlarmInstance()
        {
            // A null kept list is treated as empty, so only FirstTransition can appear.
            var kept = Transitions ?? new List<AlarmTransition>();
            // Enumerable.Reverse returns a new sequence, unlike the in-place List.Reverse, so the
            // stored list is left newest first; for example, stored [T5, T4, T3] becomes [T3, T4,
            // T5].
            var transitions = Enumerable.Reverse(kept).Select(t => t.ToAlarmTransition()).ToList();
            // For example, TransitionCount 7 with 3 kept means T1 has dropped out, giving [T1, T3,
            // T4, T5]. Right after creation the count is 1 and one is kept, so the first is not
            // added twice.
            if (TransitionCount > kept.Count && FirstTransition != null)
            {
                transitions.Insert(0, FirstTransition.ToAlarmTransition());
            }

            // Properties, Keywords and NotificationStrategyIds are shared with the record by
            // reference, while notes and transitions are converted into new lists.
            return new AlarmInstance
            {
                InstanceId = Id,
                AlarmId = AlarmId,
                WorkspaceId = Workspace,
                Active = Active,
                Clear = Clear,
                Acknowledged = Acknowledged,
                AcknowledgedAt = AcknowledgedAt,
                AcknowledgedBy = AcknowledgedBy,
                OccurredAt = OccurredAt,
                UpdatedAt = UpdatedAt,
                CreatedBy = CreatedBy,
                Channel = Channel,
                ResourceType = ResourceType,
                Condition = Condition,
                DisplayName = DisplayName,
                Description = Description,
                Properties = Properties,
                Keywords = Keywords,
                NotificationStrategyIds = NotificationStrategyIds,
                Notes = Notes?.Select(n => n.ToAlarmNote()).ToList(),
                Transitions = transitions,
                CurrentSeverityLevel = CurrentSeverityLevel,
                HighestSeverityLevel = HighestSeverityLevel
            };
        }
    }
}
