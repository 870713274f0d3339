/*
 * Response bodies for acknowledge and delete calls. The by-instance-id responses are plain
 * property bags that list which ids succeeded and which failed, with an optional HttpError.
 * AcknowledgeResponse splits alarm ids into acknowledged, already acknowledged and not found, and
 * can be built either from the message response or from three lists.
 */
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.Alarms.Http.Responses
{
    /// <summary>
    /// Acknowledged and Failed are separate lists. Nothing in this class keeps them disjoint or
    /// fills them; the code that creates the response does that.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1034: Nested types should not be visible", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    [SuppressMessage("Microsoft.Design", "CA2227: CollectionPropertiesShouldBeReadOnly", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    public class AcknowledgeByInstanceIdResponse
    {
        public List<string> Acknowledged { get; set; }
        public List<string> Failed { get; set; }
        public HttpError Error { get; set; }
    }

    /// <summary>
    /// Shaped like AcknowledgeByInstanceIdResponse, but the success list is named Deleted.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1034: Nested types should not be visible", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    [SuppressMessage("Microsoft.Design", "CA2227: CollectionPropertiesShouldBeReadOnly", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    public class DeleteByInstanceIdResponse
    {
        public List<string> Deleted { get; set; }
        public List<string> Failed { get; set; }
        public HttpError Error { get; set; }
    }

    /// <summary>
    /// There is no parameterless constructor. Every instance comes from one of the two constructors
    /// below.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1034: Nested types should not be visible", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    [SuppressMessage("Microsoft.Design", "CA2227: CollectionPropertiesShouldBeReadOnly", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    public class AcknowledgeResponse
    {
        public List<string> Acknowledged { get; set; }
        public List<string> AlreadyAcknowledged { get; set; }
        public List<string> NotFound { get; set; }

        /// <summary>
        /// The three lists are taken by reference from the message response, not copied. A null
        /// response throws.
        /// </summary>
        public AcknowledgeResponse(AlarmInstanceAcknowledgeResponse response)
        {
            Acknowledged = response.Acknowledged;
            AlreadyAcknowledged = response.AlreadyAcknowledged;
            NotFound = response.NotFound;
        }

        /// <summary>
        /// Stores the given lists as they are, nulls included.
        /// </summary>
        public AcknowledgeResponse(List<string> acknowledged, List<string> alreadyAcknowledged, List<string> notFound)
        {
            Acknowledged = acknowledged;
            AlreadyAcknowledged = alreadyAcknowledged;
            NotFound = notFound;
        }
    }
}
