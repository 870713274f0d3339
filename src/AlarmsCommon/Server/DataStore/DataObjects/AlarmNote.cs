using System;
using MongoDB.Bson.Serialization.Attributes;

namespace NationalInstruments.Skyline.Alarms.DataObjects
{
    /// <summary>
    /// A note on an alarm instance, as stored and as sent in HTTP request bodies.
    /// </summary>
    public class AlarmNote
    {
        public AlarmNote()
        {
        }

        public AlarmNote(AlarmInstanceMessages.AlarmNote note)
        {
            Note = note.Note;
            User = note.User;
            CreatedAt = note.CreatedAt;
        }

        public string Note { get; set; }
        public string User { get; set; }

        [BsonDateTimeOptions(Kind = DateTimeKind.Utc)]
        public DateTime CreatedAt { get; set; }

        public AlarmInstanceMessages.AlarmNote ToAlarmNote()
        {
            return new AlarmInstanceMessages.AlarmNote { Note = Note, User = User, CreatedAt = CreatedAt };
        }
    }
}
