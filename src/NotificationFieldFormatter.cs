/*
 * Formats a timestamp for notifications as the culture's full date and time pattern in the given
 * zone, followed by that zone's standard or daylight name.
 */
using System;
using System.Globalization;

namespace NationalInstruments.Skyline.Alarms
{
	internal static class NotificationFieldFormatter
	{
		public static string ToLocalDateTimeString(DateTime dateTime,CultureInfo culture, TimeZoneInfo localTimeZone)
		{
			var dateTimeString = ConvertToLocalTime(dateTime, localTimeZone).ToString("F", culture);
			var timeZoneName = GetTimeZoneName(dateTime, localTimeZone);
			
			return dateTimeString + " " + timeZoneName;
		}
		
		private static string GetTimeZoneName(DateTime dateTime, TimeZoneInfo localTimeZone) => 
			localTimeZone.IsDaylightSavingTime(dateTime) ? localTimeZone.DaylightName : localTimeZone.StandardName;
		
		private static DateTime ConvertToLocalTime(DateTime dateTime, TimeZoneInfo localTimeZone) =>
			dateTime.Kind == DateTimeKind.Local ? dateTime : TimeZoneInfo.ConvertTimeFromUtc(dateTime, localTimeZone);
	}
}
