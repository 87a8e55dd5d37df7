using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Dorveren.MobileX.Common.Entities
{
	/// <summary>
	/// Cache row for one downloaded or deleted record; rows for the same ObjectName and
	/// PrimaryKeyValue can pile up, and the later Id counts as the newest.
	/// </summary>
	public class DownSyncCache : Entity
	{
		public DownSyncCache() : base()
		{
			// New rows start as ToProcess so the parse step picks them up; the insert SQL sets the
			// same status directly, without this constructor.
			SyncStatus = Status.ToProcess;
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

		public int SyncJobStatusId
		{
			get { return GetValue<int>("SyncJobStatusId"); }
			set { SetValue("SyncJobStatusId", value); }
		}

		/// <summary>
		/// Object Name, e.g. Order, WhConsol
		/// </summary>
		[Indexed(Name = "DownSyncCache_LogicalKey", Order = 1)]
		[MaxLength(50)]
		public string ObjectName
		{
			get { return GetValue<string>("ObjectName"); }
			set { SetValue("ObjectName", value); }
		}

		/// <summary>
		/// Primary Key Value, e.g. 90001056, or any other fields being 1 to 3 "pks" flagged, used to determine uniqueness of the object. "pks" should be unique in each object, otherwise duplication or overlay will happpen each time if the records are storedThis combine with the OBjectName is to deference one cached object to anotheretc. 
		/// </summary>
		[Indexed(Name = "DownSyncCache_LogicalKey", Order = 3)]
		[MaxLength(100)]
		public string PrimaryKeyValue
		{
			get { return GetValue<string>("PrimaryKeyValue"); }
			set { SetValue("PrimaryKeyValue", value); }
		}

		/// <summary>
		/// Filter Key Value, a string to store the "pks" separated by (PKS.ToString()). So that we can use the keyNames(from the object flagged "pks") to convert this FilterKeyValue to FilterKeyList, and use this FilterKeyList to xxxman.Get/Read etc
		/// </summary>
		[MaxLength(100)]
		public string FilterKeyValue
		{
			get { return GetValue<string>("FilterKeyValue"); }
			set { SetValue("FilterKeyValue", value); }
		}

		/// <summary>
		/// Sync Action: Values -> Initial | Change | Delete
		/// </summary>
		[Column("SyncAction")]
		[MaxLength(10)]
		public string SyncActionString
		{
			get { return GetValue<string>("SyncAction"); }
			set { SetValue("SyncAction", value); }
		}
		[Ignore]
		public Action SyncAction
		{
			get { return GetEnum<Action>("SyncAction"); }
			set { SetEnum("SyncAction", value); }
		}

		/// <summary>
		/// the xml retrieved from backoffice, and stored in the cache.
		/// </summary>
		[MaxLength(100000)]
		public string Xml
		{
			get { return GetValue<string>("Xml"); }
			set { SetValue("Xml", value); }
		}

		/// <summary>
		/// SyncStatus. in the beginning, when retrived from backoffice, the SyncStatue should be set to "ToProcess". After converting/parsing, change the SyncStatus to "Parsed" in database, 0r delete this row if conversion is successful.
		/// </summary>
		[Indexed(Name = "DownSyncCache_LogicalKey", Order = 2)]
		[Column("SyncStatus")]
		[MaxLength(15)]
		public string SyncStatusString
		{
			get { return GetValue<string>("SyncStatus"); }
			set { SetValue("SyncStatus", value); }
		}
		[Ignore]
		public Status SyncStatus
		{
			get { return GetEnum<Status>("SyncStatus"); }
			set { SetEnum("SyncStatus", value); }
		}

		public DateTime RecordDate
		{
			get { return GetValue<DateTime>("RecordDate"); }
			set { SetValue("RecordDate", value); }
		}

		public void Write(IDataConnection connection)
		{
			connection.WriteObject(this);
		}

		public static void StoreDownloadedRecords(IDataConnection connection,
			DownSyncJobTemplate downSyncJobTemplate,
			List<XElement> xElements,
			int syncJobStatusId,
			Action<object, string, int, int> progressCallback = null,
			Dictionary<string, string> unprocessedKeys = null,
			bool isInitialLoad = false)
		{
			// Only ToProcess rows are removed, so rows already parsed or processed for the same
			// key survive alongside the new one.
			var sqlDelete = $"DELETE FROM DownSyncCache WHERE [ObjectName] = @objectname AND [PrimaryKeyValue] = @primarykeyvalue AND [SyncStatus] = '{Utils.EnumToLnString(Status.ToProcess)}'";
			// Status and job id are formatted into the SQL text, so the prepared statement is only
			// reusable within one call with the same job id.
			var sqlInsert = $"INSERT INTO DownSyncCache ([ObjectName], [SyncAction], [PrimaryKeyValue], [FilterKeyValue], [Xml], [RecordDate], [SyncStatus], [SyncJobStatusId]) VALUES (?,?,?,?,?,?, '{Utils.EnumToLnString(Status.ToProcess)}',{syncJobStatusId})";
			var transactionSize = 1000;
			// Rows are committed in batches of up to 1000, so a failure midway leaves earlier
			// batches stored.
			connection.TryBeginTransaction(transactionSize);
			// TableName wins over XmlElementName; every row of this call shares one object name.
			var objectName = downSyncJobTemplate.XmlParseJobTemplate.TableName ?? downSyncJobTemplate.XmlParseJobTemplate.XmlElementName;
			var count = xElements.Count;
			for (int i = 0; i < count; i++)
			{
				var xElement = xElements[i];

				var primaryKeyValue = GetSeparatedFieldValueString(xElement, downSyncJobTemplate.XmlParseJobTemplate.PrimaryKeys);
				var filterKeyValue = GetSeparatedFieldValueString(xElement, downSyncJobTemplate.KeyNames);

				//if it is the unprocessed key record, then we need first delete the previous ToProcess status downSyncCache record, then insert new ToProcess record
				if (!isInitialLoad && null != unprocessedKeys && unprocessedKeys.ContainsKey(primaryKeyValue))
				{
					var drDelete = new DataCommand(connection, sqlDelete);
					drDelete.Bind("@objectname", objectName);
					drDelete.Bind("@primarykeyvalue", primaryKeyValue);
					// The delete SQL has no @filterkeyvalue placeholder, so this binding does not
					// narrow the delete.
					drDelete.Bind("@filterkeyvalue", filterKeyValue);
					drDelete.ExecuteNonQuery();
					Logger.Sync("DownSyncCache record deleted: Table {0}, key {1}", objectName, primaryKeyValue);
				}
				// Downloaded rows are always stored as Change, even on initial load.
				var syncAction = Utils.EnumToLnString(Action.Change);
				try
				{
					var result = DataCommand.GetPreparedInsertCommand(connection, sqlInsert, insertCommandName: "StoreDownloadedRecordsDownSyncCache").ExecuteNonQuery(new object[] {
						objectName,
						syncAction,
						primaryKeyValue,
						filterKeyValue,
						xElement.ToString(),
						DateTimeUtils.GetUtcNow(),
					});
				}
				catch (SQLiteException ex)
				{
					// NoMem is reported as the object being too large to download, naming table
					// and key.
					if (ex.Message == "NoMem")
					{
						string ebMsg = CommonAppCore.MessageDictionary["ObjectTooLargeToDownload", $"{objectName} {primaryKeyValue}"];
						Logger.Error(ebMsg + "; " + ex.Message);
						throw new Exception(ebMsg, ex);
					}
					else
					{
						Logger.Error(ex);
						throw;
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex);
					throw;
				}
				// When TryNext says the batch is full, the current batch is committed and a new
				// one opened.
				if (connection.TryNext())
				{
					connection.Commit(throwException: false);
					connection.TryBeginTransaction(transactionSize);
				}

				if (Logger.IsInfoEnabled())
				{
					Logger.Sync("DownSyncCache record added: Table {0}, key {1}", objectName, primaryKeyValue);

				}
				// The index is zero-based, so the last call gets count - 1 with count.
				progressCallback?.Invoke(xElement, primaryKeyValue, i, count);
			}
			// Commits the last partial batch; with an empty list the opened transaction is simply
			// committed.
			connection.Commit(throwException: false);
		}
		public static void StoreDeletedRecords(IDataConnection connection,
			DownSyncJobTemplate downSyncJobTemplate,
			List<SyncObject> syncObjects,
			int syncJobStatusId,
			Action<object, string, int, int> progressCallback = null)
		{
			// Without key names no deletion marker can be built, so the call stores nothing.
			if (downSyncJobTemplate.KeyNames == null)
				return;

			var sqlInsert = $"INSERT INTO DownSyncCache ([ObjectName], [SyncAction], [PrimaryKeyValue], [FilterKeyValue], [Xml], [RecordDate], [SyncStatus], [SyncJobStatusId]) VALUES (@objectname, @syncaction, @primarykeyvalue, @filterkeyvalue, @xml, @recorddate, '{Utils.EnumToLnString(Status.ToProcess)}',{syncJobStatusId})";
			var transactionSize = 1000;
			connection.TryBeginTransaction(transactionSize);

			var objectName = downSyncJobTemplate.XmlParseJobTemplate.TableName ?? downSyncJobTemplate.XmlParseJobTemplate.XmlElementName;
			var count = syncObjects.Count;
			for (int i = 0; i < count; i++)
			{
				// Key codes are taken in order and matched positionally to KeyNames entries with a
				// non-empty XmlName.
				var filterKeyList = SynchronizationObjectsHelper.ConvertSyncObjectToFilterKeyList(syncObjects[i], downSyncJobTemplate);

				var list = new List<string>();
				foreach (var item in filterKeyList.Keys)
				{
					list.Add(item.KeyCode);
				}

				string filterKeyValue = GetSeparatedFieldValueString(list, downSyncJobTemplate.KeyNames);
				// For deletions the primary key equals the filter key, e.g. "A" and "7" joined by
				// PKS give the same string for both columns.
				string primaryKeyValue = filterKeyValue;
				var syncAction = Utils.EnumToLnString(Action.Delete);

				var drInsert = new DataCommand(connection, sqlInsert);
				drInsert.Bind("@objectname", objectName);
				drInsert.Bind("@syncaction", syncAction);
				drInsert.Bind("@primarykeyvalue", primaryKeyValue);
				drInsert.Bind("@filterkeyvalue", filterKeyValue);
				// @xml is never bound, so deletion rows carry no XML.
				drInsert.Bind("@recorddate", DateTimeUtils.GetUtcNow());
				drInsert.ExecuteNonQuery();

				if (connection.TryNext())
				{
					connection.Commit(throwException: false);
					// Unlike StoreDownloadedRecords, the next batch is opened with
					// BeginTransaction rather than TryBeginTransaction.
					connection.BeginTransaction();
				}

				if (Logger.IsInfoEnabled())
				{
					Logger.Sync("Record added: Table {0}, key {1} of deletion", objectName, filterKeyValue);
				}
				progressCallback?.Invoke(syncObjects[i], primaryKeyValue, i, count);
			}
			connection.Commit(throwException: false);
		}

		/// <summary>
		/// Update the last cached object from the object name and the primary key
		/// The cache can have multiple occurences of the same object and key but not every occurence needs to be updated.
		/// </summary>
		/// <param name="objectName">objectName, e.g. Order</param>
		/// <param name="primaryKeyValue">primarykeyValue, e.g. OrderNumber of Order</param>
		/// <param name="status">Status, e.g. DownSyncCache.Status.ToProcess</param>
		/// <returns>0 Nothing changed, 1 Found and updated.</returns>
		public static int UpdateStatusOfLastCachedObjectKey(IDataConnection connection, string objectName, string primaryKeyValue, DownSyncCache.Status status = DownSyncCache.Status.ToProcess)
		{
			// Returns 0 when no row exists for the key or the row vanished between the two
			// queries.
			int retval = 0;
			// Get id of last cached object
			var selectCommand = @"SELECT MAX(Id) AS Id FROM DownSyncCache WHERE [ObjectName] = ? AND [PrimaryKeyValue] = ? GROUP BY [ObjectName], [PrimaryKeyValue]";
			// The grouped query yields at most one row whose Id is the highest one for this key.
			var lastObject = connection.Query<DownSyncCache>(selectCommand, objectName, primaryKeyValue).FirstOrDefault();
			// Retrieve the actual object
			if (lastObject != null)
			{
				selectCommand = @"SELECT * FROM DownSyncCache WHERE Id = ?";
				var lastOne = connection.Query<DownSyncCache>(selectCommand, lastObject.Id).FirstOrDefault();
				// Update the status
				if (lastOne != null)
				{
					lastOne.SyncStatus = status;
					lastOne.Write(connection);
					retval = 1;
				}
			}
			if (retval == 0)
			{
				Logger.Warn($"LastCachedObject could not be activated as it can't be found in the DownSyncCache (Object: {objectName}, Key: {primaryKeyValue})");
			}
			return retval;
		}

		/// <summary>
		/// Remove all processed items from cache except the last one of each key; processed deletions are all removed.
		/// </summary>
		/// <param name="objectName">objectName, e.g. Order</param>
		public static int RemoveAllButLastProcessedItems(IDataConnection connection, string objectName)
		{
			// Among Processed rows, keeps only the highest Id per key; Delete rows go even if they
			// are the newest. Returns the number of rows removed.
			var sql = "DELETE FROM DownSyncCache WHERE [ObjectName] = @objectname AND [SyncStatus] = @syncstatus AND (Id NOT IN ( SELECT MAX(Id) AS Id FROM DownSyncCache WHERE [ObjectName] = @objectname AND [SyncStatus] = @syncstatus GROUP BY [ObjectName], [PrimaryKeyValue] ) OR SyncAction = @syncaction)";

			var deleteCommand = new DataCommand(connection, sql);
			deleteCommand.Bind("@objectname", objectName);
			deleteCommand.Bind("@syncstatus", Utils.EnumToLnString(Status.Processed));
			deleteCommand.Bind("@syncaction", Utils.EnumToLnString(Action.Delete));

			return deleteCommand.ExecuteNonQuery();
		}

		public static int RemoveAllProcessedItems(IDataConnection connection, string objectName)
		{
			var sql = "DELETE FROM DownSyncCache WHERE [ObjectName] = @objectname AND [SyncStatus] = @syncstatus";

			var deleteCommand = new DataCommand(connection, sql);
			deleteCommand.Bind("@objectname", objectName);
			deleteCommand.Bind("@syncstatus", Utils.EnumToLnString(Status.Processed));

			return deleteCommand.ExecuteNonQuery();
		}
		public static int RemoveDuplicateUnprocessedItems(IDataConnection connection, string objectName)
		{
			// Keeps only the newest ToProcess row per key; rows with another status never count as
			// the newer duplicate.
			var sql = @"DELETE FROM DownSyncCache WHERE DownSyncCache.[ObjectName] = @objectname AND DownSyncCache.[SyncStatus] = @syncstatus AND EXISTS (SELECT DSC2.Id FROM DownSyncCache AS DSC2 WHERE DSC2.[ObjectName] = DownSyncCache.[ObjectName] AND DSC2.PrimaryKeyValue = DownSyncCache.PrimaryKeyValue AND DSC2.[SyncStatus] = @syncstatus AND DSC2.Id > DownSyncCache.Id)";

			var deleteCommand = new DataCommand(connection, sql);
			deleteCommand.Bind("@objectname", objectName);
			deleteCommand.Bind("@syncstatus", Utils.EnumToLnString(Status.ToProcess));

			return deleteCommand.ExecuteNonQuery();
		}

		/// <summary>
		/// Update the status of cache records from the 'Parsed' to the 'Processed'.
		/// </summary>
		public static void UpdateParsedCachedObjectsToProcessed(IDataConnection connection)
		{
			// Applies to every object name at once.
			var sql = "UPDATE DownSyncCache SET [SyncStatus] = @newSyncstatus WHERE [SyncStatus] = @oldSyncstatus";
			var updateCommand = new DataCommand(connection, sql);
			updateCommand.Bind("@oldSyncstatus", Utils.EnumToLnString(Status.Parsed));
			updateCommand.Bind("@newSyncstatus", Utils.EnumToLnString(Status.Processed));
			updateCommand.ExecuteNonQuery();
		}
		public static List<DownSyncCache> GetUnprocessedItems(IDataConnection connection, string objectName)
		{
			// Only the two key columns are loaded; other fields of the returned objects stay
			// empty.
			var selectCommand = "SELECT [PrimaryKeyValue] , [FilterKeyValue] FROM DownSyncCache WHERE [ObjectName] = ? AND [SyncStatus] = ?";
			return connection.Query<DownSyncCache>(selectCommand, objectName, Utils.EnumToLnString(Status.ToProcess));
		}

		public static SynchronizationDict GetParsedItemsDict(IDataConnection connection, string objectName = null)
		{
			var sql = "SELECT [ObjectName],[PrimaryKeyValue] FROM DownSyncCache WHERE [SyncStatus] = ?"
				+ ((objectName == null) ? "" : " AND [ObjectName] = ?");
			List<DownSyncCache> records;
			if (objectName == null)
				records = connection.Query<DownSyncCache>(sql, Utils.EnumToLnString(Status.Parsed));
			else
				records = connection.Query<DownSyncCache>(sql, Utils.EnumToLnString(Status.Parsed), objectName);

			return SynchronizationObjectsHelper.ConvertDownSyncCachesToSynchronizationDict(records);
		}

		public static List<DownSyncCache> GetReparseObjectTypes(IDataConnection connection)
		{
			string sql = $@"SELECT [ObjectName] FROM DownSyncCache WHERE [SyncStatus] = ? GROUP BY [ObjectName]";
			return connection.Query<DownSyncCache>(sql, Utils.EnumToLnString(Status.Reparse));
		}

		public static List<DownSyncCache> GetToProcessObjectTypes(IDataConnection connection)
		{
			string sql = $@"SELECT [ObjectName] FROM DownSyncCache WHERE [SyncStatus] = ? GROUP BY [ObjectName]";
			return connection.Query<DownSyncCache>(sql, Utils.EnumToLnString(Status.ToProcess));
		}
		/// <summary>
		/// Joins the listed fields' XML values with PKS, e.g. "10" and "B" give "10", PKS, "B".
		/// Every field with an XmlName must exist in the element, and at least one must, otherwise
		/// the trailing-separator removal fails.
		/// </summary>
		private static string GetSeparatedFieldValueString(XElement element, TableFields primaryKeys)
		{
			StringBuilder combinedKeys = new StringBuilder();
			foreach (var item in primaryKeys.List)
			{
				if (!string.IsNullOrEmpty(item.XmlName))
				{
					// The trailing PKS added here is stripped after the loop.
					combinedKeys.Append(element.Element(item.XmlName).Value + PKS.ToString());
				}
			}
			//remove the last char "PKS"
			combinedKeys.Remove(combinedKeys.Length - 1, 1);
			return combinedKeys.ToString();
		}

		/// <summary>
		/// keyValues must hold at least as many entries as there are fields with a non-empty
		/// XmlName.
		/// </summary>
		private static string GetSeparatedFieldValueString(List<string> keyValues, TableFields primaryKeys)
		{
			StringBuilder combinedKeys = new StringBuilder();
			int i = 0;
			foreach (var item in primaryKeys.List)
			{
				if (!string.IsNullOrEmpty(item.XmlName))
				{
					combinedKeys.Append(keyValues[i] + PKS.ToString());
					i++;
				}
			}
			//remove the last char "PKS"
			combinedKeys.Remove(combinedKeys.Length - 1, 1);
			return combinedKeys.ToString();
		}

		public enum Action
		{
			Unknown,
			Initial,
			Change,
			Delete
		}

		public enum Status
		{
			Unknown,
			ToProcess,
			Parsed,
			Processed,
			Waiting,
			Reparse,
		}
	}
}
