/*
 * Converts synchronization records between queue rows (DownSyncObjectQueue), cache rows
 * (DownSyncCache), SynchronizationDict, SyncObject and FilterKeysList. Object names are SQL names
 * and object types are XML names. They are translated by scanning the job types of each
 * DownSyncJobTemplate in list order, where the first match wins and no match gives null. Every
 * SyncObject built here gets the Change action. Keys travel as up to three fields, Key1 to Key3,
 * or as one string joined with Entity.PKS.
 */
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Sync;

namespace Dorveren.MobileX.Common
{
	public static class SynchronizationObjectsHelper
	{
		public static List<SyncObject> ConvertDownSyncObjectsToSyncObjects(List<DownSyncObjectQueue> downSyncObjects, List<DownSyncJobTemplate> downSyncJobTemplates)
		{
			List<SyncObject> syncObjects = new List<SyncObject>();

			// Caches the type for each object name within this call, so each distinct name scans
			// the templates once. A null result is cached as well.
			Dictionary<string, string> objectTypeDict = new Dictionary<string, string>(); // adapter name, type
			string action = DownSyncCache.Action.Change.EnumToLnString();
			foreach (DownSyncObjectQueue downSyncObject in downSyncObjects)
			{
				string objectType;
				if (!objectTypeDict.TryGetValue(downSyncObject.ObjectName, out objectType))
				{
					// Can be null when no job type has this SQL name. The SyncObject is still
					// built.
					objectType = ConvertObjectNameToType(downSyncObject.ObjectName, downSyncJobTemplates);
					objectTypeDict.Add(downSyncObject.ObjectName, objectType);
				}

				SyncObject syncObject = new SyncObject();
				syncObject.ObjectName = downSyncObject.ObjectName;
				syncObject.ObjectType = objectType;
				syncObject.Key1 = downSyncObject.Key1;
				syncObject.Key2 = downSyncObject.Key2;
				syncObject.Key3 = downSyncObject.Key3;
				syncObject.Action = action;

				syncObjects.Add(syncObject);
			}

			return syncObjects;
		}

		private static string ConvertObjectTypeToName(string xmlObjectType, List<DownSyncJobTemplate> downSyncJobTemplates)
		{
			foreach (var downSyncJobTemplate in downSyncJobTemplates)
			{
				foreach (var jobType in downSyncJobTemplate.JobTypes)
				{
					if (jobType.XmlName == xmlObjectType)
					{
						return jobType.SqlName;
					}
				}
			}

			return null;

		}

		private static string ConvertObjectNameToType(string sqlObjectName, List<DownSyncJobTemplate> downSyncJobTemplates)
		{
			foreach (var downSyncJobTemplate in downSyncJobTemplates)
			{
				foreach (var jobType in downSyncJobTemplate.JobTypes)
				{
					if (jobType.SqlName == sqlObjectName)
					{
						return jobType.XmlName;
					}
				}
			}

			return null;
		}

		public static SynchronizationDict ConvertDownSyncObjectsToSyncchronizationDict(List<DownSyncObjectQueue> downSyncObjects)
		{
			var syncDict = new SynchronizationDict();

			foreach (var downSyncObject in downSyncObjects)
			{
				string[] keys = null;
				// The key count is set by the last non-null key. If Key3 is set, all three are
				// used even when Key2 is null: Key1 "A", Key2 null and Key3 "C" give {"A", null,
				// "C"}. If only Key1 is present, a one-element array is used even when Key1 is
				// null.
				if (downSyncObject.Key3 != null)
				{
					keys = new string[] { downSyncObject.Key1, downSyncObject.Key2, downSyncObject.Key3 };
				}
				else if (downSyncObject.Key2 != null)
				{
					keys = new string[] { downSyncObject.Key1, downSyncObject.Key2 };
				}
				else
				{
					keys = new string[] { downSyncObject.Key1 };
				}
				syncDict.Add(downSyncObject.ObjectName, keys);
			}

			return syncDict;
		}

		public static List<SyncObject> ConvertSynchronizationDictToSyncObjects(SynchronizationDict syncDict, List<DownSyncJobTemplate> downSyncJobTemplates)
		{
			List<SyncObject> syncObjects = new List<SyncObject>();

			string action = DownSyncCache.Action.Change.EnumToLnString();
			foreach (var sqlObjectName in syncDict.GetObjects())
			{
				// Looked up once per object name and shared by all of its records. It can be null.
				string xmlObjectType = ConvertObjectNameToType(sqlObjectName, downSyncJobTemplates);
				foreach (var keys in syncDict.GetKeys(sqlObjectName))
				{
					SyncObject syncObject = new SyncObject();
					syncObject.ObjectName = sqlObjectName;
					syncObject.ObjectType = xmlObjectType;
					// Arrays shorter than three leave the later keys unset. Values past the third
					// are dropped.
					if (keys.Length > 0) { syncObject.Key1 = keys[0]; }
					if (keys.Length > 1) { syncObject.Key2 = keys[1]; }
					if (keys.Length > 2) { syncObject.Key3 = keys[2]; }
					syncObject.Action = action;

					syncObjects.Add(syncObject);
				}
			}

			return syncObjects;
		}

		public static List<DownSyncObjectQueue> ConvertSyncObjectsToDownSyncObjects(List<SyncObject> syncObjects, List<DownSyncJobTemplate> downSyncJobTemplates)
		{
			var downSyncObjects = new List<DownSyncObjectQueue>();

			// Keyed by object type; a null ObjectType on a sync object is looked up without the
			// dictionary.
			Dictionary<string, string> objectTypeDict = new Dictionary<string, string>(); // type, sqlName
			string action = DownSyncCache.Action.Change.EnumToLnString();
			foreach (var syncObject in syncObjects)
			{
				string objectName;
				// A Dictionary cannot take a null key, so a null type skips the cache. The lookup
				// then matches a job type whose XmlName is also null.
				if (syncObject.ObjectType == null)
				{
					objectName = ConvertObjectTypeToName(syncObject.ObjectType, downSyncJobTemplates);
				}
				else if (!objectTypeDict.TryGetValue(syncObject.ObjectType, out objectName))
				{
					objectName = ConvertObjectTypeToName(syncObject.ObjectType, downSyncJobTemplates);
					objectTypeDict.Add(syncObject.ObjectType, objectName);
				}

				var downSyncCache = new DownSyncObjectQueue();
				// Only the name and the three keys are copied. The sync object's Action is not.
				downSyncCache.ObjectName = objectName;
				downSyncCache.Key1 = syncObject.Key1;
				downSyncCache.Key2 = syncObject.Key2;
				downSyncCache.Key3 = syncObject.Key3;

				downSyncObjects.Add(downSyncCache);
			}

			return downSyncObjects;
		}

		public static SynchronizationDict ConvertDownSyncCachesToSynchronizationDict(List<DownSyncCache> downSyncCaches)
		{
			var syncDict = new SynchronizationDict();

			foreach (var downSyncCache in downSyncCaches)
			{
				// The stored primary key is split on the same separator that
				// SynchronizationDict.Add joins with, so each part becomes one key.
				syncDict.Add(downSyncCache.ObjectName, downSyncCache.PrimaryKeyValue.Split(Entity.PKS));
			}

			return syncDict;
		}

		public static FilterKeysList ConvertSyncObjectToFilterKeyList(SyncObject syncObject, DownSyncJobTemplate downSyncJobTemplate)
		{
			FilterKeysList filterKeysList = new FilterKeysList();
			filterKeysList.Action = syncObject.Action;

			int index = 0;
			// The index counts every key field, including ones with a blank XmlName. A blank field
			// adds no filter key but still uses up its position. For example, XmlNames "a", "" and
			// "c" give filter keys from Key1 and Key3. Fields past the third add nothing.
			foreach (Field filter in downSyncJobTemplate.KeyNames.List)
			{
				if (!string.IsNullOrWhiteSpace(filter.XmlName))
				{
					if (index == 0)
					{
						filterKeysList.Keys.Add(new FilterKey(syncObject.Key1));
					}
					else if (index == 1)
					{
						filterKeysList.Keys.Add(new FilterKey(syncObject.Key2));
					}
					else if (index == 2)
					{
						filterKeysList.Keys.Add(new FilterKey(syncObject.Key3));
					}
				}
				index++;
			}

			filterKeysList.SyncObject = syncObject;

			return filterKeysList;
		}

		public static SyncObject ConvertObjectNameAndPrimaryKeyToSyncObject(string objectName, string objectKey, List<DownSyncJobTemplate> downSyncJobTemplates)
		{
			// Key values come from splitting the joined primary key on Entity.PKS, in key-field
			// order.
			string[] keyValues = objectKey.Split(Entity.PKS);

			SyncObject syncObject = new SyncObject();
			syncObject.ObjectName = objectName;
			syncObject.ObjectType = ConvertObjectNameToType(objectName, downSyncJobTemplates);

			// Null when no template has this object name, and the keys are then left unset.
			var downSyncJobTemplate = GetDownSyncJobTemplate(objectName, downSyncJobTemplates);

			//iterate thought jobtype keys and apply filter values
			int valueIndex = 0;
			int keyIndex = 0;
			if (downSyncJobTemplate != null)
			foreach (Field filter in downSyncJobTemplate.KeyNames.List)
			{
				// A blank XmlName moves to the next key slot without using up a value. In the same
				// pass a value can still fill the new slot. For example, KeyNames "", "x", "y"
				// with key "P" PKS "Q" give Key2 = P and Key3 = Q. The third field finds no value
				// left.
				if (string.IsNullOrWhiteSpace(filter.XmlName))
				{
					keyIndex++;
				}

				if (keyValues.Length > valueIndex)
				{
					if (keyIndex == 0)
					{
						syncObject.Key1 = keyValues[valueIndex];
					}
					else if (keyIndex == 1)
					{
						syncObject.Key2 = keyValues[valueIndex];
					}
					else if (keyIndex == 2)
					{
						syncObject.Key3 = keyValues[valueIndex];
					}
					valueIndex++;
					// The slot and the value advance together, so each value goes to its own slot
					// in order, after any skipped slots.
					keyIndex++;
				}

			}

			syncObject.Action = DownSyncCache.Action.Change.EnumToLnString();

			return syncObject;
		}

		/// <summary>
		/// Finds the first template with a job type of this SQL name, in the same order that
		/// ConvertObjectNameToType uses.
		/// </summary>
		private static DownSyncJobTemplate GetDownSyncJobTemplate(string sqlObjectName, List<DownSyncJobTemplate> downSyncJobTemplates)
		{
			foreach (var downSyncJobTemplate in downSyncJobTemplates)
			{
				foreach (var jobType in downSyncJobTemplate.JobTypes)
				{
					if (jobType.SqlName == sqlObjectName)
					{
						return downSyncJobTemplate;
					}
				}
			}

			return null;
		}
	}
}
