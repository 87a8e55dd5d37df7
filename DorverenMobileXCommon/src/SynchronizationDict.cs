/*
 * Holds a set of records to synchronize, grouped by object name. Each record is identified by its
 * key values joined with Entity.PKS, so adding the same object and keys twice keeps one entry.
 * Single records are added, removed and tested with Add, Remove and Contains, and another instance
 * is merged in or subtracted with AddDict and RemoveDict. GetObjects and GetKeys read the contents
 * back.
 */
using System.Collections.Generic;
using System.Linq;

using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common
{
	public class SynchronizationDict
	{
		/// <summary>
		/// The outer key is the object name. Each inner map goes from the joined key string to the
		/// original array, so GetKeys can hand back the keys unjoined.
		/// </summary>
		protected Dictionary<string, Dictionary<string, string[]>> _syncDict = new Dictionary<string, Dictionary<string, string[]>>();

		public void Add(string objectName, params string[] keys)
		{
			Dictionary<string, string[]> objectDict = null;

			if (!_syncDict.TryGetValue(objectName, out objectDict))
			{
				objectDict = new Dictionary<string, string[]>();
				_syncDict.Add(objectName, objectDict);
			}

			// Keys match only when they have the same values in the same order. For example,
			// {"A","B"} and {"B","A"} are two records.
			string keyString = string.Join(Entity.PKS.ToString(), keys);
			if (!objectDict.ContainsKey(keyString))
			{
				objectDict.Add(keyString, keys);
			}
		}

		public void AddDict(SynchronizationDict synchronizationDict)
		{
			foreach (var objectEntryValue in synchronizationDict._syncDict)
			{
				Dictionary<string, string[]> objectDict = null;

				if (!_syncDict.TryGetValue(objectEntryValue.Key, out objectDict))
				{
					objectDict = new Dictionary<string, string[]>();
					_syncDict.Add(objectEntryValue.Key, objectDict);
				}

				foreach (var keysEntryValue in objectEntryValue.Value)
				{
					// When the same record exists on both sides, the array already held here is
					// kept.
					if (!objectDict.ContainsKey(keysEntryValue.Key))
					{
						objectDict.Add(keysEntryValue.Key, keysEntryValue.Value);
					}
				}
			}
		}

		public void Remove(string objectName, params string[] keys)
		{
			if (!_syncDict.ContainsKey(objectName))
				return;

			Dictionary<string, string[]> objectDict = _syncDict[objectName];

			string keyString = string.Join(Entity.PKS.ToString(), keys);
			if (!objectDict.ContainsKey(keyString))
				return;

			// Remove the entry
			objectDict.Remove(keyString);

			// Remove the whole ruck (object) if it is empty
			if (objectDict.Count == 0)
			{
				_syncDict.Remove(objectName);
			}
		}

		public void RemoveDict(SynchronizationDict synchronizationDict)
		{
			foreach (var objectEntryValue in synchronizationDict._syncDict)
			{
				if (_syncDict.ContainsKey(objectEntryValue.Key))
				{
					Dictionary<string, string[]> objectDict = _syncDict[objectEntryValue.Key];

					foreach (var keysEntryValue in objectEntryValue.Value)
					{
						if (objectDict.ContainsKey(keysEntryValue.Key))
						{
							// Unlike Remove, this leaves an object entry in place even when it
							// becomes empty. GetObjects can then list a name whose GetKeys result
							// is an empty list.
							objectDict.Remove(keysEntryValue.Key);
						}
					}
				}
			}
		}

		public List<string> GetObjects()
		{
			return _syncDict.Keys.ToList<string>();
		}

		public List<string[]> GetKeys(string objectName)
		{
			// An unknown object name gives null, not an empty list.
			if (!_syncDict.ContainsKey(objectName))
				return null;

			return _syncDict[objectName].Values.ToList<string[]>();
		}

		public int Count()
		{
			int count = 0;
			foreach (var objectEntryValue in _syncDict)
			{
				// Counts records across all objects, not the number of objects.
				count += objectEntryValue.Value.Count;
			}

			return count;
		}

		public bool Contains(string objectName, params string[] keys)
		{
			Dictionary<string, string[]> objectDict = null;

			if (_syncDict.TryGetValue(objectName, out objectDict))
			{
				string keyString = string.Join(Entity.PKS.ToString(), keys);
				return objectDict.ContainsKey(keyString);
			}

			return false;
		}
	}
}
