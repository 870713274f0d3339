/*
 * The HTTP-facing copy of a message AlarmInstance, built by a single constructor that copies it
 * field by field. WorkspaceId is renamed to Workspace, and each transition is wrapped in a new
 * AlarmTransition. Properties, Keywords, NotificationStrategyIds and Notes are assigned by
 * reference, so the model shares those collections with the source instance.
 */
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace NationalInstruments.Skyline.Alarms.Http.Models
{
    /// <summary>
    /// This lets the collection properties keep their public setters.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA2227: CollectionPropertiesShouldBeReadOnly", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    public class AlarmInstance
    {
        public string InstanceId { get; set; }
        public string AlarmId { get; set; }
        public string Workspace { get; set; }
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
        public List<AlarmTransition> Transitions { get; set; }
        public int CurrentSeverityLevel { get; set; }
        public int HighestSeverityLevel { get; set; }

        /// <summary>
        /// The instance must be non-null; otherwise the first read throws a NullReferenceException.
        /// </summary>
        public AlarmInstance(AlarmInstanceMessages.AlarmInstance instance)
        {
            InstanceId = instance.InstanceId;
            AlarmId = instance.AlarmId;
            // This is the only field whose name changes between the message and this model.
            Workspace = instance.WorkspaceId;
            Active = instance.Active;
            Clear = instance.Clear;
            Acknowledged = instance.Acknowledged;
            AcknowledgedAt = instance.AcknowledgedAt;
            AcknowledgedBy = instance.AcknowledgedBy;
            OccurredAt = instance.OccurredAt;
            UpdatedAt = instance.UpdatedAt;
            CreatedBy = instance.CreatedBy;
            Channel = instance.Channel;
            ResourceType = instance.ResourceType;
            Condition = instance.Condition;
            DisplayName = instance.DisplayName;
            Description = instance.Description;
            Properties = instance.Properties;
            Keywords = instance.Keywords;
            NotificationStrategyIds = instance.NotificationStrategyIds;
            // Notes stays a list of the message note type, which is the same list object as the
            // source's.
            Notes = instance.Notes;
            // With ?., a null list stays null instead of throwing; Select keeps the order, so
            // transitions stay oldest first.
            Transitions = instance.Transitions?.Select(t => new AlarmTransition(t)).ToList();
            CurrentSeverityLevel = instance.CurrentSeverityLevel;
            HighestSeverityLevel = instance.HighestSeverityLevel;
        }
    }
}
