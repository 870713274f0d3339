/*
 * Data shapes carried inside the alarm instance messages: a single transition, a note, a query
 * filter and a full instance. An AlarmInstance owns its notes and transitions. The data store
 * record fills an AlarmInstance when it is read, and the HTTP model copies one field by field.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.Alarms.AlarmInstanceMessages
{
    /// <summary>
    /// One step of an alarm, carrying its own severity, texts, properties and keywords; a
    /// create-or-update request holds exactly one.
    /// </summary>
    public class AlarmTransition
    {
        /// <summary>
        /// The AlarmTransitionType values are Set, Clear or Unchanged.
        /// </summary>
        public AlarmTransitionType TransitionType { get; set; }
        public DateTime OccurredAt { get; set; }
        public int SeverityLevel { get; set; }
        public string Condition { get; set; }
        public string ShortText { get; set; }
        public string DetailText { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<string> Keywords { get; set; }
        public List<string> NotificationStrategyIds { get; set; }
    }

    public class AlarmNote
    {
        public string Note { get; set; }
        public string User { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// A query filter: a field counts only when its flag is set in <see cref="Filters"/>.
    /// </summary>
    public class FilterDefinition
    {
        /// <summary>
        /// The bool, int and DateTime fields have defaults (false, 0, DateTime.MinValue) that look
        /// the same as a chosen value, so the flags are what mark a field as used.
        /// </summary>
        public Filters Filters { get; set; }
        public string AlarmId { get; set; }
        public bool Active { get; set; }
        public bool Clear { get; set; }
        public bool Acknowledged { get; set; }
        public DateTime AcknowledgedAtMin { get; set; }
        public DateTime AcknowledgedAtMax { get; set; }
        public DateTime OccurredAtMin { get; set; }
        public DateTime OccurredAtMax { get; set; }
        /// <summary>
        /// Min and Max are flagged apart; for example, flagging only CurrentSeverityLevelMin bounds
        /// the level from below only.
        /// </summary>
        public int CurrentSeverityLevelMin { get; set; }
        public int CurrentSeverityLevelMax { get; set; }
        public int HighestSeverityLevelMin { get; set; }
        public int HighestSeverityLevelMax { get; set; }
        public string CreatedBy { get; set; }
        public string Channel { get; set; }
        public string ResourceType { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<string> Keywords { get; set; }
        public List<string> Workspaces { get; set; }
    }

    public class AlarmInstance
    {
        /// <summary>
        /// The data store fills this from its record Id, an ObjectId written as a string.
        /// </summary>
        public string InstanceId { get; set; }
        public string AlarmId { get; set; }
        /// <summary>
        /// Named WorkspaceId here, but the HTTP model and the stored record both call it Workspace.
        /// </summary>
        public string WorkspaceId { get; set; }
        public bool Active { get; set; }
        public bool Clear { get; set; }
        public bool Acknowledged { get; set; }
        public DateTime AcknowledgedAt { get; set; }
        public string AcknowledgedBy { get; set; }
        public DateTime OccurredAt { get; set; }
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

        /// <summary>
        /// The kept transitions, oldest first.
        /// </summary>
        public List<AlarmTransition> Transitions { get; set; }

        /// <summary>
        /// On creation both levels are set from the first transition's severity, so they start
        /// equal.
        /// </summary>
        public int CurrentSeverityLevel { get; set; }
        public int HighestSeverityLevel { get; set; }
    }
}
