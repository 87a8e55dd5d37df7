/*
 * Stores a service order as a row in a local SQLite table and moves it through the up-sync queue
 * to the server. Save writes the row through IDataConnection.Write together with a
 * ServiceOrder_History record, and can also queue the row for upload. Submit handles orders that
 * already have a queue entry. HandleNewServiceOrderSubmit deals with a brand-new order: it
 * re-queues the order as an insert and makes the queue entries of its first new activity and
 * assignment children of that entry. The rest of the class supports deletion, history cleanup,
 * readable identifiers, key translation, and collecting the addresses and serial histories these
 * orders reference for download.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using static Dorveren.MobileX.Common.Utils;
using Dorveren.MobileX.MobileService.Core.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.Entities
{

	/// <summary>
	/// Persisted entity whose row key is Pk. Pk falls back to ServiceOrderCode, and GetObjectPk and
	/// GetEntityKey return the code itself.
	/// </summary>
	public class ServiceOrder : SubmittableEntity, IPrimaryKey
	{
		/// <summary>
		/// Lifecycle values read and written through ServiceOrderStatus. The stored column holds
		/// the string form in ServiceOrderStatusString.
		/// </summary>
		public enum Status
		{
			Unknown,
			Free,
			Planned,
			Released,
			Completed,
			Costed,
			Closed,
			Canceled
		}

		/// <summary>
		/// Also used as the MaxLength of the ServiceOrderCode column.
		/// </summary>
		public const int MAX_SERVICE_ORDER_CODE_LENGTH = 9;

		/// <summary>
		/// Not stored. GetServiceOrder fills it from the DepartmentWarehouseCode alias of its
		/// Department join; other reads leave it null.
		/// </summary>
		[SQLite.Ignore]
		public string DepartmentWarehouseCode { get; set; }

		/// <summary>
		/// Not stored. GetServiceOrder fills it from the ServiceArea join, so it is null when the
		/// order has no matching area.
		/// </summary>
		[SQLite.Ignore]
		public string AreaWarehouseCode { get; set; }


		/// <summary>
		/// Always reads as null and discards writes, so rows are identified only by the string Pk.
		/// </summary>
		public override int? Id { get => default(int?); set { } }

		/// <summary>
		/// Returns the stored Pk, or ServiceOrderCode when none is stored. A new order that only
		/// has its code set is therefore keyed by that code.
		/// </summary>
		[SQLite.PrimaryKey]
		[SQLite.MaxLength(255)]
		public override string Pk { get => GetValue<string>() ?? this.ServiceOrderCode; set => SetValue<string, ServiceOrder>(nameof(Pk), value); }

		/// <summary>
		/// The unique index ServiceOrder_LogicalKey allows at most one row per code, which is why
		/// GetServiceOrder can take the first match.
		/// </summary>
		[SQLite.MaxLength(MAX_SERVICE_ORDER_CODE_LENGTH)]
		[SQLite.Indexed(Name = "ServiceOrder_LogicalKey", Order = 1, Unique = true)]
		public string ServiceOrderCode
		{
			get => GetValue<string>();
			set => SetValue<string, ServiceOrder>(nameof(ServiceOrderCode), value);
		}

		/// <summary>
		/// Raw string stored in the column named ServiceOrderStatus; the typed view is the ignored
		/// property below.
		/// </summary>
		[SQLite.Column("ServiceOrderStatus")]
		[SQLite.MaxLength(10)]
		public string ServiceOrderStatusString { get => GetValue<string>(); set => SetValue(value); }

		[SQLite.Ignore]
		public ServiceOrder.Status ServiceOrderStatus
		{
			get => GetEnum<Status>();
			set => SetEnum<Status>(value);
		}

		[SQLite.MaxLength(40)]
		public string CustomerOrder { get => GetValue<string>(); set => SetNewValue(value); }

		/// <summary>
		/// Plain auto-properties like this one keep their value in a backing field rather than in
		/// the base GetValue/SetValue store.
		/// </summary>
		[SQLite.MaxLength(16)]
		public string LoginCode { get; set; }

		[SQLite.MaxLength(9)]
		public string SoldToBusinessPartner { get => GetValue<string>(); set => SetNewValue(value); }

		[SQLite.MaxLength(9)]
		public string ShipToBusinessPartner { get => GetValue<string>(); set => SetNewValue(value); }

		[SQLite.MaxLength(9)]
		public string SoldToAddress { get; set; }

		[SQLite.MaxLength(9)]
		public string SoldToContact { get; set; }

		[SQLite.MaxLength(9)]
		public string InvoiceToBusinessPartner { get; set; }

		[SQLite.MaxLength(9)]
		public string InvoiceToAddress { get; set; }

		[SQLite.MaxLength(9)]
		public string InvoiceToContact { get; set; }

		[SQLite.MaxLength(9)]
		public string ProjectCode { get; set; }

		[SQLite.MaxLength(30)]
		public string ProjectDescription { get; set; }

		[SQLite.MaxLength(9)]
		public string ServiceOrderLocationAddressCode { get => GetValue<string>(); set => SetNewValue(value); }

		[SQLite.MaxLength(3)]
		public string ServiceTypeCode { get => GetValue<string>(); set => SetNewValue(value); }

		[SQLite.MaxLength(6)]
		public string ServiceDepartment { get => GetValue<string>(); set => SetNewValue(value); }

		[SQLite.MaxLength(9)]
		public string Site { get; set; }

		[SQLite.MaxLength(6)]
		public string ServiceAreaCode { get; set; }

		[SQLite.MaxLength(9)]
		public string PreferredEngineer { get; set; }

		[SQLite.MaxLength(9)]
		public string InstallationGroup { get => GetValue<string>(); set => SetNewValue(value); }

		[SQLite.MaxLength(47)]
		public string Item { get => GetValue<string>(); set => SetNewValue(value); }

		[SQLite.MaxLength(30)]
		public string SerialNumber { get => GetValue<string>(); set => SetNewValue(value); }

		[SQLite.MaxLength(60)]
		public string ItemDescription { get; set; }

		public string ReferenceA { get; set; }

		public string ReferenceB { get; set; }

		public string OrderText { get; set; }

		/// <summary>
		/// String stored in the PricingMethod column; the enum property below reads and writes it.
		/// </summary>
		[SQLite.Column("PricingMethod")]
		[SQLite.MaxLength(20)]
		public string PricingMethodString
		{
			get => GetValue<string>();
			set => SetValue(value);
		}

		/// <summary>
		/// The setter hands SetEnum both its own name and the name of the string column property
		/// that actually holds the value.
		/// </summary>
		[SQLite.Ignore]
		public PricingMethod PricingMethod
		{
			get => GetEnum<PricingMethod>();
			set => SetEnum(nameof(PricingMethod), value, nameof(PricingMethodString));
		}

		/// <summary>
		/// Flattens FixedPriceAmount into a storable column; the getter yields null when there is
		/// no amount. The setter builds a new LnAmount from the current amount with only the value
		/// argument given, then raises a change notification.
		/// </summary>
		public double? FixedPriceAmountValue
		{
			get => FixedPriceAmount?.Value;
			set
			{
				// Skipping the case where both the incoming value and the current amount are null
				// keeps a null write from creating an empty LnAmount. For example, loading a row
				// with no fixed price leaves FixedPriceAmount null.
				if (value != null || FixedPriceAmount != null)
				{
					FixedPriceAmount = new LnAmount(FixedPriceAmount, value: value);
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// Same pattern as FixedPriceAmountValue, but for the currency part. Whichever of the three
		/// flattened setters first receives a non-null value creates the amount.
		/// </summary>
		[SQLite.MaxLength(3)]
		public string FixedPriceAmountCurrencyCode
		{
			get => FixedPriceAmount?.Currency;
			set
			{
				if (value != null || FixedPriceAmount != null)
				{
					FixedPriceAmount = new LnAmount(FixedPriceAmount, currency: value);
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// Same pattern for the display format part of FixedPriceAmount.
		/// </summary>
		[SQLite.MaxLength(20)]
		public string FixedPriceAmountDisplayFormat
		{
			get => FixedPriceAmount?.DisplayFormat;
			set
			{
				if (value != null || FixedPriceAmount != null)
				{
					FixedPriceAmount = new LnAmount(FixedPriceAmount, displayFormat: value);
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// Flattens TaxAmount in the same way the FixedPriceAmount columns do: null when there is
		/// no amount, otherwise a new LnAmount is built from the current one.
		/// </summary>
		public double? TaxAmountValue
		{
			get => TaxAmount?.Value;
			set
			{
				if (value != null || TaxAmount != null)
				{
					TaxAmount = new LnAmount(TaxAmount, value: value);
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// Currency part of TaxAmount, with the same both-null guard.
		/// </summary>
		[SQLite.MaxLength(3)]
		public string TaxAmountCurrencyCode
		{
			get => TaxAmount?.Currency;
			set
			{
				if (value != null || TaxAmount != null)
				{
					TaxAmount = new LnAmount(TaxAmount, currency: value);
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// Display format part of TaxAmount, with the same both-null guard.
		/// </summary>
		[SQLite.MaxLength(20)]
		public string TaxAmountDisplayFormat
		{
			get => TaxAmount?.DisplayFormat;
			set
			{
				if (value != null || TaxAmount != null)
				{
					TaxAmount = new LnAmount(TaxAmount, displayFormat: value);
					RaisePropertyChanged();
				}
			}
		}

		[SQLite.MaxLength(3)]
		public string LocalCurrencyCode { get => GetValue<string>(); set => SetNewValue(value); }

		[SQLite.MaxLength(3)]
		public string SalesCurrencyCode { get => GetValue<string>(); set => SetNewValue(value); }

		[SQLite.MaxLength(20)]
		public string SalesCurrencyDisplayFormat { get => GetValue<string>(); set => SetNewValue(value); }

		[SQLite.MaxLength(9)]
		public string ContractCode { get => GetValue<string>(); set => SetNewValue(value); }

		/// <summary>
		/// String stored in the WarrantyType column; WarrantyType below is the typed view that
		/// writes into it.
		/// </summary>
		[SQLite.Column("WarrantyType")]
		[SQLite.MaxLength(15)]
		public string WarrantyTypeString
		{
			get => GetValue<string>();
			set => SetValue(value);
		}

		[SQLite.Ignore]
		public WarrantyType WarrantyType
		{
			get => GetEnum<WarrantyType>();
			set => SetEnum(nameof(WarrantyType), value, nameof(WarrantyTypeString));
		}

		[SQLite.MaxLength(16)]
		public string WarrantyCode { get => GetValue<string>(); set => SetNewValue(value); }

		public DateTime? OrderDate { get => GetValue<DateTime?>(); set => SetNewValue(value); }

		public DateTime? PlannedStartTime { get => GetValue<DateTime?>(); set => SetNewValue(value); }

		public DateTime? PlannedFinishTime { get => GetValue<DateTime?>(); set => SetNewValue(value); }

		public bool Interrupted { get => GetValue<bool>(); set => SetNewValue(value); }

		[SQLite.MaxLength(9)]
		public string SalesRepresentative { get => GetValue<string>(); set => SetNewValue(value); }

        [SQLite.MaxLength(3)]
        public string Carrier { get => GetValue<string>(); set => SetNewValue(value); }

        /// <summary>
        /// Not stored directly; it reaches the table only through the three FixedPriceAmount
        /// columns above.
        /// </summary>
        [SQLite.Ignore]
		public LnAmount FixedPriceAmount { get => GetValue<LnAmount>(); set => SetValue<LnAmount>(value); }

		/// <summary>
		/// Not stored directly; persisted through the three TaxAmount columns.
		/// </summary>
		[SQLite.Ignore]
		public LnAmount TaxAmount { get => GetValue<LnAmount>(); set => SetValue<LnAmount>(value); }

		/// <summary>
		/// Used together with GetObjectPk in HandleNewServiceOrderSubmit to find this order's queue
		/// id.
		/// </summary>
		public override string GetObjectType()
		{
			return nameof(ServiceOrder);
		}

		/// <summary>
		/// Returns the code rather than Pk. This matches Pk only while Pk has not been set to
		/// something else.
		/// </summary>
		public override string GetObjectPk()
		{
			return this.ServiceOrderCode;
		}

		public override string GetEntityKey()
		{
			return this.ServiceOrderCode;
		}

		/// <summary>
		/// Looks the row up by its primary key, which is Pk and by default the code.
		/// </summary>
		public static ServiceOrder Read(IDataConnection connection, string pk)
		{
			return connection.Read<ServiceOrder>(pk);
		}

		/// <summary>
		/// Sets the state to New before inserting. Submit and HandleNewServiceOrderSubmit branch on
		/// that state. The identifier is read from the stored row, so for an order not yet in the
		/// table it falls back to the code with no description.
		/// </summary>
		public WriteResult Insert(IDataConnection connection)
		{
			base.State = UpdatableEntityState.New;

			string readableIdentifier = GetReadableIdentifier(connection, this.ServiceOrderCode);
			GetReadableIdentifier(connection, this.ServiceOrderCode);
			return connection.Insert<ServiceOrder, History>(this, readableIdentifier);
		}

		/// <summary>
		/// Saves the object to the local DB and, if requested, queues it for upload to the server.
		/// </summary>
		/// <param name="connection"> IDataConnection object to connect to DB.</param>
		/// <param name="writeAction">(0) Undefined, (1) Create, (2) Update, (3) Delete </param>
		/// <param name="updateUpSyncQueue"> whether or not to update UpSyncQueue</param>
		/// <param name="autoUpdateLocalChangeTime"> whether to update the modification time stamp </param>
		/// <param name="clearDirtyFields"> whether to clear the _changeDictionary for all properties of the entity </param>
		public WriteResult Save(IDataConnection connection,
			WriteAction writeAction = WriteAction.Default,
			bool updateUpSyncQueue = false,
			bool autoUpdateLocalChangeTime = true,
			bool clearDirtyFields = false,
			Func<IDataConnection, ServiceOrder, XmlParseJobTemplate, XDocument> customXmlDocumentProcessor = null)
		{
			// The identifier comes from the row already stored, so it reflects the saved
			// ItemDescription and not unsaved edits on this instance.
			string readableIdentifier = GetReadableIdentifier(connection, this.ServiceOrderCode);

			// Computed the same way and passed as the path identification text of the write.
			string customReportIdentifier = GetReadableIdentifier(connection, this.ServiceOrderCode);

			return connection.Write<ServiceOrder, ServiceOrder.History>(
				this,
				readableIdentifier,
				entityPathIdentificationText: customReportIdentifier,
				writeAction: writeAction,
				updateUpSyncQueue: updateUpSyncQueue,
				autoUpdateLocalChangeTime: autoUpdateLocalChangeTime,
				clearDirtyFields: clearDirtyFields,
				customXmlDocumentProcessor: customXmlDocumentProcessor);
		}


		/// <summary>
		/// Re-queues orders that changed locally after their last queue entry. A ServiceOrder
		/// passed as entity limits the run to the row whose Pk equals its code; anything else
		/// processes all matching orders.
		/// </summary>
		public static void Submit(IDataConnection connection, object entity = null)
		{
			String whereSorPk = null;
			if (entity is ServiceOrder serie)
			{
				whereSorPk = serie.ServiceOrderCode;
			}
			// A row qualifies when it has a local change time, and either it has no queue entry or
			// its entry is older. For example, a row changed at time 5 whose entry is stamped 3
			// qualifies, while one whose entry is stamped 7 does not.
			string sql = @"SELECT SOR.* FROM ServiceOrder AS SOR LEFT JOIN UpSyncQueue AS USQ ON SOR.UpSyncQueueId = USQ.Id WHERE SOR.LocalChangeTime IS NOT NULL AND (SOR.UpSyncQueueId IS NULL OR (USQ.Id IS NOT NULL AND USQ.LocalChangeTime < SOR.LocalChangeTime)) AND (SOR.Pk = ?1 OR ?1 IS NULL)";

			List<ServiceOrder> serviceOrders = connection.Query<ServiceOrder>(sql, whereSorPk);
			foreach (var serviceOrder in serviceOrders)
			{
				// A New order with no queue id becomes an insert and is skipped here.
				// HandleNewServiceOrderSubmit is the method in this class that saves with
				// WriteAction.Insert.
				WriteAction writeAction = serviceOrder.State == UpdatableEntityState.New && !serviceOrder.UpSyncQueueId.HasValue ? WriteAction.Insert : WriteAction.Update;

				if (writeAction == WriteAction.Insert)
				{
					continue;
				}

				// Updates the queue and clears dirty fields, but keeps the local change time that
				// the query compared against.
				serviceOrder.Save(connection, writeAction, true, false, true);
			}

			// The event is published whenever the query returned rows, even if every row was
			// skipped as an insert.
			if (serviceOrders.Count > 0)
			{
				CommonAppCore.EventBus.PublishAsync(new EntitySubmitted(nameof(ServiceOrder)));
			}
		}

		/// <summary>
		/// Deletes only an order that exists locally and is not flagged HasBeenSynced. In every
		/// other case it returns null, so callers must treat null as nothing deleted.
		/// </summary>
		public static DeleteResult Delete(IDataConnection connection, IPrimaryKey objectKey)
		{
			DeleteResult deleteResult = null;
			ServiceOrderDeleteModel deletionModel = ServiceOrderDeleteModel.GetLocalDeletionList(connection, objectKey.Pk).FirstOrDefault();
			if (deletionModel != null && !deletionModel.HasBeenSynced)
			{
				deleteResult = connection.Delete<ServiceOrder, History>(nameof(ServiceOrder), deletionModel.Pk, nameof(ServiceOrder), deletionModel.ServiceOrderCode);
			}
			return deleteResult;
		}

		/// <summary>
		/// Order row plus one computed flag, used only to decide whether Delete may remove the row
		/// locally.
		/// </summary>
		public class ServiceOrderDeleteModel : ServiceOrder
		{
			public bool HasBeenSynced { get => GetValue<bool>(); set => SetValue<bool>(value); }

			public static List<ServiceOrderDeleteModel> GetLocalDeletionList(IDataConnection connection, string serviceOrderPk)
			{
				// The left join gives one row per queue entry of the order, and MAX over the
				// grouped rows makes the flag 1 if any entry matches the bound statuses. An order
				// with no queue entries gets 0, because the expression is false for a NULL status.
				string sql = @"SELECT DISTINCT SOR.* , MAX(USQ.TransportStatus IS NOT NULL AND (USQ.TransportStatus = ?2 OR USQ.TransportStatus = ?3)) AS HasBeenSynced FROM ServiceOrder AS SOR LEFT JOIN UpSyncQueue AS USQ ON USQ.EntityPk = SOR.Pk WHERE SOR.Pk = ?1 GROUP BY SOR.Pk";

				return connection.Query<ServiceOrderDeleteModel>(sql, serviceOrderPk, Utils.EnumToLnString(UpSyncTransportStatus.Error), Utils.EnumToLnString(UpSyncTransportStatus.Error)).ToList();
			}
		}

		/// <summary>
		/// Deletes the rows of a related table that belong to one order. Note tables are matched on
		/// ObjectType and BusinessObject; every other table is matched on ServiceOrderCode.
		/// </summary>
		static void DeleteServiceOrderEntity(IDataConnection connection, string serviceOrderCode, string tableName)
		{
			// An empty or null code returns before any DELETE is built.
			if (string.IsNullOrEmpty(serviceOrderCode))
			{
				return;
			}

			string whereClause = "";
			if (tableName == "Note" || tableName == "Note_History")
			{
				whereClause = "DELETE FROM {0} WHERE ObjectType = 'ServiceOrder' AND BusinessObject = @serviceOrderCode";
			}
			else
			{
				whereClause = "DELETE FROM {0} WHERE ServiceOrderCode = @serviceOrderCode";
			}

			// The table name is formatted into the statement text while the code is bound as a
			// parameter, so tableName must be an existing table with the matching columns.
			string sql = string.Format(whereClause, tableName);

			var dataCommand = new DataCommand(connection, sql);
			dataCommand.Bind("@serviceOrderCode", serviceOrderCode);

			dataCommand.ExecuteNonQuery();

			Logger.JobQueue("Service order " + serviceOrderCode + " deleted from table" + tableName);
		}

		/// <summary>
		/// Generate a readable identifier of a entity
		/// </summary>
		/// <param name="dataConnection"> Data connection </param>
		/// <param name="serviceOrderCode"> Service Order Code </param>
		/// <param name="layout"> How the human-readable identifier should be composed </param>
		/// <param name="customIdentifierSeparator"> A custom string between the parts of the identifier </param>
		/// <returns> A human-readable string </returns>
		public static string GetReadableIdentifier(IDataConnection dataConnection, string serviceOrderCode,
			ReadableIdentifierType layout = ReadableIdentifierType.Undefined, string customIdentifierSeparator = null)
		{
			// The lookup never returns null. When no row matches, it returns a stub that holds
			// only the given code, so the identifier is built from the code with a null
			// description.
			ServiceOrderReadableIdentifier serviceOrder = ServiceOrderReadableIdentifier.GetServiceOrder(dataConnection, serviceOrderCode);

			if (serviceOrder == null)
			{
				return "";
			}
			// First composes the identifier from type name, code and description using the given
			// layout and separator, then wraps it into an entity line.
			string identifier = Model.ComposeReadableIdentifier(nameof(ServiceOrder), serviceOrder.ServiceOrderCode, serviceOrder.ItemDescription, layout, customIdentifierSeparator);
			identifier = Model.ComposeEntityReadableIdentifierLine(nameof(ServiceOrder), identifier);
			return identifier;
		}

		/// <summary>
		/// Uses the default layout and separator for this order's code.
		/// </summary>
		public override string GetReadableIdentifier(IDataConnection connection)
		{
			return GetReadableIdentifier(connection, this.ServiceOrderCode);
		}

		/// <summary>
		/// Reads the full row plus warehouse codes from its department and service area. The joins
		/// are LEFT joins, so a missing department or area leaves those codes null instead of
		/// dropping the order.
		/// </summary>
		internal static ServiceOrder GetServiceOrder(IDataConnection dataConnection, string serviceOrderCode)
		{
			const string query = @" SELECT SOR.* , DEP.WarehouseCode AS DepartmentWarehouseCode " +
					" , SAA.WarehouseCode AS AreaWarehouseCode " +
					"FROM ServiceOrder AS SOR " +
					"LEFT JOIN Department AS DEP ON DEP.DepartmentCode = SOR.ServiceDepartment " +
					"LEFT JOIN ServiceArea AS SAA ON SAA.ServiceAreaCode = SOR.ServiceAreaCode " +
					"WHERE SOR.ServiceOrderCode = ?";

			return dataConnection.Query<ServiceOrder>(query, serviceOrderCode).FirstOrDefault();
		}

		/// <summary>
		/// True when the joined lookup finds a row for the code.
		/// </summary>
		public static bool ServiceOrderExists(IDataConnection dataConnection, string serviceOrderCode)
		{
			bool serviceOrderExists = false;
			if (GetServiceOrder(dataConnection, serviceOrderCode) != null)
			{
				serviceOrderExists = true;
			}
			return serviceOrderExists;
		}


		/// <summary>
		/// Prepares a New order for upload so that its queue entry is the parent of the queue
		/// entries of its first new activity and that activity's first new assignment. It returns
		/// early when the order is missing, not New, has an errored insert entry, or is already
		/// fully linked.
		/// </summary>
		public static void HandleNewServiceOrderSubmit(IDataConnection connection, string serviceOrderCode)
		{
			// Reads by the code as primary key, which relies on Pk defaulting to ServiceOrderCode.
			ServiceOrder serviceOrder = connection.Read<ServiceOrder>(serviceOrderCode);
			if (serviceOrder == null)
			{
				return;
			}

			if (serviceOrder.State != UpdatableEntityState.New)
			{
				return;
			}

			// This result decides both the already-linked check and whether the linking block at
			// the end runs.
			bool newActivitiesExist = ServiceOrderModelBase.ActivitiesExist(connection, serviceOrderCode);

			UpSyncQueue soUpSyncQueue = null;
			bool soUpSyncQueueErrored = false;
			if (serviceOrder.UpSyncQueueId != null)
			{
				soUpSyncQueue = connection.Read<UpSyncQueue>((int)serviceOrder.UpSyncQueueId);
				// Finds an entry for this order's Pk that is still in the New state. When no such
				// entry exists, soUpSyncQueue ends null and the order is treated as not yet
				// queued.
				const string soUpSyncQueueSql = @" SELECT USQ.* " +
						"FROM UpSyncQueue AS USQ " +
						"JOIN ServiceOrder AS SOR ON USQ.EntityPk == SOR.Pk " +
						"WHERE SOR.ServiceOrderCode = ?1 AND USQ.Entity = ?2 AND USQ.UpdatableEntityState = ?3 " +
						"LIMIT 1";

				soUpSyncQueue = connection.Query<UpSyncQueue>(soUpSyncQueueSql, serviceOrderCode, typeof(ServiceOrder).Name, Utils.EnumToLnString(UpdatableEntityState.New)).FirstOrDefault();

				if (soUpSyncQueue != null)
				{
					soUpSyncQueueErrored = soUpSyncQueue.TransportStatus == UpSyncTransportStatus.Error || soUpSyncQueue.TransportStatus == UpSyncTransportStatus.Error;
				}
			}

			// An insert entry in Error state stops the method, leaving the queue as it is.
			if (soUpSyncQueueErrored)
			{
				return;
			}

			UpSyncQueue firstActivityUpSyncQueue = null;
			UpSyncQueue firstAssignmentUpSyncQueue = null;
			// Only the direct children of the order's entry are checked, and only the first
			// Activity and first Assignment child of each.
			if (soUpSyncQueue != null)
			{
				// Traverse one level
				var soUpSyncQueueChildren = UpSyncQueue.GetUpSyncQueueChildren(soUpSyncQueue);

				firstActivityUpSyncQueue = soUpSyncQueueChildren.Where(x => x.Entity == nameof(Activity)).FirstOrDefault();
				firstAssignmentUpSyncQueue = soUpSyncQueueChildren.Where(x => x.Entity == nameof(Assignment)).FirstOrDefault();
			}

			// Everything is already queued and linked; nothing to do
			if (newActivitiesExist && soUpSyncQueue != null && firstActivityUpSyncQueue != null && firstAssignmentUpSyncQueue != null)
			{
				return;
			}

			// There is no activity linked to the queued new SO
			if (soUpSyncQueue != null && firstActivityUpSyncQueue == null && firstAssignmentUpSyncQueue == null)
			{
				// remove the old SO UpSync entry and create a new with an Activity
				UpSyncQueue.DeleteByEntity(connection, soUpSyncQueue.Entity, soUpSyncQueue.EntityPk);
				// The cleared queue id is written directly with InsertOrReplace rather than Save.
				// The order then looks never queued again, and the Save with Insert below creates
				// a fresh entry.
				serviceOrder.UpSyncQueueId = null;
				connection.GetSQLiteConnection().InsertOrReplace(serviceOrder);
			}

			// There is an Activity for a new SO that needs to be linked
			if (newActivitiesExist)
			{
				// Without a new activity entry the method stops. If the old entry was just
				// deleted, the order is left unqueued.
				UpSyncQueue activityUpSyncQueue = GetFirstNewActivityUpSyncQueue(connection, serviceOrderCode);
				if (activityUpSyncQueue == null)
				{
					return;
				}

				int.TryParse(activityUpSyncQueue.EntityKey, out int activityLineNumber);
				UpSyncQueue assignmentUpSyncQueue = GetFirstNewAssignmentUpSyncQueue(connection, serviceOrderCode, activityLineNumber);
				if (assignmentUpSyncQueue == null)
				{
					return;
				}

				// Inserts a fresh queue entry, keeping the local change time and clearing dirty
				// fields. The processor embeds the first new activity's XML into the order's
				// payload.
				serviceOrder.Save(connection, WriteAction.Insert, true, false, true, NewServiceOrderCustomXmlProcessor);

				// The new entry's id is looked up by type and code, and both child entries are
				// pointed at it through ParentId with direct writes.
				int? soParentId = UpSyncQueue.GetId(serviceOrder.GetObjectType(), serviceOrder.GetObjectPk(), nameof(ServiceOrder), serviceOrder.ServiceOrderCode);
				activityUpSyncQueue.ParentId = soParentId;
				connection.GetSQLiteConnection().InsertOrReplace(activityUpSyncQueue);

				assignmentUpSyncQueue.ParentId = soParentId;
				connection.GetSQLiteConnection().InsertOrReplace(assignmentUpSyncQueue);
			}
		}

		/// <summary>
		/// Serialises the order with the template, then appends the Activity element stored in the
		/// first new activity queue entry. When there is no such entry, the plain order XML is
		/// returned.
		/// </summary>
		public static XDocument NewServiceOrderCustomXmlProcessor(IDataConnection connection, ServiceOrder changedData, XmlParseJobTemplate xmlParseJobTemplate)
		{
			XDocument xmlData = new XDocument();

			xmlData = changedData.Xml(xmlParseJobTemplate);

			// A UpSyncQueue entry built from a scenario where the SO is created through the UI
			UpSyncQueue activityUpSyncQueue = GetFirstNewActivityUpSyncQueue(connection, changedData.ServiceOrderCode);

			if (activityUpSyncQueue == null)
			{
				return xmlData;
			}

			// The activity is appended under the first top-level element named by the template.
			// XElement.Add ignores null, so data without an Activity element adds nothing.
			XElement xmlToAdd = xmlData.Elements(xmlParseJobTemplate.XmlElementName).FirstOrDefault();
			// DescendantsAndSelf finds the Activity element whether it is the root of the stored
			// data or nested inside it; the data must parse as XML.
			XElement xmlActivityData = XElement.Parse(activityUpSyncQueue.Data).DescendantsAndSelf(nameof(Activity)).FirstOrDefault();
			xmlToAdd.Add(xmlActivityData);

			return xmlData;
		}

		private static UpSyncQueue GetFirstNewActivityUpSyncQueue(IDataConnection connection, string serviceOrderCode)
		{
			const string sql = @"SELECT USQ.* " +
						"FROM UpSyncQueue AS USQ " +
						"JOIN Activity AS ACT ON USQ.EntityPk == ACT.Pk " +
						"WHERE ACT.ServiceOrderCode = ?1 AND ACT.State = ?2 AND ACT.ActivityLineNumber <> -1 AND USQ.Entity = ?3 AND USQ.UpdatableEntityState = ?4 " +
						"AND (USQ.TransportStatus <> ?5 AND USQ.TransportStatus <> ?6) ORDER BY ACT.ActivityLineNumber LIMIT 1";

			return connection.Query<UpSyncQueue>(sql, serviceOrderCode, Utils.EnumToLnString(UpdatableEntityState.New),
				nameof(Activity), Utils.EnumToLnString(UpdatableEntityState.New), Utils.EnumToLnString(UpSyncTransportStatus.Error),
				Utils.EnumToLnString(UpSyncTransportStatus.Error)).FirstOrDefault();
		}

		/// <summary>
		/// Same as the activity lookup, but limited to assignments on the given activity line; it
		/// takes the lowest assignment line, excludes -1, and requires a non-null transport status.
		/// </summary>
		private static UpSyncQueue GetFirstNewAssignmentUpSyncQueue(IDataConnection connection, string serviceOrderCode, int activityLineNumber)
		{
			const string sql = @"SELECT USQ.* " +
						"FROM UpSyncQueue AS USQ " +
						"JOIN Assignment AS ASS ON USQ.EntityPk == ASS.Pk " +
						"WHERE ASS.ServiceOrderCode = ?1 AND ASS.ActivityLineNumber = ?2 AND ASS.State = ?3 AND ASS.AssignmentLineNumber <> -1 AND USQ.Entity = ?4 AND USQ.UpdatableEntityState = ?5 " +
						"AND USQ.TransportStatus IS NOT NULL AND (USQ.TransportStatus <> ?6 AND USQ.TransportStatus <> ?7) ORDER BY ASS.AssignmentLineNumber LIMIT 1";

			return connection.Query<UpSyncQueue>(sql, serviceOrderCode, activityLineNumber, Utils.EnumToLnString(UpdatableEntityState.New),
				nameof(Assignment), Utils.EnumToLnString(UpdatableEntityState.New), Utils.EnumToLnString(UpSyncTransportStatus.Error),
				Utils.EnumToLnString(UpSyncTransportStatus.Error)).FirstOrDefault();
		}

		/// <summary>
		/// Light projection reading only the two columns the identifier needs.
		/// </summary>
		private class ServiceOrderReadableIdentifier : Model
		{
			public string ServiceOrderCode { get; set; }
			public string ItemDescription { get; set; }

			public static ServiceOrderReadableIdentifier GetServiceOrder(IDataConnection dataConnection, string serviceOrderCode)
			{
				const string query = @"SELECT ServiceOrderCode, ItemDescription FROM ServiceOrder AS SOR WHERE SOR.ServiceOrderCode = ?";
				ServiceOrderReadableIdentifier serviceOrder = dataConnection.Query<ServiceOrderReadableIdentifier>(query, serviceOrderCode).FirstOrDefault();
				// A missing row yields a stub holding the given code and a null description
				// instead of null.
				if (serviceOrder == null)
				{
					serviceOrder = new ServiceOrderReadableIdentifier();
					serviceOrder.ServiceOrderCode = serviceOrderCode;
				}

				return serviceOrder;
			}
		}

		/// <summary>
		/// Collects the download requests for data the orders point at: Address codes and, when
		/// enabled, item and serial pairs for SerialHistory. A null objectKeys covers all orders;
		/// otherwise the first element of each key array is matched against Pk.
		/// </summary>
		public static SynchronizationDict GenerateDependentObjects(List<string[]> objectKeys) // ObjectKeys: SO PK
		{
			SynchronizationDict result = new SynchronizationDict();

			string addressEntityName = typeof(Address).Name;
			SortedSet<string> uniqueAddresses = new SortedSet<string>();
			// Each CASE column keeps a code only when the Address helper's condition on it holds,
			// and the WHERE clause keeps rows where any of the nine holds. The inner join on
			// Activity means an order without activities contributes no addresses.
			string addressesSql = @"SELECT " +
						"CASE WHEN" + Address.GetAddressFieldNotExistsSql("SOR.SoldToAddress") + " THEN SOR.SoldToAddress ELSE NULL END AS SoldToAddress, " +
						"CASE WHEN" + Address.GetAddressFieldNotExistsSql("SOR.InvoiceToAddress") + " THEN SOR.InvoiceToAddress ELSE NULL END AS InvoiceToAddress, " +
						"CASE WHEN" + Address.GetAddressFieldNotExistsSql("SOR.ServiceOrderLocationAddressCode") + " THEN SOR.ServiceOrderLocationAddressCode ELSE NULL END AS ServiceOrderLocationAddressCode, " +
						"CASE WHEN" + Address.GetAddressFieldNotExistsSql("ACT.ActivityLocationAddressCode") + " THEN ACT.ActivityLocationAddressCode ELSE NULL END AS ActivityLocationAddressCode, " +
						"CASE WHEN" + Address.GetAddressFieldNotExistsSql("DEP.AddressCode") + " THEN DEP.AddressCode ELSE NULL END AS DepartmentAddressCode, " +
						"CASE WHEN" + Address.GetAddressFieldNotExistsSql("BPR.AddressCode") + " THEN BPR.AddressCode ELSE NULL END AS SoldToBusinessPartnerAddressCode, " +
						"CASE WHEN" + Address.GetAddressFieldNotExistsSql("BPI.AddressCode") + " THEN BPI.AddressCode ELSE NULL END AS InvoiceToBusinessPartnerAddressCode, " +
						"CASE WHEN" + Address.GetAddressFieldNotExistsSql("OMS.ShipFromAddressCode") + " THEN OMS.ShipFromAddressCode ELSE NULL END AS OrderedMaterialShipFromAddressCode, " +
						"CASE WHEN" + Address.GetAddressFieldNotExistsSql("OMS.ShipToAddressCode") + " THEN OMS.ShipToAddressCode ELSE NULL END AS OrderedMaterialShipToAddressCode " +
					"FROM ServiceOrder AS SOR " +
					"JOIN Activity AS ACT ON ACT.ServiceOrderCode = SOR.ServiceOrderCode " +
					"LEFT JOIN Department AS DEP ON SOR.ServiceDepartment = DEP.DepartmentCode " +
					"LEFT JOIN BusinessPartner AS BPR ON SOR.SoldToBusinessPartner = BPR.BusinessPartnerCode " +
					"LEFT JOIN BusinessPartner AS BPI ON SOR.InvoiceToBusinessPartner = BPI.BusinessPartnerCode " +
					"LEFT JOIN OrderedMaterialServiceOrder AS OMS ON OMS.ServiceOrderCode = SOR.ServiceOrderCode " +
					"WHERE (" + Address.GetAddressFieldNotExistsSql("SOR.SoldToAddress")
						+ " OR " + Address.GetAddressFieldNotExistsSql("SOR.InvoiceToAddress")
						+ " OR " + Address.GetAddressFieldNotExistsSql("SOR.ServiceOrderLocationAddressCode")
						+ " OR " + Address.GetAddressFieldNotExistsSql("ACT.ActivityLocationAddressCode")
						+ " OR " + Address.GetAddressFieldNotExistsSql("DEP.AddressCode")
						+ " OR " + Address.GetAddressFieldNotExistsSql("BPR.AddressCode")
						+ " OR " + Address.GetAddressFieldNotExistsSql("BPI.AddressCode")
						+ " OR " + Address.GetAddressFieldNotExistsSql("OMS.ShipFromAddressCode")
						+ " OR " + Address.GetAddressFieldNotExistsSql("OMS.ShipToAddressCode")
					+ " ) " + (objectKeys == null ? "" : "AND SOR.Pk = ?1");

			// Without keys the statement has no ?1 placeholder and runs once with no argument.
			if (objectKeys == null)
			{
				List<ServiceOrderObjectReferencesQueryResult> addresses = CommonAppCore.DataConnection.Query<ServiceOrderObjectReferencesQueryResult>(addressesSql);
				foreach (ServiceOrderObjectReferencesQueryResult address in addresses)
				{
					// Null and empty codes are dropped, and the sorted set keeps each code once.
					// For example, rows giving A1, A1 and B2 leave A1 and B2.
					if (!string.IsNullOrEmpty(address.SoldToAddress) && !uniqueAddresses.Contains(address.SoldToAddress))
					{
						uniqueAddresses.Add(address.SoldToAddress);
					}
					if (!string.IsNullOrEmpty(address.InvoiceToAddress) && !uniqueAddresses.Contains(address.InvoiceToAddress))
					{
						uniqueAddresses.Add(address.InvoiceToAddress);
					}
					if (!string.IsNullOrEmpty(address.ServiceOrderLocationAddressCode) && !uniqueAddresses.Contains(address.ServiceOrderLocationAddressCode))
					{
						uniqueAddresses.Add(address.ServiceOrderLocationAddressCode);
					}
					if (!string.IsNullOrEmpty(address.ActivityLocationAddressCode) && !uniqueAddresses.Contains(address.ActivityLocationAddressCode))
					{
						uniqueAddresses.Add(address.ActivityLocationAddressCode);
					}
					if (!string.IsNullOrEmpty(address.DepartmentAddressCode) && !uniqueAddresses.Contains(address.DepartmentAddressCode))
					{
						uniqueAddresses.Add(address.DepartmentAddressCode);
					}
					if (!string.IsNullOrEmpty(address.SoldToBusinessPartnerAddressCode) && !uniqueAddresses.Contains(address.SoldToBusinessPartnerAddressCode))
					{
						uniqueAddresses.Add(address.SoldToBusinessPartnerAddressCode);
					}
					if (!string.IsNullOrEmpty(address.InvoiceToBusinessPartnerAddressCode) && !uniqueAddresses.Contains(address.InvoiceToBusinessPartnerAddressCode))
					{
						uniqueAddresses.Add(address.InvoiceToBusinessPartnerAddressCode);
					}
					if (!string.IsNullOrEmpty(address.OrderedMaterialShipFromAddressCode) && !uniqueAddresses.Contains(address.OrderedMaterialShipFromAddressCode))
					{
						uniqueAddresses.Add(address.OrderedMaterialShipFromAddressCode);
					}
					if (!string.IsNullOrEmpty(address.OrderedMaterialShipToAddressCode) && !uniqueAddresses.Contains(address.OrderedMaterialShipToAddressCode))
					{
						uniqueAddresses.Add(address.OrderedMaterialShipToAddressCode);
					}
				}
			}
			else
			{
				// The statement is run once per key, and the same set removes duplicates across
				// orders.
				foreach (string[] soPk in objectKeys)
				{
					// Every joined row is read for each key, so addresses on all activity and
					// material rows of that order are collected.
					foreach (ServiceOrderObjectReferencesQueryResult address in CommonAppCore.DataConnection.Query<ServiceOrderObjectReferencesQueryResult>(addressesSql, soPk[0]))
					{
						if (!string.IsNullOrEmpty(address.SoldToAddress) && !uniqueAddresses.Contains(address.SoldToAddress))
						{
							uniqueAddresses.Add(address.SoldToAddress);
						}
						if (!string.IsNullOrEmpty(address.InvoiceToAddress) && !uniqueAddresses.Contains(address.InvoiceToAddress))
						{
							uniqueAddresses.Add(address.InvoiceToAddress);
						}
						if (!string.IsNullOrEmpty(address.ServiceOrderLocationAddressCode) && !uniqueAddresses.Contains(address.ServiceOrderLocationAddressCode))
						{
							uniqueAddresses.Add(address.ServiceOrderLocationAddressCode);
						}
						if (!string.IsNullOrEmpty(address.ActivityLocationAddressCode) && !uniqueAddresses.Contains(address.ActivityLocationAddressCode))
						{
							uniqueAddresses.Add(address.ActivityLocationAddressCode);
						}
						if (!string.IsNullOrEmpty(address.DepartmentAddressCode) && !uniqueAddresses.Contains(address.DepartmentAddressCode))
						{
							uniqueAddresses.Add(address.DepartmentAddressCode);
						}
						if (!string.IsNullOrEmpty(address.SoldToBusinessPartnerAddressCode) && !uniqueAddresses.Contains(address.SoldToBusinessPartnerAddressCode))
						{
							uniqueAddresses.Add(address.SoldToBusinessPartnerAddressCode);
						}
						if (!string.IsNullOrEmpty(address.InvoiceToBusinessPartnerAddressCode) && !uniqueAddresses.Contains(address.InvoiceToBusinessPartnerAddressCode))
						{
							uniqueAddresses.Add(address.InvoiceToBusinessPartnerAddressCode);
						}
						if (!string.IsNullOrEmpty(address.OrderedMaterialShipFromAddressCode) && !uniqueAddresses.Contains(address.OrderedMaterialShipFromAddressCode))
						{
							uniqueAddresses.Add(address.OrderedMaterialShipFromAddressCode);
						}
						if (!string.IsNullOrEmpty(address.OrderedMaterialShipToAddressCode) && !uniqueAddresses.Contains(address.OrderedMaterialShipToAddressCode))
						{
							uniqueAddresses.Add(address.OrderedMaterialShipToAddressCode);
						}
					}

				}
			}

			// Each unique code becomes one single-element Address key, added in the set's sorted
			// order.
			foreach (string address in uniqueAddresses)
			{
				result.Add(addressEntityName, new string[] { address });
			}

			// Serial histories are requested only when the profile setting asks for automatic
			// download.
			if (AppCore.ProfileEnvironmentSettings.MustAutoDownloadSerialHistory)
			{
				string serialHistoryEntityName = "SerialHistory";
				SortedList<string, Tuple<string, string>> serialsItems = new SortedList<string, Tuple<string, string>>();
				// Template where {0} is the item column and {1} the serial column. A pair
				// qualifies when the serial is non-empty and the pair is in neither
				// SerialHistory_Order nor SerialHistory_Inspection.
				string notExists = @" ({1} IS NOT NULL AND {1} <> '' AND NOT EXISTS (SELECT SHO.Pk FROM SerialHistory_Order AS SHO WHERE SHO.ItemCode = {0} AND SHO.SerialNumberCode = {1}) " +
					"AND NOT EXISTS (SELECT SHI.Pk FROM SerialHistory_Inspection AS SHI WHERE SHI.ItemCode = {0} AND SHI.SerialNumberCode = {1}))";
				// Combines the order's own item and serial with those of its activities, and UNION
				// removes identical rows. With keys, ?1 is compared to SOR.Pk in the first half
				// and to ACT.ServiceOrderCode in the second, which lines up while Pk equals the
				// code.
				string serialsItemsSqlSo = @"SELECT SOR.Item AS ItemCode, SOR.SerialNumber AS SerialNumber FROM ServiceOrder AS SOR WHERE" + string.Format(notExists, "SOR.Item", "SOR.SerialNumber") + " " + (objectKeys == null ? "" : "AND SOR.Pk = ?1") +
						" UNION " +
					"SELECT ACT.Item AS ItemCode, ACT.SerialNumber AS SerialNumber FROM Activity AS ACT WHERE" + string.Format(notExists, "ACT.Item", "ACT.SerialNumber") + " " + (objectKeys == null ? "" : "AND ACT.ServiceOrderCode = ?1");
				if (objectKeys == null)
				{
					List<SerializedItem> serialsItemsSo = CommonAppCore.DataConnection.Query<SerializedItem>(serialsItemsSqlSo);
					foreach (SerializedItem item in serialsItemsSo)
					{
						// The key joins item and serial with Entity.PKS, so the same pair found on
						// two orders is added once.
						string key = item.ItemCode + Entity.PKS + item.SerialNumber;
						Tuple<string, string> value = new Tuple<string, string>(item.ItemCode, item.SerialNumber);
						if (!serialsItems.ContainsKey(key))
						{
							serialsItems.Add(key, value);
						}
					}
				}
				else
				{
					foreach (string[] soPk in objectKeys)
					{
						// Every row of the UNION is read for each key, so the pairs of the order and of
						// all its activities are requested.
						foreach (SerializedItem item in CommonAppCore.DataConnection.Query<SerializedItem>(serialsItemsSqlSo, soPk[0]))
						{
							string pk = item.ItemCode + Entity.PKS + item.SerialNumber;
							Tuple<string, string> value = new Tuple<string, string>(item.ItemCode, item.SerialNumber);
							if (!serialsItems.ContainsKey(pk))
							{
								serialsItems.Add(pk, value);
							}
						}
					}
				}
				// Each pair becomes a two-element SerialHistory key: item, then serial.
				foreach (Tuple<string, string> item in serialsItems.Values)
				{
					result.Add(serialHistoryEntityName, new string[] { item.Item1, item.Item2 });
				}
			}
			return result;
		}


		/// <summary>
		/// After an order's local keys are replaced by server keys, updates the dependent material
		/// cost replacements, visit assignment line numbers and object documents, in that order.
		/// </summary>
		public static void TranslateAutologicalKeysForServiceOrder(string remotePrimaryKeyValue, List<AutoLogicalKeyTranslation> autoLogicalKeys, TranslateAutologicalKeyWorker translateAutologicalKeyWorker)
		{
			MaterialCost.UpdateReplacementForWithNewKey(CommonAppCore.DataConnection, autoLogicalKeys, translateAutologicalKeyWorker);
			LNVisitAssignment.UpdateAssignmentLineNumberWithNewKey(CommonAppCore.DataConnection, autoLogicalKeys, translateAutologicalKeyWorker);
			DocumentTablesUpdater.UpdateServiceOrderObjectDocumentsWithNewKeys(autoLogicalKeys);
		}

		/// <summary>
		/// History table row: inherits every ServiceOrder column and adds an auto-increment
		/// HistoryId primary key, a time stamp and an action.
		/// </summary>
		[SQLite.Table("ServiceOrder_History")]
		internal class History : ServiceOrder, IHistory
		{
			[SQLite.PrimaryKey]
			[SQLite.AutoIncrement]
			public int HistoryId { get => GetValue<int>(); set => SetValue<int>(value); }

			public DateTime? TimeStamp
			{
				get
				{
					return GetValue<DateTime?>();
				}
				set
				{
					SetValue<DateTime?>(value);
				}
			}

			[SQLite.Column("Action")]
			[SQLite.MaxLength(10)]
			public string ActionString { get => GetValue<string>(); set => SetValue<string>(value); }

			[SQLite.Ignore]
			public HistoryAction Action
			{
				get => GetEnum<HistoryAction>();
				set => SetEnum<HistoryAction>(value);
			}

			/// <summary>
			/// Both overrides pass straight through to ServiceOrder, so Id still reads as null and
			/// Pk still falls back to the code.
			/// </summary>
			public override int? Id { get => base.Id; set => base.Id = value; }

			public override string Pk { get => base.Pk; set => base.Pk = value; }

			/// <summary>
			/// New history records are stamped with the current UTC time, and their Action defaults
			/// to Update.
			/// </summary>
			public History() : base()
			{
				TimeStamp = DateTimeUtils.GetUtcNow();
				Action = HistoryAction.Update;
			}
		}


		/// <summary>
		/// Receives the nine aliased columns of the address query; the property names must match
		/// those aliases.
		/// </summary>
		private class ServiceOrderObjectReferencesQueryResult : Model
		{
			public string SoldToAddress { get; set; }
			public string InvoiceToAddress { get; set; }
			public string ServiceOrderLocationAddressCode { get; set; }
			public string ActivityLocationAddressCode { get; set; }
			public string DepartmentAddressCode { get; set; }
			public string SoldToBusinessPartnerAddressCode { get; set; }
			public string InvoiceToBusinessPartnerAddressCode { get; set; }
			public string OrderedMaterialShipFromAddressCode { get; set; }
			public string OrderedMaterialShipToAddressCode { get; set; }
		}

		/// <summary>
		/// Removes the history rows of one order and returns the number of rows left in the whole
		/// ServiceOrder_History table. A remote Pk is first mapped to its local code through a
		/// translation not in the KeepLocal state. For example, remote R1 translated to local L1
		/// deletes the rows of L1.
		/// </summary>
		public static int CleanHistory(IDataConnection connection, string objectPk)
		{
			string serviceOrderCode = objectPk;
			const string translationQuery = @"SELECT * FROM AutoLogicalKeyTranslation WHERE EntityType = ?1 AND RemoteObjectPk = ?2 AND State <> ?3";
			var translation = connection.Query<AutoLogicalKeyTranslation>(translationQuery, nameof(ServiceOrder), objectPk, Utils.EnumToLnString(LocalRemoteKeyState.KeepLocal)).FirstOrDefault();
			if (translation != null)
			{
				serviceOrderCode = translation.ObjectPk;
			}

			const string sql = @"DELETE FROM ServiceOrder_History WHERE ServiceOrderCode = @serviceOrderCode";
			DataCommand c = new DataCommand(connection, sql);

			c.Bind("@serviceOrderCode", serviceOrderCode);
			c.ExecuteNonQuery();
			return RecordCount.GetRecordCount(connection, "ServiceOrder_History");
		}
	}
}
