/*
 * Converts a flat HTTP query into a query message. The top-level criteria are copied into a
 * Models.FilterDefinition so that its ToFilterDefinition builds the flag set. Each sub-query goes
 * through the same conversion, and a null SubQueries list becomes an empty one. A missing Skip or
 * Take becomes 0, and that value is written back onto the request. The main filter, the
 * sub-queries, OrderBy, ReturnMostRecentlyOccurredOnly, Skip and Take then go to the message
 * constructor in that order.
 */
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.Alarms.Http.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.Alarms.Http.Requests
{
    [SuppressMessage("Microsoft.Design", "CA2227: CollectionPropertiesShouldBeReadOnly", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    [SuppressMessage("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    public class QueryRequest
    {
        /// <summary>
        /// These criteria mirror Models.FilterDefinition one for one. A property added to one class
        /// must be added to the other and to the initializer below.
        /// </summary>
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
        /// <summary>
        /// Sub-queries arrive already in filter form and skip the copying step. Each one still gets
        /// its own flag set from ToFilterDefinition.
        /// </summary>
        public List<Models.FilterDefinition> SubQueries { get; set; }
        public bool ReturnMostRecentlyOccurredOnly { get; set; }
        public OrderBy OrderBy { get; set; }
        public int? Skip { get; set; }
        public int? Take { get; set; }
        public List<string> Workspaces { get; set; }

        public AlarmInstanceQueryRequest ToAlarmInstanceQueryRequest()
        {
            // Going through the HTTP model means null criteria get no flag. A query with only
            // Active true yields a filter whose flags are just Filters.Active.
            var filter = new Models.FilterDefinition
            {
                AlarmId = AlarmId,
                Active = Active,
                Clear = Clear,
                Acknowledged = Acknowledged,
                AcknowledgedAtMin = AcknowledgedAtMin,
                AcknowledgedAtMax = AcknowledgedAtMax,
                OccurredAtMin = OccurredAtMin,
                OccurredAtMax = OccurredAtMax,
                CurrentSeverityLevelMin = CurrentSeverityLevelMin,
                CurrentSeverityLevelMax = CurrentSeverityLevelMax,
                HighestSeverityLevelMin = HighestSeverityLevelMin,
                HighestSeverityLevelMax = HighestSeverityLevelMax,
                CreatedBy = CreatedBy,
                Channel = Channel,
                ResourceType = ResourceType,
                DisplayName = DisplayName,
                Description = Description,
                Properties = Properties,
                Keywords = Keywords,
                Workspaces = Workspaces,
            };

            // Skip and Take are written back onto the request, so after this call they always have
            // values. For example, Skip null and Take 20 become 0 and 20.
            if (!Skip.HasValue)
            {
                Skip = 0;
            }
            if (!Take.HasValue)
            {
                Take = 0;
            }

            // The list is created even when SubQueries is null, so the message always gets a list,
            // possibly empty. Order follows SubQueries.
            var subQueries = new List<AlarmInstanceMessages.FilterDefinition>();
            if (SubQueries != null)
            {
                foreach (var subQuery in SubQueries)
                {
                    subQueries.Add(subQuery.ToFilterDefinition());
                }
            }

            // The casts cannot fail here, because both values were set just above.
            return new AlarmInstanceQueryRequest(filter.ToFilterDefinition(), subQueries, OrderBy, ReturnMostRecentlyOccurredOnly, (int)Skip, (int)Take);
        }
    }
}
