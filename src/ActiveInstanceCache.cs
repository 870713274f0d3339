/*
 * Keeps an in-memory map from each alarm-and-workspace key to one cache entry, seeded from active
 * instance records and then changed by adds and removals. Every method after construction locks
 * the dictionary itself, so calls from different threads do not interleave. Lookups go by key or
 * by scanning the values for instance ids. Callers get the same entry objects the map holds, not
 * copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Skyline.Alarms.DataObjects;

namespace NationalInstruments.Skyline.Alarms
{
	/// <summary>
	/// Contains a fixed size collection of ActiveInstanceCacheEntry that
	/// are kept up-to-date even when the size of the ActiveInstance collection
	/// has no limit, so that the UI can efficiently respond to querying, acknowledging
	/// and clearing active alarm instances. 
	/// </summary>
	internal class ActiveInstanceCache
	{
		private readonly Dictionary<AlarmIdInWorkspace, ActiveInstanceCacheEntry> _cache;

		public ActiveInstanceCache(IEnumerable<AlarmInstanceRecord> activeInstances)
		{
			// ToDictionary throws if two records share an alarm id and workspace, and the
			// AlarmIdInWorkspace constructor throws if either id is null.
			_cache = activeInstances.ToDictionary(a => new AlarmIdInWorkspace(a.AlarmId, a.Workspace), a => new ActiveInstanceCacheEntry(a));
		}

		public void AddCacheEntry(AlarmIdInWorkspace alarmId, ActiveInstanceCacheEntry cacheEntry)
		{
			lock (_cache)
			{
				// Add throws on a key that is already present, so callers must remove an existing
				// entry first.
				_cache.Add(alarmId, cacheEntry);
			}
		}

		public void RemoveCacheEntry(AlarmIdInWorkspace alarmId)
		{
			lock(_cache)
			{
				_cache.Remove(alarmId);
			}
		}

		public void RemoveCacheEntries(IEnumerable<AlarmIdInWorkspace> alarmIds)
		{
			lock (_cache)
			{
				foreach (var alarmIdInWorkspace in alarmIds)
				{
					_cache.Remove(alarmIdInWorkspace);
				}
			}
		}

		public void RemoveCacheEntriesCreatedBefore(IEnumerable<AlarmIdInWorkspace> alarmIds, DateTime createdAt)
		{
			lock (_cache)
			{
				foreach (var alarmIdInWorkspace in alarmIds)
				{
					ActiveInstanceCacheEntry cachedAtStartOfAction;
					var cachedAlarmFoundInCache =
						_cache.TryGetValue(alarmIdInWorkspace, out cachedAtStartOfAction);
					if (cachedAlarmFoundInCache)
					{
						// The check is strict: with createdAt at 10:00, an entry that occurred at
						// 09:59 is removed but one at 10:00 is kept, and ids not in the cache are
						// skipped.
						if (cachedAtStartOfAction.OccurredAt < createdAt)
						{
							_cache.Remove(alarmIdInWorkspace);
						}
					}
				}
			}
		}

		public void RemoveCacheEntriesByInstanceId(IEnumerable<string> instanceIds)
		{
			var instanceIdHashSet = new HashSet<string>(instanceIds);
			lock (_cache)
			{
				// ToList copies the matches first because removing from the dictionary while
				// enumerating its values would throw.
				foreach (var activeInstanceCacheEntry in _cache.Values.Where(t => instanceIdHashSet.Contains(t.InstanceId)).ToList())
				{
					_cache.Remove(activeInstanceCacheEntry.AlarmId);
				}
			}
		}

		public ActiveInstanceCacheEntry GetCacheEntry(AlarmIdInWorkspace alarmId)
		{
			lock (_cache)
			{
				_cache.TryGetValue(alarmId, out ActiveInstanceCacheEntry cacheEntry);
				// Returns null when the key is absent.
				return cacheEntry;
			}
		}

		public IEnumerable<ActiveInstanceCacheEntry> GetCacheEntries(IEnumerable<AlarmIdInWorkspace> alarmIds, out List<AlarmIdInWorkspace> notFoundIds)
		{
			var resultList = new List<ActiveInstanceCacheEntry>();
			notFoundIds = new List<AlarmIdInWorkspace>();
			lock (_cache)
			{
				// Distinct keeps a repeated id from adding the same entry or the same not-found id
				// twice.
				foreach (var alarmIdInWorkspace in alarmIds.Distinct())
				{
					if (_cache.TryGetValue(alarmIdInWorkspace, out ActiveInstanceCacheEntry itemByKey))
					{
						resultList.Add(itemByKey);
					}
					else
					{
						notFoundIds.Add(alarmIdInWorkspace);
					}
				}
			}
			return resultList;
		}

		public IEnumerable<ActiveInstanceCacheEntry> GetCacheEntriesByInstanceId(IEnumerable<string> instanceIds, out List<string> notFoundIds)
		{
			var instanceIdHashSet = new HashSet<string>(instanceIds);
			var resultList = new List<ActiveInstanceCacheEntry>(instanceIdHashSet.Count);
			lock (_cache)
			{
				foreach (var activeInstanceCacheEntry in _cache.Values)
				{
					// Removing each matched id drops it from the leftover not-found set and stops
					// a second entry with the same instance id from being returned. The loop ends
					// early once every id has been found.
					if(instanceIdHashSet.Remove(activeInstanceCacheEntry.InstanceId))
					{
						resultList.Add(activeInstanceCacheEntry);
						if (instanceIdHashSet.Count == 0)
						{
							break;
						}
					}
				}
			}
			notFoundIds = new List<string>(instanceIdHashSet);
			return resultList;
		}
	}
}
