namespace NationalInstruments.Skyline.Alarms
{
    internal static class InternalAlarmConstants
    {
        public const string InstanceIdResourceType = "instanceId";
        public const int NumberOfPersistedTransitions = 100;
    }
}
