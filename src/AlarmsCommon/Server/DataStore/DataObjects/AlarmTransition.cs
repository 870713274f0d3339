/*
 * Stored form of an alarm transition, with conversions to and from the message type. The
 * message-based constructor maps only the message value Clear to Clear; any other value becomes
 * Set. It then delegates to the field constructor and adds DetailText. ToAlarmTransition applies
 * the same two-way mapping back. Properties and Keywords are shared by reference in both
 * directions, not copied.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace NationalInstruments.Skyline.Alarms.DataObjects
{
    /// <summary>
    /// The type of an alarm transition.
    /// </summary>
    public enum AlarmTransitionType
    {
        /// <summary>
        /// The alarm instance transitioned to a clear state.
        /// </summary>
        Clear = 0,

        /// <summary>
        /// The alarm instance transitioned to a set state.
        /// </summary>
        Set = 1
    };

    /// <summary>
    /// A transition of an alarm instance as stored; missing properties and keywords become empty ones.
    /// </summary>
    public class AlarmTransition
    {
        /// <summary>
        /// Leaves every property at its default, so Properties and Keywords stay null, unlike the
        /// other two constructors.
        /// </summary>
        public AlarmTransition()
        {
        }

        /// <summary>
        /// The type is mapped by comparing with Clear and not by casting. A message value that is
        /// neither Clear nor Set is stored as Set.
        /// </summary>
        public AlarmTransition(AlarmInstanceMessages.AlarmTransition transition)
            : this(transition.TransitionType == AlarmInstanceMessages.AlarmTransitionType.Clear ? AlarmTransitionType.Clear : AlarmTransitionType.Set,
                transition.Condition, transition.ShortText, transition.OccurredAt, transition.SeverityLevel, transition.Properties, transition.Keywords)
        {
            // DetailText is set here because the field constructor has no parameter for it.
            // Transitions built through that constructor directly have a null DetailText.
            DetailText = transition.DetailText;
        }

        public AlarmTransition(AlarmTransitionType type, string condition, string shortText, DateTime occurredAt, int severityLevel,
            Dictionary<string, string> properties, List<string> keywords)
        {
            TransitionType = type;
            Condition = condition;
            ShortText = shortText;
            OccurredAt = occurredAt;
            SeverityLevel = severityLevel;
            Properties = properties ?? new Dictionary<string, string>();
            Keywords = keywords ?? new List<string>();
        }

        public AlarmTransitionType TransitionType { get; set; }

        /// <summary>
        /// With Kind set to Utc, the MongoDB driver returns this value with DateTimeKind.Utc when
        /// reading it back from the store.
        /// </summary>
        [BsonDateTimeOptions(Kind = DateTimeKind.Utc)]
        public DateTime OccurredAt { get; set; }

        public int SeverityLevel { get; set; }
        public string Condition { get; set; }
        public string ShortText { get; set; }
        public string DetailText { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<string> Keywords { get; set; }

        public AlarmInstanceMessages.AlarmTransition ToAlarmTransition()
        {
            // A new message object is built on every call, but its Properties and Keywords are
            // this object's own dictionary and list.
            return new AlarmInstanceMessages.AlarmTransition
            {
                TransitionType = TransitionType == AlarmTransitionType.Clear
                    ? AlarmInstanceMessages.AlarmTransitionType.Clear
                    : AlarmInstanceMessages.AlarmTransitionType.Set,
                OccurredAt = OccurredAt,
                SeverityLevel = SeverityLevel,
                Condition = Condition,
                ShortText = ShortText,
                DetailText = DetailText,
                Properties = Properties,
                Keywords = Keywords
            };
        }
    }
}
