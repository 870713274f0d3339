/*
 * Converts an add-notes request into a message for a single instance. Every note's text is
 * defaulted to empty and its User is overwritten with the caller, but CreatedAt is passed on as
 * the client sent it.
 */
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.Alarms.DataObjects;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace NationalInstruments.Skyline.Alarms.Http.Requests
{
    [SuppressMessage("Microsoft.Design", "CA2227: CollectionPropertiesShouldBeReadOnly", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    [SuppressMessage("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    public class AddNotesRequest
    {
        /// <summary>
        /// Required.Always makes Newtonsoft reject JSON without a non-null Notes. This method
        /// relies on that, since it iterates Notes without a null check.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        [SuppressMessage("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public List<DataObjects.AlarmNote> Notes { get; set; }

        /// <summary>
        /// The notes are changed in place before conversion, so the request keeps the defaulted
        /// text and the replaced user afterwards.
        /// </summary>
        public AlarmInstanceAddNotesRequest ToAmqpAddNotesRequest(string instanceId, string user)
        {
            foreach (var note in Notes)
            {
                note.Note = note.Note ?? string.Empty;
                note.User = user;
            }
            return new AlarmInstanceAddNotesRequest(instanceId, Notes.Select(t => t.ToAlarmNote()).ToList());
        }
    }
}
