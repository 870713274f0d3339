/*
 * Wraps the required list of instance ids in a delete-by-instance-id message. The list is passed
 * by reference and is not checked or deduplicated.
 */
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.Alarms.Http.Requests
{
    [SuppressMessage("Microsoft.Design", "CA2227: CollectionPropertiesShouldBeReadOnly", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    [SuppressMessage("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    public class DeleteByInstanceIdsRequest
    {
        /// <summary>
        /// Newtonsoft rejects JSON without a non-null InstanceIds, but an empty list passes.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public List<string> InstanceIds { get; set; }

        public AlarmInstanceDeleteByInstanceIdRequest ToAmqpDeleteByInstanceIdRequest()
        {
            return new AlarmInstanceDeleteByInstanceIdRequest(InstanceIds);
        }
    }
}
