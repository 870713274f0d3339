/*
 * Turns an HTTP filter, where every criterion is optional, into the message filter. The message
 * filter also carries a Filters flag set saying which criteria were given. Each property that is
 * not null has its flag OR-ed into the set and its value copied; a null property adds no flag and
 * leaves the message field at its default. For example, AlarmId "a1" and Active false with
 * everything else null give Filters.AlarmId | Filters.Active, with AlarmId "a1" and Active false.
 * QueryRequest sends both its top-level filter and each sub-query through this one method.
 */
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.Alarms.Http.Models
{
    /// <summary>
    /// Every property is nullable, so null means that criterion was not given. Value types are
    /// wrapped in Nullable for that reason.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA2227: CollectionPropertiesShouldBeReadOnly", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    public class FilterDefinition
    {
        public string AlarmId { get; set; }
        public bool? Active { get; set; }
        public bool? Clear { get; set; }
        public bool? Acknowledged { get; set; }
        public DateTime? AcknowledgedAtMin { get; set; }
        public DateTime? AcknowledgedAtMax { get; set; }
        public DateTime? OccurredAtMin { get; set; }
        public DateTime? OccurredAtMax { get; set; }
        public int? CurrentSeverityLevelMin { get; set; }
        public int? CurrentSeverityLevelMax { get; set; }
        public int? HighestSeverityLevelMin { get; set; }
        public int? HighestSeverityLevelMax { get; set; }
        public string CreatedBy { get; set; }
        public string Channel { get; set; }
        public string ResourceType { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<string> Keywords { get; set; }
        public List<string> Workspaces { get; set; }

        /// <summary>
        /// Each call builds a new message object. The string values are copied into it. Properties,
        /// Keywords and Workspaces are passed by reference, so the result shares those collections
        /// with this filter.
        /// </summary>
        public AlarmInstanceMessages.FilterDefinition ToFilterDefinition()
        {
            var filterDefinition = new AlarmInstanceMessages.FilterDefinition();
            // The set starts empty. A filter with every property null yields Filters.None and a
            // message whose fields are all defaults.
            var filters = Filters.None;
            if (AlarmId != null)
            {
                filters |= Filters.AlarmId;
                filterDefinition.AlarmId = AlarmId;
            }
            // The test is for null, not for true, so Active set to false still adds the Active
            // flag and asks for inactive alarms rather than being ignored.
            if (Active != null)
            {
                filters |= Filters.Active;
                filterDefinition.Active = Active.Value;
            }
            if (Clear != null)
            {
                filters |= Filters.Clear;
                filterDefinition.Clear = Clear.Value;
            }
            if (Acknowledged != null)
            {
                filters |= Filters.Acknowledged;
                filterDefinition.Acknowledged = Acknowledged.Value;
            }
            // The Min and Max bounds are flagged separately. A range can be open on either side,
            // and nothing checks that Min is not later than Max.
            if (AcknowledgedAtMin != null)
            {
                filters |= Filters.AcknowledgedAtMin;
                filterDefinition.AcknowledgedAtMin = AcknowledgedAtMin.Value;
            }
            if (AcknowledgedAtMax != null)
            {
                filters |= Filters.AcknowledgedAtMax;
                filterDefinition.AcknowledgedAtMax = AcknowledgedAtMax.Value;
            }
            if (OccurredAtMin != null)
            {
                filters |= Filters.OccurredAtMin;
                filterDefinition.OccurredAtMin = OccurredAtMin.Value;
            }
            if (OccurredAtMax != null)
            {
                filters |= Filters.OccurredAtMax;
                filterDefinition.OccurredAtMax = OccurredAtMax.Value;
            }
            if (CurrentSeverityLevelMin != null)
            {
                filters |= Filters.CurrentSeverityLevelMin;
                filterDefinition.CurrentSeverityLevelMin = CurrentSeverityLevelMin.Value;
            }
            if (CurrentSeverityLevelMax != null)
            {
                filters |= Filters.CurrentSeverityLevelMax;
                filterDefinition.CurrentSeverityLevelMax = CurrentSeverityLevelMax.Value;
            }
            if (HighestSeverityLevelMin != null)
            {
                filters |= Filters.HighestSeverityLevelMin;
                filterDefinition.HighestSeverityLevelMin = HighestSeverityLevelMin.Value;
            }
            if (HighestSeverityLevelMax != null)
            {
                filters |= Filters.HighestSeverityLevelMax;
                filterDefinition.HighestSeverityLevelMax = HighestSeverityLevelMax.Value;
            }
            // Strings are also tested only for null. An empty string still sets its flag and is
            // sent as an empty value to match.
            if (CreatedBy != null)
            {
                filters |= Filters.CreatedBy;
                filterDefinition.CreatedBy = CreatedBy;
            }
            if (Channel != null)
            {
                filters |= Filters.Channel;
                filterDefinition.Channel = Channel;
            }
            if (ResourceType != null)
            {
                filters |= Filters.ResourceType;
                filterDefinition.ResourceType = ResourceType;
            }
            if (DisplayName != null)
            {
                filters |= Filters.DisplayName;
                filterDefinition.DisplayName = DisplayName;
            }
            if (Description != null)
            {
                filters |= Filters.Description;
                filterDefinition.Description = Description;
            }
            // Empty collections still count as given. An empty Properties dictionary sets
            // Filters.Properties even though it holds no pairs.
            if (Properties != null)
            {
                filters |= Filters.Properties;
                filterDefinition.Properties = Properties;
            }
            if (Keywords != null)
            {
                filters |= Filters.Keywords;
                filterDefinition.Keywords = Keywords;
            }
            if (Workspaces != null)
            {
                filters |= Filters.Workspaces;
                filterDefinition.Workspaces = Workspaces;
            }
            // The flags are assigned after all the checks, so the set always matches exactly the
            // fields copied above.
            filterDefinition.Filters = filters;
            return filterDefinition;
        }
    }
}
