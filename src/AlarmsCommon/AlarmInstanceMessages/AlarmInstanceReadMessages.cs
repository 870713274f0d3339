/*
 * Messages that read alarm instances: get one instance by id, query with a filter and paging, and
 * ask for service stats. Each response has an error form and, except the stats response, a result
 * form. A result form passes only the request to the base.
 */
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.Alarms.AlarmInstanceMessages
{
    public class AlarmInstanceGetRequest : GenericMessage
    {
        public AlarmInstanceGetRequest()
        {
        }

        public AlarmInstanceGetRequest(string instanceId)
        {
            InstanceId = instanceId;
        }

        public string InstanceId { get; set; }
    }

    public class AlarmInstanceGetResponse : GenericMessage
    {
        public AlarmInstanceGetResponse()
        {
        }

        /// <summary>
        /// Failure form: Instance stays null.
        /// </summary>
        public AlarmInstanceGetResponse(GenericMessage request, Error error) : base(request, error)
        {
        }

        public AlarmInstanceGetResponse(GenericMessage request, AlarmInstance instance) : base(request)
        {
            Instance = instance;
        }

        public AlarmInstance Instance { get; set; }
    }

    /// <summary>
    /// Finds the instances matching <see cref="Filter"/> and, when there are sub-queries, any one of them.
    /// </summary>
    public class AlarmInstanceQueryRequest : GenericMessage
    {
        public AlarmInstanceQueryRequest()
        {
        }

        /// <summary>
        /// The arguments follow the order of the properties below, so positional callers must keep
        /// to that order.
        /// </summary>
        public AlarmInstanceQueryRequest(FilterDefinition filter, List<FilterDefinition> subQueries, OrderBy orderBy,
            bool returnMostRecentlyOccurredOnly, int skip, int take)
        {
            Filter = filter;
            SubQueries = subQueries;
            OrderBy = orderBy;
            ReturnMostRecentlyOccurredOnly = returnMostRecentlyOccurredOnly;
            Skip = skip;
            Take = take;
        }

        public FilterDefinition Filter { get; set; }
        /// <summary>
        /// These are FilterDefinition objects too, each with its own Filters flags.
        /// </summary>
        public List<FilterDefinition> SubQueries { get; set; }
        public OrderBy OrderBy { get; set; }
        public bool ReturnMostRecentlyOccurredOnly { get; set; }
        /// <summary>
        /// Skip and Take are plain ints; no range is checked here.
        /// </summary>
        public int Skip { get; set; }
        public int Take { get; set; }
    }

    public class AlarmInstanceQueryResponse : GenericMessage
    {
        public AlarmInstanceQueryResponse()
        {
        }

        /// <summary>
        /// Failure form: TotalCount stays 0 and FilterMatches stays null.
        /// </summary>
        public AlarmInstanceQueryResponse(GenericMessage request, Error error) : base(request, error)
        {
        }

        /// <summary>
        /// TotalCount is passed separately rather than taken from filterMatches.Count, so the two
        /// can be set independently.
        /// </summary>
        public AlarmInstanceQueryResponse(GenericMessage request, int totalCount, List<AlarmInstance> filterMatches) : base(request)
        {
            TotalCount = totalCount;
            FilterMatches = filterMatches;
        }

        public int TotalCount { get; set; }
        public List<AlarmInstance> FilterMatches { get; set; }
    }

    public class AlarmInstanceQueryServiceStatsRequest : GenericMessage
    {
    }

    public class AlarmInstanceQueryServiceStatsResponse : GenericMessage
    {
        public AlarmInstanceQueryServiceStatsResponse()
        {
        }

        /// <summary>
        /// This response has no result properties; only the error form exists besides the empty
        /// constructor.
        /// </summary>
        public AlarmInstanceQueryServiceStatsResponse(GenericMessage request, Error error) : base(request, error)
        {
        }
    }
}
