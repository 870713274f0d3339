/*
 * Builds a message that deletes instances of the listed alarm ids occurring before a given time.
 * Both values are required in the JSON and are passed on unchanged.
 */
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.Alarms.Http.Requests
{
    [SuppressMessage("Microsoft.Design", "CA2227: CollectionPropertiesShouldBeReadOnly", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    [SuppressMessage("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    public class DeleteBeforeRequest
    {
        [JsonProperty(Required = Required.Always)]
        public List<string> AlarmIds { get; set; }
        /// <summary>
        /// The DateTime is forwarded as deserialized. No conversion to UTC takes place here.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public DateTime OccurredAt { get; set; }

        public AlarmInstanceDeleteBeforeRequest ToAmqpDeleteBeforeRequest()
        {
            return new AlarmInstanceDeleteBeforeRequest(AlarmIds, OccurredAt);
        }
    }
}
