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
}
