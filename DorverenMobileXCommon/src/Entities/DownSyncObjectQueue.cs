using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.Common.Entities
{
	/// <summary>
	/// Queue of individual objects, identified by up to three keys, waiting to be downloaded; one
	/// row per name and key combination.
	/// </summary>
	public class DownSyncObjectQueue : Entity
	{
		public DownSyncObjectQueue()
		{

		}
		public DownSyncObjectQueue(string objectName, string key1 = null, string key2 = null, string key3 = null)
		{
			ObjectName = objectName;
			Key1 = key1;
			Key2 = key2;
			Key3 = key3;
		}

		/// <summary>
		/// Field Id. Primary Key, Auto Increment
		/// </summary>
		[PrimaryKey]
		[AutoIncrement]
		public override int? Id
		{
			get;
			set;
		}

		/// <summary>
		/// The unique index spans name and all three keys; SQLite treats NULLs as distinct, which
		/// is why inserts check ObjectExists first.
		/// </summary>
		[MaxLength(50)]
		[Indexed(Name = "DownSyncObjectQueue_LogicalKey", Order = 1, Unique = true)]
		public string ObjectName
		{
			get;
			set;
		}

		/// <summary>
		/// Used to merge. Key1 can be empty, Key2 can be empty if key1 is empty. Key3 can be empty if key2 is empty.
		/// </summary>
		[MaxLength(50)]
		[Indexed(Name = "DownSyncObjectQueue_LogicalKey", Order = 2, Unique = true)]
		public string Key1
		{
			get;
			set;
		}

		/// <summary>
		/// Used to merge. Key1 can be empty, Key2 can be empty if key1 is empty. Key3 can be empty if key2 is empty.
		/// </summary>
		[MaxLength(50)]
		[Indexed(Name = "DownSyncObjectQueue_LogicalKey", Order = 3, Unique = true)]
		public string Key2
		{
			get;
			set;
		}

		/// <summary>
		/// Used to merge. Key1 can be empty, Key2 can be empty if key1 is empty. Key3 can be empty if key2 is empty.
		/// </summary>
		[MaxLength(50)]
		[Indexed(Name = "DownSyncObjectQueue_LogicalKey", Order = 4, Unique = true)]
		public string Key3
		{
			get;
			set;
		}

		public static bool ObjectExists(IDataConnection dataConnection, string objectName, string key1 = null, string key2 = null, string key3 = null)
		{
			// A null key matches only NULL, not an empty string; removal treats both alike.
			string sql = "SELECT Id " +
				" FROM DownSyncObjectQueue" +
				" WHERE ObjectName = ?1 " +
				" AND " + (key1 != null ? "Key1 = ?2" : "Key1 IS NULL") +
				" AND " + (key2 != null ? "Key2 = ?3" : "Key2 IS NULL") +
				" AND " + (key3 != null ? "Key3 = ?4" : "Key3 IS NULL") +
				" LIMIT 1";

			// All four arguments are passed even when a key is null, since numbered parameters
			// keep their positions.
			List<DownSyncObjectQueue> result = dataConnection.Query<DownSyncObjectQueue>(sql, objectName, key1, key2, key3);
			if (result != null && result.Count > 0)
			{
				return true;
			}
			return false;
		}

		public static void AddDownSyncObject(IDataConnection dataConnection, string objectName, string key1 = null, string key2 = null, string key3 = null)
		{
			if (!ObjectExists(dataConnection, objectName, key1, key2, key3))
			{
				var downSyncObject = new DownSyncObjectQueue(objectName, key1, key2, key3);
				downSyncObject.Write(dataConnection);
			}
		}
		public static void AddDownSyncObject(IDataConnection dataConnection, DownSyncObjectQueue downSyncObjectQueue)
		{
			if (!ObjectExists(dataConnection, downSyncObjectQueue.ObjectName, downSyncObjectQueue.Key1, downSyncObjectQueue.Key2, downSyncObjectQueue.Key3))
			{
				downSyncObjectQueue.Write(dataConnection);
			}
		}

		public static void AddSyncObjectsInTransaction(IDataConnection dataConnection, List<SyncObject> syncObjects, DownSyncJobTemplate downSyncJobTemplate)
		{
			dataConnection.RunInTransaction(() =>
			{
				string syncObjectType = null;
				string objectName = null;
				// Consecutive objects of the same type reuse the looked-up name; if no job type
				// matches, the name is null.
				foreach (var syncObject in syncObjects)
				{
					//Find queueName by syncObject.ObjectType
					if (syncObjectType != syncObject.ObjectType)
					{
						objectName = null;
						foreach (var jobType in downSyncJobTemplate.JobTypes)
						{
							if (jobType.XmlName == syncObject.ObjectType)
							{
								//found the queueName
								objectName = jobType.SqlName;
								break;
							}
						}
						syncObjectType = syncObject.ObjectType;
					}
					AddDownSyncObject(dataConnection, objectName, syncObject.Key1, syncObject.Key2, syncObject.Key3);
				}
			});
		}

		/// <summary>
		///  If the synchronization object is not added yet, then skip
		/// </summary>
		public static void RemoveSyncObjectsInTransaction(IDataConnection dataConnection, List<SyncObject> syncObjects, DownSyncJobTemplate downSyncJobTemplate)
		{
			dataConnection.RunInTransaction(() =>
			{
				string syncObjectType = null;
				string objectName = null;
				bool key1Empty = false;
				bool key2Empty = false;
				bool key3Empty = false;
				DataCommand deleteCommand = null;
				string sql = "DELETE FROM DownSyncObjectQueue WHERE ObjectName = @objectName AND {0} AND {1} AND {2}";
				string presentKeySQL = "Key{0} = @key{0}";
				// An empty key matches both NULL and empty strings in the table.
				string nullkeySQL = "COALESCE(Key{0}, '') = ''";
				Func<bool, int, string> getKeySQLString = (bool isNullOrEmpty, int keyInt) =>
				{
					return isNullOrEmpty ? string.Format(nullkeySQL, keyInt) : string.Format(presentKeySQL, keyInt);
				};
				foreach (var item in syncObjects)
				{

					//Find queueName by syncObject.ObjectType
					if (syncObjectType != item.ObjectType)
					{
						objectName = null;
						foreach (var jobType in downSyncJobTemplate.JobTypes)
						{
							if (jobType.XmlName == item.ObjectType)
							{
								//found the queueName
								objectName = jobType.SqlName;
								break;
							}
						}
						syncObjectType = item.ObjectType;
					}
					// The delete command is rebuilt only when the pattern of empty keys changes,
					// so sorting input by that pattern saves rebuilds.
					if (deleteCommand == null || string.IsNullOrEmpty(item.Key1) != key1Empty || string.IsNullOrEmpty(item.Key2) != key2Empty || string.IsNullOrEmpty(item.Key3) != key3Empty)
					{
						key1Empty = string.IsNullOrEmpty(item.Key1);
						key2Empty = string.IsNullOrEmpty(item.Key2);
						key3Empty = string.IsNullOrEmpty(item.Key3);
						deleteCommand = new DataCommand(dataConnection, string.Format(sql, getKeySQLString(key1Empty, 1), getKeySQLString(key2Empty, 2), getKeySQLString(key3Empty, 3)));
					}
					deleteCommand.Bind("@objectName", objectName);
					deleteCommand.Bind("@key1", item.Key1);
					deleteCommand.Bind("@key2", item.Key2);
					deleteCommand.Bind("@key3", item.Key3);
					deleteCommand.ExecuteNonQuery();
				}
			});
		}
		private static List<string> GetObjectNames(IDataConnection dataConnection)
		{
			string sql = "SELECT DISTINCT ObjectName " +
				" FROM DownSyncObjectQueue";
			return dataConnection.Query<DownSyncObjectQueue>(sql).Select(x => x.ObjectName).ToList();
		}

		public static List<DownSyncObjectQueue> GetObjects(IDataConnection dataConnection)
		{
			string sql = "SELECT * " +
				" FROM DownSyncObjectQueue";
			return dataConnection.Query<DownSyncObjectQueue>(sql);
		}
		public static List<DownSyncObjectQueue> GetObjects(IDataConnection dataConnection, string objectName)
		{
			string sql = "SELECT * " +
				" FROM DownSyncObjectQueue WHERE ObjectName = ?1";
			return dataConnection.Query<DownSyncObjectQueue>(sql, objectName);
		}
		public void Write(IDataConnection dataConnection)
		{
			dataConnection.WriteObject(this);
		}
	}
}
