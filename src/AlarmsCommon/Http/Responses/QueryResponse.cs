/*
 * Turns a query message response into the HTTP response, keeping its total count and wrapping each
 * matched instance in a new Models.AlarmInstance.
 */
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.Alarms.Http.Models;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace NationalInstruments.Skyline.Alarms.Http.Responses
{
    [SuppressMessage("Microsoft.Design", "CA2227: CollectionPropertiesShouldBeReadOnly", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    public class QueryResponse
    {
        public int TotalCount { get; set; }
        public List<Models.AlarmInstance> FilterMatches { get; set; }

        public QueryResponse(AlarmInstanceQueryResponse amqpQueryResponse)
        {
            TotalCount = amqpQueryResponse.TotalCount;
            // Select keeps the order of the matches. The list is built right away by ToList, so
            // the response does not depend on the source collection afterwards.
            FilterMatches = amqpQueryResponse.FilterMatches.Select(t => new Models.AlarmInstance(t)).ToList();
        }
    }
}
