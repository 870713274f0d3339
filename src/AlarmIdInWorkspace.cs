/*
 * Pairs an alarm id with a workspace id as one value key for dictionary lookups and ordering.
 * Equality and hashing use both strings, and ordering compares the alarm id first, then the
 * workspace id.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.Alarms
{
	public struct AlarmIdInWorkspace : IComparable, IEquatable<AlarmIdInWorkspace>
	{
		public AlarmIdInWorkspace(string alarmId, string workspaceId)
		{
			// Null ids are rejected here, though a default instance still has both properties
			// null.
			this.AlarmId = alarmId ?? throw new ArgumentNullException("alarmId");
			this.WorkspaceId = workspaceId ?? throw new ArgumentNullException("workspaceId");
		}

		public string AlarmId { get; }
		public string WorkspaceId { get; }
		
		public int CompareTo(object obj)
		{
			// Null or any other type throws rather than returning a sort order.
			if (!(obj is AlarmIdInWorkspace))
				throw new ArgumentException("Instance is not the same type", "obj");

			AlarmIdInWorkspace other = (AlarmIdInWorkspace) obj;

			//Many alarms will be considered less per comparison if we sort primarily by AlarmId
			int result = string.Compare(this.AlarmId, other.AlarmId, StringComparison.Ordinal);
			if (result == 0)
			{
				result = string.Compare(this.WorkspaceId, other.WorkspaceId, StringComparison.Ordinal);
			}

			return result;
		}

		public override bool Equals(object obj) =>
			obj is AlarmIdInWorkspace && Equals((AlarmIdInWorkspace)obj);
		
		public bool Equals(AlarmIdInWorkspace other) =>
			this.AlarmId == other.AlarmId && this.WorkspaceId == other.WorkspaceId;
		
		public override int GetHashCode()
		{
			var hashCode = -2132774022;
			// Folds both string hashes into the running value so that keys equal under Equals
			// always hash alike.
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(AlarmId);
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(WorkspaceId);
			return hashCode;
		}

		public static bool operator ==(AlarmIdInWorkspace left, AlarmIdInWorkspace right) =>
			left.Equals(right);

		public static bool operator !=(AlarmIdInWorkspace left, AlarmIdInWorkspace right) =>
			!(left == right);

		public static bool operator <(AlarmIdInWorkspace left, AlarmIdInWorkspace right) =>
			left.CompareTo(right) < 0;

		public static bool operator <=(AlarmIdInWorkspace left, AlarmIdInWorkspace right) =>
			left.CompareTo(right) <= 0;

		public static bool operator >(AlarmIdInWorkspace left, AlarmIdInWorkspace right) =>
			left.CompareTo(right) > 0;

		public static bool operator >=(AlarmIdInWorkspace left, AlarmIdInWorkspace right) =>
			left.CompareTo(right) >= 0;
	}
}
