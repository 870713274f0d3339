using System;
using System.Linq;
using NationalInstruments.Skyline.Alarms.DataObjects;

namespace NationalInstruments.Skyline.Alarms
{
	/// <summary>
	/// Contains the properties of an alarm instance record that can be updated
	/// without writing to the database, e.g. when an alarm is acknowledged or cleared
	/// </summary>
	public class ActiveInstanceCacheEntry
	{
		/// <summary>
		/// Record Instance Id
		/// </summary>
		public string InstanceId { get; }

		/// <summary>
		/// AlarmId and WorkspaceId
		/// </summary>
		public AlarmIdInWorkspace AlarmId { get; }

		/// <summary>
		/// True if the alarm has cleared, else false
		/// </summary>
		public bool Clear { get; private set; }

		/// <summary>
		/// True if the alarm has been acknowledged, else false
		/// </summary>
		public bool Acknowledged { get; set; }

		/// <summary>
		/// The most recent alarm transition 
		/// </summary>
		public AlarmTransition MostRecentTransition { get; private set; }
		
		/// <summary>
		/// The unique display of this instance
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// Timestamp of alarm occurence
		/// </summary>
		public DateTime OccurredAt { get; }

		/// <summary>
		/// The highest severity level of this alarm instance
		/// </summary>
		public int HighestSeverityLevel { get; private set; }
		
		public ActiveInstanceCacheEntry(AlarmInstanceRecord record)
		{
			InstanceId = record.Id;
			AlarmId = new AlarmIdInWorkspace(record.AlarmId, record.Workspace);
			Clear = record.Clear;
			Acknowledged = record.Acknowledged;
			// The first element of Transitions is taken as the most recent; with a null or empty
			// list FirstTransition stands in.
			if (record.Transitions != null && record.Transitions.Count > 0)
			{
				MostRecentTransition = record.Transitions.First();
			}
			else
			{
				MostRecentTransition = record.FirstTransition;
			}
			OccurredAt = record.OccurredAt;
			DisplayName = record.DisplayName;
			HighestSeverityLevel = record.HighestSeverityLevel;
		}
		
		/// <summary>
		/// The highest severity starts at this transition's level, so mostRecentTransition must not
		/// be null.
		/// </summary>
		public ActiveInstanceCacheEntry(string instanceId, AlarmIdInWorkspace alarmId, bool clear, bool acknowledged,
			AlarmTransition mostRecentTransition, DateTime occurredAt, string displayName)
		{
			InstanceId = instanceId;
			AlarmId = alarmId;
			Clear = clear;
			Acknowledged = acknowledged;
			MostRecentTransition = mostRecentTransition;
			OccurredAt = occurredAt;
			DisplayName = displayName;
			HighestSeverityLevel = mostRecentTransition.SeverityLevel;
		}

		public void UpdateAfterTransition(bool clear, bool severityLevelIncreasing, AlarmTransition mostRecentTransition)
		{
			//When an alarm instance is cleared, there are no active transitions
			//in memory
			Clear = clear;
			
			//Any new transition should remove acknowledgement, unless the transition
			//has the effect of reducing the severity level of an active alarm instance
			if (severityLevelIncreasing)
			{
				// Acknowledgement is only ever cleared here; a clear or a lower severity keeps it.
				Acknowledged = false;
			}

			MostRecentTransition = mostRecentTransition;
			// The highest level never drops: levels 3 then 1 keep 3, and a clear at -1 changes
			// nothing.
			HighestSeverityLevel = Math.Max(HighestSeverityLevel, mostRecentTransition.SeverityLevel);
		}
	}
}
