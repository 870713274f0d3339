/*
 * Copies an alarm transition from the message form into the HTTP model, field by field, and adds
 * no defaults or checks of its own.
 */
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.Alarms.Http.Models
{
    [SuppressMessage("Microsoft.Design", "CA1034: Nested types should not be visible", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    [SuppressMessage("Microsoft.Design", "CA2227: CollectionPropertiesShouldBeReadOnly", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    [SuppressMessage("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    public class AlarmTransition
    {
        public AlarmTransitionType TransitionType { get; set; }
        public DateTime OccurredAt { get; set; }
        public int SeverityLevel { get; set; }
        public string Condition { get; set; }
        public string ShortText { get; set; }
        public string DetailText { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<string> Keywords { get; set; }

        /// <summary>
        /// A null transition throws NullReferenceException on the first read. Properties and
        /// Keywords keep whatever the message holds, null included.
        /// </summary>
        public AlarmTransition(AlarmInstanceMessages.AlarmTransition transition)
        {
            TransitionType = transition.TransitionType;
            OccurredAt = transition.OccurredAt;
            SeverityLevel = transition.SeverityLevel;
            Condition = transition.Condition;
            ShortText = transition.ShortText;
            DetailText = transition.DetailText;
            // Only the references are copied, so this model and the source transition share one
            // dictionary and one list, and a change made through either object shows in both.
            Properties = transition.Properties;
            Keywords = transition.Keywords;
        }
    }
}
