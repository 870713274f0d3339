/*
 * Converts a create-or-update request into its message. Transition and AlarmId must be present in
 * the JSON. Every other optional string or collection except Workspace is replaced with an empty
 * string or empty collection when null, and this is written back onto the request itself.
 */
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.Alarms.Http.Requests
{
    [SuppressMessage("Microsoft.Design", "CA2227: CollectionPropertiesShouldBeReadOnly", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    [SuppressMessage("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    public class CreateOrUpdateRequest
    {
        /// <summary>
        /// Newtonsoft rejects JSON where Transition or AlarmId is missing or null. The transition
        /// is passed on exactly as received.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public AlarmTransition Transition { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string AlarmId { get; set; }
        /// <summary>
        /// Workspace is the one optional field with no default. It reaches the message as null when
        /// the client leaves it out.
        /// </summary>
        public string Workspace { get; set; }
        public string CreatedBy { get; set; }
        public List<string> NotificationStrategyIds { get; set; }
        public string Channel { get; set; }
        public string ResourceType { get; set; }
        public string Condition { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<string> Keywords { get; set; }

        /// <summary>
        /// A request with only Transition and AlarmId produces a message of empty strings, an empty
        /// dictionary and empty lists, apart from a null Workspace.
        /// </summary>
        public AlarmInstanceCreateOrUpdateRequest ToAmqpAlarmInstanceCreateOrUpdateRequest()
        {
            CreatedBy = CreatedBy ?? string.Empty;
            NotificationStrategyIds = NotificationStrategyIds ?? new List<string>();
            Channel = Channel ?? string.Empty;
            ResourceType = ResourceType ?? string.Empty;
            Condition = Condition ?? string.Empty;
            DisplayName = DisplayName ?? string.Empty;
            Description = Description ?? string.Empty;
            Properties = Properties ?? new Dictionary<string, string>();
            Keywords = Keywords ?? new List<string>();
            // The arguments are positional, and Workspace comes last. Keep this order in step with
            // the message constructor when adding fields.
            return new AlarmInstanceCreateOrUpdateRequest(Transition, AlarmId, CreatedBy, NotificationStrategyIds, Channel, ResourceType, Condition, DisplayName, Description, Properties, Keywords, Workspace);
        }
    }
}
