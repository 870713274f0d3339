namespace NationalInstruments.Skyline.Alarms
{
    /// <summary>
    /// Constants used only inside this assembly; being internal, nothing outside it can depend on
    /// them.
    /// </summary>
    internal static class InternalAlarmConstants
    {
        public const string InstanceIdResourceType = "instanceId";
        public const int NumberOfPersistedTransitions = 100;
    }

    /// <summary>
    /// Public helpers for showing alarm data, such as severity names.
    /// </summary>
    public static class AlarmConstants
    {
        /// <summary>
        /// The name of a severity level: below 1 "Clear", 1 "Low", 2 "Moderate", 3 "High", 4 and above "Critical".
        /// </summary>
        public static string GetSeverityDisplayString(int severityLevel) => severityLevel switch
        {
            < 1 => "Clear",
            1 => "Low",
            2 => "Moderate",
            3 => "High",
            _ => "Critical"
        };
    }
}
