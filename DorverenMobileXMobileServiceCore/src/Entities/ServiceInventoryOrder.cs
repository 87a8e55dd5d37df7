/*
 * Stores per-warehouse, per-item inventory order quantities in a local SQLite table and moves them
 * through the up-sync queue. Each quantity lives in memory as an LnQuantity, but only its
 * flattened value, unit and display-format columns are persisted. Submit picks rows with a
 * positive ordered quantity whose local change is newer than any queued sync entry. For each one
 * it adds the ordered quantity to the local cumulative total, writes a queued submit, and then
 * zeroes the ordered quantity in a second save. Delete uses the queue status to choose between
 * marking a row for deletion and deleting it through the connection, while feature-flag-gated
 * cleanup methods prune rows and orphaned history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using SQLite;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.Entities {
	public class ServiceInventoryOrder : SubmittableEntity {
		/// <summary>
		/// The integer Id always reads as null and ignores writes, so rows are identified only by
		/// the string Pk.
		/// </summary>
		public override int? Id { get => null; set {} }
		/// <summary>
		/// When no Pk has been stored, the key is built as WarehouseCode + Entity.PKS + ItemCode;
		/// for example warehouse "W1" and item "I9" give "W1", then the separator, then "I9".
		/// </summary>
		[PrimaryKey, MaxLength(255)] public override string Pk { get => GetValue<string>() ?? $"{WarehouseCode}{Entity.PKS}{ItemCode}"; set => SetValue<string, ServiceInventoryOrder>(nameof(Pk), value); }

		[MaxLength(6)] public string WarehouseCode { get => GetValue<string>(); set => SetValue(value); }
		[MaxLength(47)] public string ItemCode { get => GetValue<string>(); set => SetValue(value); }
		/// <summary>
		/// The guard skips the assignment when both the incoming value and the current quantity are
		/// null, so clearing an absent quantity never creates an LnQuantity object.
		/// </summary>
		public double? OnOrderQuantityValue { get => OnOrderQuantity?.Value; set { if (value != null || OnOrderQuantity != null) OnOrderQuantity = new LnQuantity(OnOrderQuantity, value);}}
		[MaxLength(3)] public string OnOrderQuantityUnitCode { get => OnOrderQuantity?.Unit; set { if (value != null || OnOrderQuantity != null) OnOrderQuantity = new LnQuantity(OnOrderQuantity, null, unit: value); }}
		[MaxLength(20)] public string OnOrderQuantityDisplayFormat { get => OnOrderQuantity?.DisplayFormat; set { if (value != null || OnOrderQuantity != null) OnOrderQuantity = new LnQuantity(OnOrderQuantity, null, (string)null, value);}}
		/// <summary>
		/// Marked [Ignore], so the object itself is not a column; only the three flattened
		/// properties above are read from and written to the table.
		/// </summary>
		[Ignore] public LnQuantity OnOrderQuantity { get => GetValue<LnQuantity>(); set => SetValue(value); }
		public double? ToOrderQuantityValue { get => ToOrderQuantity?.Value; set { if (value != null || ToOrderQuantity != null) ToOrderQuantity = new LnQuantity(ToOrderQuantity, value);}}
		/// <summary>
		/// Unlike the on-order and ordered quantities, the to-order quantity has only a value
		/// column, with no unit or display format.
		/// </summary>
		[Ignore] public LnQuantity ToOrderQuantity { get => GetValue<LnQuantity>(); set => SetValue(value); }
		
		public double? OrderedQuantityValue { get => OrderedQuantity?.Value; set { if (value != null || OrderedQuantity != null) OrderedQuantity = new LnQuantity(OrderedQuantity, value);}}
		[MaxLength(3)] public string OrderedQuantityUnitCode { get => OrderedQuantity?.Unit; set { if (value != null || OrderedQuantity != null) OrderedQuantity = new LnQuantity(OrderedQuantity, null, unit: value);}}
		[Ignore] public LnQuantity OrderedQuantity { get => GetValue<LnQuantity>(); set => SetValue(value); }
		public double? LocalCumulativeQuantityValue { get => LocalCumulativeQuantity?.Value; set { if (value != null || LocalCumulativeQuantity != null) LocalCumulativeQuantity = new LnQuantity(LocalCumulativeQuantity, value);}}
		/// <summary>
		/// Submit adds each ordered quantity into this running total.
		/// </summary>
		[Ignore] public LnQuantity LocalCumulativeQuantity { get => GetValue<LnQuantity>(); set => SetValue(value); }

		/// <summary>
		/// Submit passes this value as the transactionId of its queued save.
		/// </summary>
		public int? TransactionId { 
			get { return GetValue<int?>(); } 
			set { SetValue<int?>(value); } 
		}

		/// <summary>
		/// The warehouse code is bound to the positional parameter, and the query returns every row
		/// for that warehouse.
		/// </summary>
		public static List<ServiceInventoryOrder> GetServiceInventoryOrders(IDataConnection connection, string warehouseCode)
		{
			string sql = "SELECT * FROM ServiceInventoryOrder WHERE WarehouseCode = ? ";
			return connection.Query<ServiceInventoryOrder>(sql, warehouseCode);
		}

		/// <summary>
		/// The row's state is set to New before inserting. The readable identifier comes from
		/// ServiceOrder, built from the warehouse code rather than from this row's Pk.
		/// </summary>
		public WriteResult Insert(IDataConnection connection) {
			State = UpdatableEntityState.New;
			var readableIdentifier = ServiceOrder.GetReadableIdentifier(connection, WarehouseCode, ReadableIdentifierType.Code);
			return connection.Insert<ServiceInventoryOrder, ServiceInventoryOrder.History>(this, readableIdentifier);
		}

		public WriteResult Save(IDataConnection connection, WriteAction writeAction = WriteAction.Default, bool updateUpSyncQueue = false, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false, bool clearLocalChangeTime = false, int? transactionId = null) {
			// If both flags are true, the clearing step runs second, so LocalChangeTime ends up
			// null.
			if (autoUpdateLocalChangeTime) {
				LocalChangeTime = DateTime.UtcNow;
			}
			if (clearLocalChangeTime) {
				LocalChangeTime = null;
			}

			Logger.JobQueue("START WRITE SERVICEINVENTORYORDER UPDATE");
			// The identifier is looked up from the stored row by Pk, so it is an empty string when
			// no row with that Pk exists yet.
			var readableId = GetReadableIdentifier(connection);
			var writeResult = connection.Write<ServiceInventoryOrder, ServiceInventoryOrder.History>(this, objectIdentificationText: readableId, entityPathIdentificationText: null, entityIdentificationText: null, writeAction: writeAction, updateUpSyncQueue: updateUpSyncQueue, transactionId: transactionId,
				autoUpdateLocalChangeTime: autoUpdateLocalChangeTime, clearDirtyFields: clearDirtyFields, clearLocalChangeTime: clearLocalChangeTime);
			Logger.JobQueue("READY WRITE SERVICEINVENTORYORDER UPDATE");
			return writeResult;
		}

		/// <summary>
		/// Returns null when no row matches the key. A row that already has a Waiting or Sent queue
		/// entry only gets a ToDelete result, with no database change.
		/// </summary>
		public new static DeleteResult Delete(IDataConnection connection, IPrimaryKey keyObject) {
			DeleteResult deleteResult = null;
			var deleteModel = ServiceInventoryOrderDeleteModel.GetLocalDeletionList(connection, keyObject.Pk).FirstOrDefault();
			if (deleteModel != null) {
				if (deleteModel.HasBeenSynced) {
					deleteResult = new DeleteResult(DeleteState.ToDelete);
				} else {
					var readableIdentifier = deleteModel.GetReadableIdentifier(connection);
					const string parameter = "";
					// HasBeenSynced is false in this branch, so the final flag reduces to whether
					// the row's state is something other than New.
					deleteResult = connection.Delete<ServiceInventoryOrder, ServiceInventoryOrder.History>("ServiceInventoryOrder", deleteModel.Pk, "ServiceInventoryOrder", deleteModel.Pk, readableIdentifier, parameter, readableIdentifier, deleteModel.State != UpdatableEntityState.New || deleteModel.HasBeenSynced);
				}
			}

			return deleteResult;
		}

		public new static void Submit(IDataConnection connection, object entity = null) {
			var submitList = SubmitQuery(connection, entity);
			foreach (var serviceInventoryOrder in submitList) {
				var updateState = WriteAction.Submit;
				// A null cumulative is treated as 0: null plus ordered 5 gives 5, and 5 plus
				// ordered 3 gives 8. SubmitQuery only returns rows whose ordered value is above 0,
				// so the addend is never null here.
				serviceInventoryOrder.LocalCumulativeQuantityValue = (serviceInventoryOrder.LocalCumulativeQuantityValue == null ? 0 : serviceInventoryOrder.LocalCumulativeQuantityValue) + serviceInventoryOrder.OrderedQuantityValue;
				serviceInventoryOrder.HandledByCode = AppCore.CompanyPreferences.ServiceEngineerId;
				// This is the positional form of Submit action, updateUpSyncQueue true,
				// autoUpdateLocalChangeTime false, clearDirtyFields false, clearLocalChangeTime
				// false, plus the row's transaction id.
				serviceInventoryOrder.Save(connection,updateState,true,false, false, false, serviceInventoryOrder.TransactionId);
				// Zeroing the ordered quantity drops the row out of SubmitQuery, because that
				// query requires a value above 0. A later Submit therefore does not send the same
				// quantity again.
				serviceInventoryOrder.OrderedQuantityValue = 0;
				// The second save does not touch the queue and keeps LocalChangeTime unchanged,
				// but it clears dirty fields.
				serviceInventoryOrder.Save(connection,WriteAction.Default, false, false, true);
			}
			// The submitted event is published only when at least one row was processed.
			if (submitList.Count > 0) {
				CommonAppCore.EventBus.PublishAsync(new EntitySubmitted(nameof(ServiceInventoryOrder)));
			}
		}

		new public static bool SubmitExists(IDataConnection connection) {
			// LIMIT 1 stops the query at the first candidate, which is enough for an existence
			// check.
			var submitList = SubmitQuery(connection, null, true);
			return submitList.FirstOrDefault() != null;
		}

		static new List<ServiceInventoryOrder> SubmitQuery(IDataConnection connection, object entity = null, bool oneRecord = false) {
			// A row qualifies when it has a local change and either has never been queued or its
			// queue entry is older. For example, a queue time of 10 and a row time of 15
			// qualifies. A dangling UpSyncQueueId with no matching queue row is excluded.
			var sql = $@"SELECT SIO.* FROM {nameof(ServiceInventoryOrder)} AS SIO 
						 LEFT JOIN UpSyncQueue AS USQ
					  ON SIO.UpSyncQueueId = USQ.Id 
						WHERE SIO.LocalChangeTime IS NOT NULL
							AND (SIO.UpSyncQueueId IS NULL OR (
									USQ.Id IS NOT NULL
									AND USQ.LocalChangeTime < SIO.LocalChangeTime
								)
							)
							AND COALESCE(SIO.OrderedQuantityValue,0) > 0";

			if (oneRecord) {
				sql += " LIMIT 1 ";
			} 
			return connection.Query<ServiceInventoryOrder>(sql);
		}

		/// <summary>
		/// Runs only under PerformanceImprovements, and empties the table when neither BenchStock
		/// nor OrderedMaterials is active or waiting for a feature data update.
		/// </summary>
		public static void DeleteAllIfApplicable(IDataConnection dataConnection) {
			if (!FeatureActive.Instance.IsActive("PerformanceImprovements")) {
				return;
			}
			if (!FeatureActive.Instance.IsActive("BenchStock") 
			&& !FeatureActive.Instance.IsActive("OrderedMaterials")
			&& !FeatureDataUpdate.ToUpdateFeatureExists(dataConnection, "BenchStock")
			&& !FeatureDataUpdate.ToUpdateFeatureExists(dataConnection, "OrderedMaterials")) 
			{
				dataConnection.DeleteAll<ServiceInventoryOrder>();
			}
		}
		/// <summary>
		/// Runs under the opposite feature condition to DeleteAllIfApplicable and removes rows
		/// whose warehouse has no matching ServiceCar.
		/// </summary>
		public static void DeleteNonCarWarehouseRecords(IDataConnection dataConnection) {
			if (!FeatureActive.Instance.IsActive("PerformanceImprovements")) {
				return;
			}
			var exists = "";
			if (FeatureActive.Instance.IsActive("BenchStock") 
			|| FeatureActive.Instance.IsActive("OrderedMaterials")
			|| FeatureDataUpdate.ToUpdateFeatureExists(dataConnection, "BenchStock")
			|| FeatureDataUpdate.ToUpdateFeatureExists(dataConnection, "OrderedMaterials")
			) {
				// When not all warehouses may be used, the subquery also requires a
				// WarehouseAuthorization row. A car in an unauthorized warehouse then does not
				// keep its rows.
				if (!AppCore.CompanyPreferences.CanUseAllWarehouses) {
					exists = $" JOIN WarehouseAuthorization AS WHA ON WHA.WarehouseCode = SVC.WarehouseCode";
				}
				var sql = $@"SELECT * FROM ServiceInventoryOrder AS SIO 
						WHERE NOT EXISTS (SELECT * FROM ServiceCar AS SVC{exists} WHERE SVC.WarehouseCode = SIO.WarehouseCode LIMIT 1)";
				var results = dataConnection.Query<ServiceInventoryOrder>(sql);
				foreach (ServiceInventoryOrder serviceInventoryOrder in results) {
					// Each row is removed one at a time by its Pk.
					dataConnection.DeleteLocal<ServiceInventoryOrder>(serviceInventoryOrder.Pk);
				}
			}
		}

		public override string GetObjectType() {
			return nameof(ServiceInventoryOrder);
		}

		public override string GetObjectPk() {
			return Pk;
		}

		public override string GetEntityKey() {
			return "";
		}
		
		public override string GetReadableIdentifier(IDataConnection connection) 
		{
			return ServiceInventoryOrderReadableIdentifier.GetReadableIdentifier(connection, Pk, ReadableIdentifierType.Code);
		}

		/// <summary>
		/// Reports locked as soon as any LockIndicator row exists for this object type.
		/// </summary>
		public static bool CheckLock(IDataConnection connection, string employeeCode = null) {
			bool locked = false;
			string sql = @"SELECT Id FROM LockIndicator WHERE ObjectType = ?1 LIMIT 1";
			var records = connection.Query<LockIndicator>(sql, nameof(ServiceInventoryOrder));
			if (records.Count > 0) {
				locked = true;
			}
			return locked;
		}

		/// <summary>
		/// Cleans (deletes) older history rows from the ___History table
		/// </summary>
		/// <returns>returns the number of records in the ___History table</returns>
		public static int CleanHistory(IDataConnection connection, string objectPk) {
			// Removes every history row for the given Pk. The returned count covers the whole
			// history table, not just that Pk.
			string sql = @"DELETE FROM ServiceInventoryOrder_History WHERE Pk = @pk";
			Dorveren.MobileX.Common.DataCommand deleteCmd = new Dorveren.MobileX.Common.DataCommand(connection, sql);
			deleteCmd.Bind("@pk", objectPk);
			deleteCmd.ExecuteNonQuery();
			return RecordCount.GetRecordCount(connection, "ServiceInventoryOrder_History");
		}

		/// <summary>
		/// Cleans (deletes) older rows from the ___ table
		/// </summary>
		public static int CleanTable(IDataConnection connection, string arg) {
			int count = 0;
			// Deletes rows that have no pending local change and an on-order quantity of null or
			// 0.
			string sql = @"DELETE FROM ServiceInventoryOrder WHERE LocalChangeTime IS NULL AND COALESCE(OnOrderQuantityValue, 0) = 0";
			DataCommand deleteCmd = new DataCommand(connection, sql);
			deleteCmd.ExecuteNonQuery();
			// This runs after the row delete, so history for rows removed in the step above is
			// also dropped.
			sql = @"DELETE FROM ServiceInventoryOrder_History WHERE Pk NOT IN ( SELECT Pk FROM ServiceInventoryOrder )";
			DataCommand deleteHistoryCmd = new DataCommand(connection, sql);
			deleteHistoryCmd.ExecuteNonQuery();
			return count;
		}

		/// <summary>
		/// Carries the extra HasBeenSynced column that Delete uses to choose between marking and
		/// deleting.
		/// </summary>
		public class ServiceInventoryOrderDeleteModel : ServiceInventoryOrder {
			public bool HasBeenSynced { 
				get { return GetValue<bool>(); } 
				set { SetValue<bool>(value); }
			}

			public static List<ServiceInventoryOrderDeleteModel> GetLocalDeletionList(IDataConnection connection, string serviceInventoryOrderPk) {
				// Each joined queue row yields 1 when its status is Waiting or Sent. MAX over the
				// group gives 1 if any entry qualifies, and grouping by Pk keeps one row per
				// entity.
				var sql = $@"SELECT DISTINCT SIO.* 
						   , MAX(USQ.TransportStatus IS NOT NULL AND (USQ.TransportStatus = ?2 OR USQ.TransportStatus = ?3)) AS HasBeenSynced
					    	FROM {nameof(ServiceInventoryOrder)} AS SIO
						    LEFT JOIN {nameof(UpSyncQueue)} AS USQ ON SIO.Pk = USQ.EntityPk
							WHERE SIO.Pk = ?1
							GROUP BY SIO.Pk";

				return connection.Query<ServiceInventoryOrderDeleteModel>(sql, serviceInventoryOrderPk, UpSyncTransportStatus.Waiting.EnumToLnString(), UpSyncTransportStatus.Sent.EnumToLnString()).ToList();
			}
		}
		private class ServiceInventoryOrderReadableIdentifier : Model {
			public string WarehouseCode { get; set; }
			public string WarehouseDescription { get; set; }
			public string ItemCode { get; set; }
			public string ItemDescription { get; set; }

			/// <summary>
			/// Builds "warehouse part - item part - ", skipping a part whose code is null, and then
			/// wraps it under the "BenchStock" label. It returns an empty string when no row
			/// matches the Pk.
			/// </summary>
			public static string GetReadableIdentifier(IDataConnection dataConnection, string pk, ReadableIdentifierType layout = ReadableIdentifierType.Code, string customIdentifierSeparator = null) {
				string readableIdentifier = "";
				var entity = GetServiceInventoryOrder(dataConnection, pk);
				if (entity != null) {
					var divider = " - ";
					if (entity.WarehouseCode != null) {
						readableIdentifier += ComposeReadableIdentifier(nameof(ServiceTask), entity.WarehouseCode, entity.WarehouseDescription, layout, customIdentifierSeparator);
						readableIdentifier += divider;
					}
					if (entity.ItemCode != null) {
						readableIdentifier += ComposeReadableIdentifier(nameof(GeneralTask), entity.ItemCode, entity.ItemDescription, layout, customIdentifierSeparator);
						readableIdentifier += divider;
					}
					readableIdentifier = ComposeEntityReadableIdentifierLine("BenchStock", readableIdentifier);
				}
				return readableIdentifier;
			}
			public static ServiceInventoryOrderReadableIdentifier GetServiceInventoryOrder(IDataConnection dataConnection, string pk)
			{
				// The LEFT JOINs keep the row even when the warehouse or item is missing, in which
				// case the description fields are null.
				var sql = $"SELECT SIO.*, WHS.Description AS WarehouseDescription, ITM.Description AS ItemDescription FROM {nameof(ServiceInventoryOrder)} AS SIO " +
					$"LEFT JOIN {nameof(Warehouse)} AS WHS ON WHS.WarehouseCode = SIO.WarehouseCode " +
					$"LEFT JOIN {nameof(Item)} AS ITM ON ITM.ItemCode = SIO.ItemCode " +
					$"WHERE SIO.Pk = ?1 ";
				return dataConnection.Query<ServiceInventoryOrderReadableIdentifier>(sql, pk).FirstOrDefault();
			}
		}
		/// <summary>
		/// Only used for writing history rows
		/// </summary>
		[Table(nameof(ServiceInventoryOrder) + "_History")]
		internal class History : ServiceInventoryOrder, IHistory {
			/// <summary>
			/// New history rows default to a Delete action stamped with the current UTC time.
			/// </summary>
			public History() {
				TimeStamp = DateTimeUtils.GetUtcNow();
				Action = HistoryAction.Delete;
			}

			/// <summary>
			/// An auto-incrementing HistoryId keys the history table, so the same Pk can appear in
			/// many history rows.
			/// </summary>
			[PrimaryKey, AutoIncrement]
			public int HistoryId { 
				get { return GetValue<int>(); } 
				set { SetValue<int>(value); }
			}
			
			public DateTime? TimeStamp { 
				get { return GetValue<DateTime?>(); } 
				set { SetValue<DateTime?>(value); }
			}

			/// <summary>
			/// The action is stored as a string in the Action column, while the enum-typed Action
			/// property below is not mapped to a column.
			/// </summary>
			[Column("Action"), MaxLength(10)]
			public string ActionString { 
				get { return GetValue<string>("Action"); } 
				set { SetValue<string>("Action", value); }
			}

			[Ignore]
			public HistoryAction Action 
            { 
				get { return GetEnum<HistoryAction>(); } 
				set { SetEnum<HistoryAction>(value); }
			}
			public override int? Id { get => base.Id; set => base.Id = value; }
			public override string Pk { get => base.Pk; set => base.Pk = value; }
		}
	}
}
