/*
 * Enums shared by the alarm instance messages: the kind of a transition, the bit flags naming
 * which filter fields a query uses, and a sort order.
 */
using System;

namespace NationalInstruments.Skyline.Alarms.AlarmInstanceMessages
{
    public enum AlarmTransitionType
    {
        Set,
        Clear,
        Unchanged
    }

    /// <summary>
    /// The fields of a <see cref="FilterDefinition"/> that take part in a query.
    /// </summary>
    [Flags]
    public enum Filters
    {
        /// <summary>
        /// Every other member is a distinct power of two, so flags combine with |; for example
        /// AlarmId | Active is 1 + 2 = 3.
        /// </summary>
        None = 0,
        AlarmId = 1 << 0,
        Active = 1 << 1,
        Clear = 1 << 2,
        Acknowledged = 1 << 3,
        /// <summary>
        /// Each bound of a range has its own flag, so a range can be open at either end.
        /// </summary>
        AcknowledgedAtMin = 1 << 4,
        AcknowledgedAtMax = 1 << 5,
        OccurredAtMin = 1 << 6,
        OccurredAtMax = 1 << 7,
        CurrentSeverityLevelMin = 1 << 8,
        CurrentSeverityLevelMax = 1 << 9,
        HighestSeverityLevelMin = 1 << 10,
        HighestSeverityLevelMax = 1 << 11,
        CreatedBy = 1 << 12,
        Channel = 1 << 13,
        ResourceType = 1 << 14,
        DisplayName = 1 << 15,
        Description = 1 << 16,
        Properties = 1 << 17,
        Keywords = 1 << 18,
        Workspaces = 1 << 19
    }

    public enum OrderBy
    {
        Ascending,
        Descending
    }
}
