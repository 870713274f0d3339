/*
 * Prepares notes sent with an acknowledge request for the message layer. It works on the request's
 * own Notes list in place: a null list becomes an empty one, a null note text becomes empty, and
 * the user passed in replaces any user the client sent. An unset CreatedAt, which equals
 * DateTime.MinValue, is stamped with the current UTC time. Each note is then converted with
 * ToAlarmNote. The by-instance-ids class returns only the converted notes. The by-alarm-ids class
 * wraps them, with its ids, ForceClear and the user, in one acknowledge message.
 */
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.Alarms.DataObjects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace NationalInstruments.Skyline.Alarms.Http.Requests
{
    [SuppressMessage("Microsoft.Design", "CA1034: Nested types should not be visible", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    [SuppressMessage("Microsoft.Design", "CA2227: CollectionPropertiesShouldBeReadOnly", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    [SuppressMessage("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    public class AcknowledgeByInstanceIdsRequest
    {
        /// <summary>
        /// With Required.Always, Newtonsoft rejects JSON where InstanceIds is missing or null.
        /// ForceClear falls back to false when absent.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public List<string> InstanceIds { get; set; }
        public bool ForceClear { get; set; }
        public List<DataObjects.AlarmNote> Notes { get; set; }

        public List<AlarmInstanceMessages.AlarmNote> ToAmqpNotes(string user)
        {
            // Writing the empty list back to Notes means the request itself is changed, and later
            // reads of Notes see a list, not null.
            Notes = Notes ?? new List<DataObjects.AlarmNote>();
            foreach (var note in Notes)
            {
                note.Note = note.Note ?? string.Empty;
                note.User = user;
                // A second call leaves this value alone, because CreatedAt no longer equals
                // MinValue after the first call.
                if (note.CreatedAt == DateTime.MinValue) note.CreatedAt = DateTime.UtcNow;
            }
            return Notes.Select(t => t.ToAlarmNote()).ToList();
        }
    }

    [SuppressMessage("Microsoft.Design", "CA2227: CollectionPropertiesShouldBeReadOnly", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    [SuppressMessage("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses", Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
    public class AcknowledgeRequest
    {
        [JsonProperty(Required = Required.Always)]
        public List<string> AlarmIds { get; set; }
        public bool ForceClear { get; set; }
        public List<DataObjects.AlarmNote> Notes { get; set; }

        /// <summary>
        /// Both this method and ToAmqpNotes run the same normalising loop, so a note gets identical
        /// defaults whichever path handles it.
        /// </summary>
        public AlarmInstanceAcknowledgeRequest ToAmqpAcknowledgeRequest(string user)
        {
            Notes = Notes ?? new List<DataObjects.AlarmNote>();
            foreach (var note in Notes)
            {
                note.Note = note.Note ?? string.Empty;
                note.User = user;
                if (note.CreatedAt == DateTime.MinValue) note.CreatedAt = DateTime.UtcNow;
            }
            // The user goes both onto every note and into the message itself.
            return new AlarmInstanceAcknowledgeRequest(AlarmIds, ForceClear, Notes.Select(t => t.ToAlarmNote()).ToList(), user);
        }
    }
}
