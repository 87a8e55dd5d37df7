using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using SQLite;
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Entities
{
	public class DownSyncQueue : Entity
	{
		public DownSyncQueue()
		{

		}
		public DownSyncQueue(string objectName)
		{
			ObjectName = objectName;
			Status = DownSyncStatus.ToDownSync;
		}

		/// <summary>
		/// Field Id. Primary Key, Auto Increment
		/// </summary>
		[PrimaryKey]
		[AutoIncrement]
		public override int? Id
		{
			get { return GetValue<int?>("Id"); }
			set { SetValue("Id", value); }
		}

		[MaxLength(50)]
		public string ObjectName
		{
			get { return GetValue<string>("ObjectName"); }
			set { SetValue("ObjectName", value); }
		}

		[Column("Status")]
		[MaxLength(15)]
		public string StatusString
		{
			get { return GetValue<string>("Status"); }
			set { SetValue("Status", value); }
		}
		/// <summary>
		/// Not mapped to a column; reads and writes the same stored value as StatusString,
		/// converted to and from the enum.
		/// </summary>
		[Ignore]
		public DownSyncStatus Status
		{
			get { return GetEnum<DownSyncStatus>("Status"); }
			set { SetEnum("Status", value); }
		}
		public int? SyncJobStatusId
		{
			get { return GetValue<int?>("SyncJobStatusId"); }
			set { SetValue("SyncJobStatusId", value); }
		}

		public static bool ObjectNameExists(IDataConnection dataConnection, string objectName)
		{
			string sql = "SELECT * " +
				" FROM DownSyncQueue" +
				" WHERE ObjectName = ?1 " +
				" AND (Status = ?2 OR Status = ?3)";

			List<DownSyncQueue> result = dataConnection.Query<DownSyncQueue>(sql, objectName, Utils.EnumToLnString(DownSyncStatus.ToDownSync), Utils.EnumToLnString(DownSyncStatus.DownSynced));
			if (result != null && result.Count > 0)
			{
				return true;
			}
			return false;
		}
		public static List<DownSyncQueue> GetObjectsToDownSync(IDataConnection dataConnection)
		{
			string sql = "SELECT * " +
				" FROM DownSyncQueue" +
				" WHERE Status = ? ";
			return dataConnection.Query<DownSyncQueue>(sql, Utils.EnumToLnString(DownSyncStatus.ToDownSync));
		}
		public static List<DownSyncQueue> GetObjectsToParse(IDataConnection dataConnection)
		{
			string sql = "SELECT * " +
				" FROM DownSyncQueue" +
				" WHERE Status = ? ";
			return dataConnection.Query<DownSyncQueue>(sql, Utils.EnumToLnString(DownSyncStatus.DownSynced));
		}
		public static bool HasObjectsToProcess(IDataConnection dataConnection)
		{
			string sql = "SELECT * " +
				" FROM DownSyncQueue" +
				" WHERE Status = ?1 OR Status = ?2 LIMIT 1";
			// LIMIT 1 means at most one row is loaded, since the caller only needs to know whether
			// any exists.
			var result = dataConnection.Query<DownSyncQueue>(sql, Utils.EnumToLnString(DownSyncStatus.ToDownSync), Utils.EnumToLnString(DownSyncStatus.DownSynced));
			return result.Count > 0;
		}
		/// <summary>
		/// Queues the root table of the given table's template, not the table itself, and hands
		/// that root template back through rootJobTemplate. Returns false for unknown tables or
		/// when already queued.
		/// </summary>
		public static bool AddDownSyncObject(IDataConnection dataConnection, string tableName, ref XmlParseJobTemplate rootJobTemplate)
		{
			bool retVal = false;
			// An unknown table name returns false and leaves rootJobTemplate as it was passed in.
			if (CommonAppCore.TableTemplateDictionary.TryGetValue(tableName, out var tableTemplate))
			{
				rootJobTemplate = XmlParseJobTemplate.GetRootTemplate(ref tableTemplate);
				// Tables sharing one root map to a single queue row, e.g. two child tables under
				// the same root both queue that root's TableName.
				var queueName = rootJobTemplate.TableName;
				retVal = AddDownSyncObject(dataConnection, queueName);
			}
			return retVal;
		}
		/// <summary>
		/// Returns true only when a new row was written.
		/// </summary>
		public static bool AddDownSyncObject(IDataConnection dataConnection, string objectName)
		{
			bool retVal = false;
			if (!ObjectNameExists(dataConnection, objectName))
			{
				var downSyncQueue = new DownSyncQueue(objectName);
				downSyncQueue.Write(dataConnection);
				retVal = true;
			}
			return retVal;
		}
		public static void SetStatusToDownSynced(IDataConnection dataConnection, string objectName, int? syncJobStatusId)
		{
			string sql = "SELECT * " +
				" FROM DownSyncQueue" +
				" WHERE ObjectName = ?1 " +
				" AND Status IS ?2 ";

			foreach (var item in dataConnection.Query<DownSyncQueue>(sql, objectName, Utils.EnumToLnString(DownSyncStatus.ToDownSync)))
			{
				item.Status = DownSyncStatus.DownSynced;
				// Records which sync job downloaded this object.
				item.SyncJobStatusId = syncJobStatusId;
				item.Write(dataConnection);
			}
		}
		public static void SetStatusToParsed(IDataConnection dataConnection, string objectName)
		{
			string sql = "SELECT * " +
				" FROM DownSyncQueue" +
				" WHERE ObjectName = ?1 " +
				" AND Status IS ?2 ";

			foreach (var item in dataConnection.Query<DownSyncQueue>(sql, objectName, Utils.EnumToLnString(DownSyncStatus.DownSynced)))
			{
				item.Status = DownSyncStatus.Parsed;
				item.Write(dataConnection);
			}
		}
		/// <summary>
		/// Marks every pending object regardless of name.
		/// </summary>
		public static void SetStatusToSkippedDueToFullDataDownload(IDataConnection dataConnection)
		{
			string sql = "SELECT * " +
				" FROM DownSyncQueue" +
				" WHERE Status IS ?1 ";

			foreach (var item in dataConnection.Query<DownSyncQueue>(sql, Utils.EnumToLnString(DownSyncStatus.ToDownSync)))
			{
				item.Status = DownSyncStatus.SkippedDueToFullDataDownload;
				item.Write(dataConnection);
			}
		}

		public void Write(IDataConnection dataConnection)
		{
			dataConnection.WriteObject(this);
		}
	}
}
