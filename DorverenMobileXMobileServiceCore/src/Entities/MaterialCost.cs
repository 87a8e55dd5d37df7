/*
 * Defines a material line of a service-order activity, stored in a SQLite table keyed by service
 * order, activity line and material line, with a parallel history table. Compound quantities and
 * the purchase amount are kept as objects but stored through flattened value, unit and
 * display-format columns. The static methods stamp and write warehouse lines and pick lines that
 * changed locally since they were last queued. They pass those lines to a save step that updates
 * the up-sync queue, and then reset the pending change quantity. Further methods delete or undo
 * lines, build readable identifiers for history and messages, report lines still open for an
 * assignment, and rewrite replacement links when locally created keys are translated.
 */
using Dorveren.MobileX.Common;
using static Dorveren.MobileX.Common.BaseClassInstances;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.App;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Every write in this class goes through connection methods that also take History as a type
    /// argument, and each of them is passed readable identifiers of the parent service order and
    /// activity.
    /// </summary>
    public class MaterialCost : Cost
    {
        #region properties

        [PrimaryKey]
        [MaxLength(255)]
        public override string Pk
        {
            get { return GetValue<string>("Pk") ?? string.Format("{0}" + Entity.PKS + "{1}" + Entity.PKS + "{2}", ServiceOrderCode, ActivityLineNumber, MaterialCostLineNumber); }
            set { SetValue<string, ServiceOrder>("Pk", value); }
        }

        /// <summary>
        /// Together with ActivityLineNumber and MaterialCostLineNumber this forms the unique index
        /// MaterialCost_LogicalKey, so a second row with the same three values is rejected by the
        /// table.
        /// </summary>
        [MaxLength(9)]
        [Indexed(Order = 1, Unique = true, Name = "MaterialCost_LogicalKey")]
        public override string ServiceOrderCode
        {
            get { return GetValue<string>("ServiceOrderCode"); }
            set { SetValue("ServiceOrderCode", value); }
        }

		[Indexed(Order = 2, Unique = true, Name = "MaterialCost_LogicalKey")]
		public int ActivityLineNumber
		{
			get { return GetValue<int>("ActivityLineNumber"); }
			set { SetValue("ActivityLineNumber", value); }
		}

		[Indexed(Order = 3, Unique = true, Name = "MaterialCost_LogicalKey")]
		public int MaterialCostLineNumber
		{
			get { return GetValue<int>("MaterialCostLineNumber"); }
			set { SetValue("MaterialCostLineNumber", value); }
		}

		#region ItemCode

		[MaxLength(47)]
		public string ItemCode
		{
			get { return GetValue<string>("ItemCode"); }
			set { SetValue("ItemCode", value); }
		}

		#endregion

		#region SerialNumberCode

		[MaxLength(30)]
		public string SerialNumberCode
		{
			get { return GetValue<string>("SerialNumberCode"); }
			set { SetValue("SerialNumberCode", value); }
		}

		#endregion

		#region LotCode

		[MaxLength(30)]
		public string LotCode
		{
			get { return GetValue<string>("LotCode"); }
			set { SetValue("LotCode", value); }
		}

		#endregion

		#region DeliveryType

		/// <summary>
		/// The string property owns the "DeliveryType" column, and the ignored enum property below
		/// reads and writes the same backing key. The two are therefore two views of one stored
		/// value.
		/// </summary>
		[Column("DeliveryType")]
		[MaxLength(20)]
		public string DeliveryTypeString
		{
			get { return GetValue<string>("DeliveryType"); }
			set { SetValue("DeliveryType", value); }
		}

		/// <summary>
		/// Not a column. The enum is converted to and from the string stored under "DeliveryType".
		/// </summary>
		[Ignore]
		public DeliveryType DeliveryType
		{
			get { return GetEnum<DeliveryType>("DeliveryType"); }
			set { SetEnum("DeliveryType", value, "DeliveryTypeString"); }
		}

		#endregion

		#region Source

		/// <summary>
		/// Stored in the "Source" column. Submit, the uncompleted-record checks and the warehouse
		/// update compare it against Utils.EnumToLnString of MaterialCostSource members, so the
		/// stored text must match that conversion.
		/// </summary>
		[Column("Source")]
		[MaxLength(20)]
		public string SourceString
		{
			get { return GetValue<string>("Source"); }
			set { SetValue("Source", value); }
		}

		[Ignore]
		public MaterialCostSource Source
		{
			get { return GetEnum<MaterialCostSource>("Source"); }
			set { SetEnum("Source", value, false); }
		}

		#endregion

        #region EstimatedQuantityValue, UnitCode and DisplayFormat

        /// <summary>
        /// The flattened getters and setters below are the persisted columns of the ignored
        /// LnQuantity and LnAmount objects. Each setter rebuilds the whole object, passing the
        /// current object and only its own part, with null for the other two parts. Assigning null
        /// while the object is still null does nothing and raises no change notification, so the
        /// object stays null.
        /// </summary>
        public double? EstimatedQuantityValue
        {
            get { return EstimatedQuantity?.Value; }
            set
            {
                if (value != null || EstimatedQuantity != null)
                {
                    // The new LnQuantity is assigned through the EstimatedQuantity setter, and
                    // then a separate change notification is raised for the flattened name,
                    // because the setter stores under "EstimatedQuantity".
                    EstimatedQuantity = new LnQuantity(EstimatedQuantity, value, null, null);
                    RaisePropertyChanged("EstimatedQuantityValue");
                }
            }
        }

        [MaxLength(3)]
        public string EstimatedQuantityUnitCode
        {
            get { return EstimatedQuantity?.Unit; }
            set
            {
                if (value != null || EstimatedQuantity != null)
                {
                    EstimatedQuantity = new LnQuantity(EstimatedQuantity, null, value, null);
                    RaisePropertyChanged("EstimatedQuantityUnitCode");
                }
            }
        }

        [MaxLength(20)]
        public string EstimatedQuantityDisplayFormat
        {
            get { return EstimatedQuantity?.DisplayFormat; }
            set
            {
                if (value != null || EstimatedQuantity != null)
                {
                    EstimatedQuantity = new LnQuantity(EstimatedQuantity, null, null, value);
                    RaisePropertyChanged("EstimatedQuantityDisplayFormat");
                }
            }
        }

        #endregion

        #region ActualQuantityValue, UnitCode and DisplayFormat

        /// <summary>
        /// ActualQuantityValue must be non-null and non-zero for UpdateWarehouseMaterialLines to
        /// select the line.
        /// </summary>
        public double? ActualQuantityValue
        {
            get { return ActualQuantity?.Value; }
            set
            {
                if (value != null || ActualQuantity != null)
                {
                    ActualQuantity = new LnQuantity(ActualQuantity, value, null, null);
                    RaisePropertyChanged("ActualQuantityValue");
                }
            }
        }

        [MaxLength(3)]
        public string ActualQuantityUnitCode
        {
            get { return ActualQuantity?.Unit; }
            set
            {
                if (value != null || ActualQuantity != null)
                {
                    ActualQuantity = new LnQuantity(ActualQuantity, null, value, null);
                    RaisePropertyChanged("ActualQuantityUnitCode");
                }
            }
        }

        [MaxLength(20)]
        public string ActualQuantityDisplayFormat
        {
            get { return ActualQuantity?.DisplayFormat; }
            set
            {
                if (value != null || ActualQuantity != null)
                {
                    ActualQuantity = new LnQuantity(ActualQuantity, null, null, value);
                    RaisePropertyChanged("ActualQuantityDisplayFormat");
                }
            }
        }

        #endregion

        #region ToBeDeliveredQuantityValue, ToBeDeliveredQuantityUnitCode and ToBeDeliveredQuantityDisplayFormat

        public double? ToBeDeliveredQuantityValue
        {
            get { return ToBeDeliveredQuantity?.Value; }
            set
            {
                if (value != null || ToBeDeliveredQuantity != null)
                {
                    ToBeDeliveredQuantity = new LnQuantity(ToBeDeliveredQuantity, value, null, null);
                    RaisePropertyChanged("ToBeDeliveredQuantityValue");
                }
            }
        }

        [MaxLength(3)]
        public string ToBeDeliveredQuantityUnitCode
        {
            get { return ToBeDeliveredQuantity?.Unit; }
            set
            {
                if (value != null || ToBeDeliveredQuantity != null)
                {
                    ToBeDeliveredQuantity = new LnQuantity(ToBeDeliveredQuantity, null, value, null);
                    RaisePropertyChanged("ToBeDeliveredQuantityUnitCode");
                }
            }
        }

        [MaxLength(20)]
        public string ToBeDeliveredQuantityDisplayFormat
        {
            get { return ToBeDeliveredQuantity?.DisplayFormat; }
            set
            {
                if (value != null || ToBeDeliveredQuantity != null)
                {
                    ToBeDeliveredQuantity = new LnQuantity(ToBeDeliveredQuantity, null, null, value);
                    RaisePropertyChanged("ToBeDeliveredQuantityDisplayFormat");
                }
            }
        }

        #endregion

        #region PurchaseAmount

        /// <summary>
        /// Same pattern as the quantities, but the rebuilt object is an LnAmount, and its middle
        /// part is the currency rather than a unit.
        /// </summary>
        public double? PurchaseAmountValue
        {
            get { return PurchaseAmount?.Value; }
            set
            {
                if (value != null || PurchaseAmount != null)
                {
                    PurchaseAmount = new LnAmount(PurchaseAmount, value, null, null);
                    RaisePropertyChanged("PurchaseAmountValue");
                }
            }
        }

        [MaxLength(3)]
        public string PurchaseAmountCurrencyCode
        {
            get { return PurchaseAmount?.Currency; }
            set
            {
                if (value != null || PurchaseAmount != null)
                {
                    PurchaseAmount = new LnAmount(PurchaseAmount, null, value, null);
                    RaisePropertyChanged("PurchaseAmountCurrencyCode");
                }
            }
        }

        [MaxLength(20)]
        public string PurchaseAmountDisplayFormat
        {
            get { return PurchaseAmount?.DisplayFormat; }
            set
            {
                if (value != null || PurchaseAmount != null)
                {
                    PurchaseAmount = new LnAmount(PurchaseAmount, null, null, value);
                    RaisePropertyChanged("PurchaseAmountDisplayFormat");
                }
            }
        }

        #endregion

        #region IssuedQuantityValue, UnitCode and DisplayFormat

        public double? IssuedQuantityValue
        {
            get { return IssuedQuantity?.Value; }
            set
            {
                if (value != null || IssuedQuantity != null)
                {
                    IssuedQuantity = new LnQuantity(IssuedQuantity, value, null, null);
                    RaisePropertyChanged("IssuedQuantityValue");
                }
            }
        }

        [MaxLength(3)]
        public string IssuedQuantityUnitCode
        {
            get { return IssuedQuantity?.Unit; }
            set
            {
                if (value != null || IssuedQuantity != null)
                {
                    IssuedQuantity = new LnQuantity(IssuedQuantity, null, value, null);
                    RaisePropertyChanged("IssuedQuantityUnitCode");
                }
            }
        }

        [MaxLength(20)]
        public string IssuedQuantityDisplayFormat
        {
            get { return IssuedQuantity?.DisplayFormat; }
            set
            {
                if (value != null || IssuedQuantity != null)
                {
                    IssuedQuantity = new LnQuantity(IssuedQuantity, null, null, value);
                    RaisePropertyChanged("IssuedQuantityDisplayFormat");
                }
            }
        }

        #endregion

        #region ToChangeQuantityValue, UnitCode and DisplayFormat

        /// <summary>
        /// ToChangeQuantityValue is the amount still to be sent. ForEachSubmitQuery adds it to
        /// LocalCumulativeUsedQuantityValue, and Submit sets it back to 0 after a successful queued
        /// write.
        /// </summary>
        public double? ToChangeQuantityValue
        {
            get { return ToChangeQuantity?.Value; }
            set
            {
                if (value != null || ToChangeQuantity != null)
                {
                    ToChangeQuantity = new LnQuantity(ToChangeQuantity, value, null, null);
                    RaisePropertyChanged("ToChangeQuantityValue");
                }
            }
        }

        [MaxLength(3)]
        public string ToChangeQuantityUnitCode
        {
            get { return ToChangeQuantity?.Unit; }
            set
            {
                if (value != null || ToChangeQuantity != null)
                {
                    ToChangeQuantity = new LnQuantity(ToChangeQuantity, null, value, null);
                    RaisePropertyChanged("ToChangeQuantityUnitCode");
                }
            }
        }

        [MaxLength(20)]
        public string ToChangeQuantityDisplayFormat
        {
            get { return ToChangeQuantity?.DisplayFormat; }
            set
            {
                if (value != null || ToChangeQuantity != null)
                {
                    ToChangeQuantity = new LnQuantity(ToChangeQuantity, null, null, value);
                    RaisePropertyChanged("ToChangeQuantityDisplayFormat");
                }
            }
        }

        #endregion

        #region UsedQuantityValue, UnitCode and DisplayFormat

        /// <summary>
        /// A non-zero UsedQuantityValue makes the line count as uncompleted in
        /// HasUncompletedRecords and GetUncompletedRecords, and keeps it out of
        /// UpdateWarehouseMaterialLines.
        /// </summary>
        public double? UsedQuantityValue
        {
            get { return UsedQuantity?.Value; }
            set
            {
                if (value != null || UsedQuantity != null)
                {
                    UsedQuantity = new LnQuantity(UsedQuantity, value, null, null);
                    RaisePropertyChanged("UsedQuantityValue");
                }
            }
        }

        [MaxLength(3)]
        public string UsedQuantityUnitCode
        {
            get { return UsedQuantity?.Unit; }
            set
            {
                if (value != null || UsedQuantity != null)
                {
                    UsedQuantity = new LnQuantity(UsedQuantity, null, value, null);
                    RaisePropertyChanged("UsedQuantityUnitCode");
                }
            }
        }

        [MaxLength(20)]
        public string UsedQuantityDisplayFormat
        {
            get { return UsedQuantity?.DisplayFormat; }
            set
            {
                if (value != null || UsedQuantity != null)
                {
                    UsedQuantity = new LnQuantity(UsedQuantity, null, null, value);
                    RaisePropertyChanged("UsedQuantityDisplayFormat");
                }
            }
        }

        #endregion

        #region LocalCumulativeUsedQuantityValue, UnitCode and DisplayFormat

        /// <summary>
        /// Holds the running total of change quantities handed to the sync queue. It restarts from
        /// 0 whenever the line has no UpSyncQueueId at submit time.
        /// </summary>
        public double? LocalCumulativeUsedQuantityValue
        {
            get { return LocalCumulativeUsedQuantity?.Value; }
            set
            {
                if (value != null || LocalCumulativeUsedQuantity != null)
                {
                    LocalCumulativeUsedQuantity = new LnQuantity(LocalCumulativeUsedQuantity, value, null, null);
                    RaisePropertyChanged("LocalCumulativeUsedQuantityValue");
                }
            }
        }

        [MaxLength(3)]
        public string LocalCumulativeUsedQuantityUnitCode
        {
            get { return LocalCumulativeUsedQuantity?.Unit; }
            set
            {
                if (value != null || LocalCumulativeUsedQuantity != null)
                {
                    LocalCumulativeUsedQuantity = new LnQuantity(LocalCumulativeUsedQuantity, null, value, null);
                    RaisePropertyChanged("LocalCumulativeUsedQuantityUnitCode");
                }
            }
        }

        [MaxLength(20)]
        public string LocalCumulativeUsedQuantityDisplayFormat
        {
            get { return LocalCumulativeUsedQuantity?.DisplayFormat; }
            set
            {
                if (value != null || LocalCumulativeUsedQuantity != null)
                {
                    LocalCumulativeUsedQuantity = new LnQuantity(LocalCumulativeUsedQuantity, null, null, value);
                    RaisePropertyChanged("LocalCumulativeUsedQuantityDisplayFormat");
                }
            }
        }

        #endregion

        #region WarehouseCode

        [MaxLength(6)]
        public string WarehouseCode
        {
            get { return GetValue<string>("WarehouseCode"); }
            set { SetValue("WarehouseCode", value); }
        }

        #endregion

        #region Ownership

        [Column("Ownership")]
        [MaxLength(15)]
        public string OwnershipString
        {
            get { return GetValue<string>("Ownership"); }
            // Unlike most string setters in this class, this one passes the string property name
            // as a third argument to SetValue.
            set { SetValue("Ownership", value, "OwnershipString"); }
        }

        [Ignore]
        public ItemOwnership Ownership
        {
            get { return GetEnum<ItemOwnership>("Ownership"); }
            set { SetEnum("Ownership", value, "OwnershipString"); }
        }

        #endregion

		#region DeliverOrderedMaterialTo

		[Column("DeliverOrderedMaterialTo")]
		[MaxLength(15)]
		public string DeliverOrderedMaterialToString
		{
			get { return GetValue<string>("DeliverOrderedMaterialTo"); }
			set { SetValue("DeliverOrderedMaterialTo", value, "DeliverOrderedMaterialToString"); }
		}

		[Ignore]
		public DeliverTo DeliverOrderedMaterialTo
		{
			get { return GetEnum<DeliverTo>("DeliverOrderedMaterialTo"); }
			set { SetEnum("DeliverOrderedMaterialTo", value, "DeliverOrderedMaterialToString"); }
		}

		#endregion

		#region EstimatedSite

		[MaxLength(9)]
		public string EstimatedSite
		{
			get { return GetValue<string>("EstimatedSite"); }
			set { SetValue("EstimatedSite", value); }
		}

		#endregion

		#region ActualSite

		[MaxLength(9)]
		public string ActualSite
		{
			get { return GetValue<string>("ActualSite"); }
			set { SetValue("ActualSite", value); }
		}

		#endregion

		#region MaterialCostText

		public string MaterialCostText
		{
			get { return GetValue<string>("MaterialCostText"); }
			set { SetValue("MaterialCostText", value); }
		}

		#endregion

		#region Carrier

		[MaxLength(3)]
		public string Carrier
		{
			get { return GetValue<string>("Carrier"); }
			// Carrier, ReplacementFor, ParentItem, ParentSerialNumber and Position are written
			// through SetNewValue instead of SetValue.
			set { SetNewValue(value, "Carrier"); }
		}

		#endregion

		#region ReplacementFor
		/// <summary>
		/// ReplacementFor holds the MaterialCostLineNumber of the line this one replaces, and 0
		/// means none. ForEachSubmitQuery uses it to order submissions, SubmitQuery sorts by it,
		/// and UpdateReplacementForWithNewKey rewrites it once a local number has been translated.
		/// </summary>
		public int ReplacementFor
		{
			get { return GetValue<int>("ReplacementFor"); }
			set { SetNewValue(value, "ReplacementFor"); }
		}
		#endregion

		#region ParentItem

		[MaxLength(47)]
		public string ParentItem
		{
			get { return GetValue<string>("ParentItem"); }
			set { SetNewValue(value, "ParentItem"); }
		}
		#endregion

		#region ParentSerialNumber

		[MaxLength(30)]
		public string ParentSerialNumber
		{
			get { return GetValue<string>("ParentSerialNumber"); }
			set { SetNewValue(value, "ParentSerialNumber"); }
		}
		#endregion

		#region Position

		public int Position
		{
			get { return GetValue<int>("Position"); }
			set { SetNewValue(value, "Position"); }
		}
		#endregion

		#region QuantityProperties

		/// <summary>
		/// These objects are marked Ignore, so they are not columns themselves. They reach the
		/// table only through the flattened Value, UnitCode and DisplayFormat properties above.
		/// </summary>
		[Ignore]
		public LnQuantity ActualQuantity
		{
			get { return GetValue<LnQuantity>("ActualQuantity"); }
			set { SetValue("ActualQuantity", value); }
		}

		[Ignore]
		public LnQuantity EstimatedQuantity
		{
			get { return GetValue<LnQuantity>("EstimatedQuantity"); }
			set { SetValue("EstimatedQuantity", value); }
		}

		[Ignore]
		public LnQuantity ToBeDeliveredQuantity
		{
			get { return GetValue<LnQuantity>("ToBeDeliveredQuantity"); }
			set { SetValue("ToBeDeliveredQuantity", value); }
		}

		[Ignore]
		public LnAmount PurchaseAmount
		{
			get { return GetValue<LnAmount>("PurchaseAmount"); }
			set { SetValue("PurchaseAmount", value); }
		}

		[Ignore]
		public LnQuantity IssuedQuantity
		{
			get { return GetValue<LnQuantity>("IssuedQuantity"); }
			set { SetValue("IssuedQuantity", value); }
		}

		[Ignore]
		public LnQuantity ToChangeQuantity
		{
			get { return GetValue<LnQuantity>("ToChangeQuantity"); }
			set { SetValue("ToChangeQuantity", value); }
		}

		[Ignore]
		public LnQuantity UsedQuantity
		{
			get { return GetValue<LnQuantity>("UsedQuantity"); }
			set { SetValue("UsedQuantity", value); }
		}

		[Ignore]
		public LnQuantity LocalCumulativeUsedQuantity
		{
			get { return GetValue<LnQuantity>("LocalCumulativeUsedQuantity"); }
			set { SetValue("LocalCumulativeUsedQuantity", value); }
		}
		#endregion
		#endregion

		#region methods

		/// <summary>
		/// Stamps warehouse lines of one assignment as handled by the current engineer and writes
		/// them with history. A line qualifies when its source is OnLocation, it has no
		/// HandledByCode, it has no used quantity and no change quantity, and it has a non-zero
		/// actual quantity. The source text is formatted into the SQL, while the order code and
		/// activity line are bound to the two ? placeholders.
		/// </summary>
		public static void UpdateWarehouseMaterialLines(IDataConnection connection, Assignment assignment)
		{
			var materialCostQuery = string.Format("SELECT MCT.* FROM MaterialCost AS MCT WHERE MCT.ServiceOrderCode = ? AND MCT.ActivityLineNumber = ? AND MCT.Source = '{0}' AND (MCT.HandledByCode IS NULL OR MCT.HandledByCode = '') AND (MCT.UsedQuantityValue IS NULL or MCT.UsedQuantityValue = 0) AND (MCT.ToChangeQuantityValue IS NULL or MCT.ToChangeQuantityValue = 0) AND (MCT.ActualQuantityValue IS NOT NULL AND MCT.ActualQuantityValue <> 0)", Utils.EnumToLnString(MaterialCostSource.OnLocation));
			foreach (var item in connection.Query<MaterialCost>(materialCostQuery, assignment.ServiceOrderCode, assignment.ActivityLineNumber))
			{
				item.HandledByCode = AppCore.CompanyPreferences.ServiceEngineerId;
				// The same timestamp is set on the line and passed as the last Write argument, so
				// the row and its history entry carry one time.
				item.LocalChangeTime = DateTimeUtils.GetUtcNow();

				// The three readable identifiers are gathered before the write because Write takes
				// them for the history entry: the parent order, then the activity, then the line
				// itself.
				string ident = item.GetReadableIdentifier(connection);
				string name = ServiceOrder.GetReadableIdentifier(connection, item.ServiceOrderCode);
				string readableIdentifierActivity = Activity.GetReadableIdentifier(connection, item.ServiceOrderCode, item.ActivityLineNumber);
				connection.Write<MaterialCost, History>(item, name, readableIdentifierActivity, ident, true, null, false, item.LocalChangeTime);
			}
		}

		/// <summary>
		/// Deletes one line by its Pk with history, or returns null when no row matches. The
		/// second-to-last Delete argument is true when the line is no longer New, or when any of
		/// its queue entries has reached Error or Success. Undo passes false in that position.
		/// </summary>
		public static DeleteResult Delete(IDataConnection connection, IPrimaryKey keyObject)
		{
			DeleteResult result = null;
			// GROUP BY Pk in GetLocalDeletionList yields at most one row per key, so taking the
			// first row loses nothing.
			MaterialCostDeleteModel serviceOrderDeleteModel = MaterialCostDeleteModel.GetLocalDeletionList(connection, keyObject.Pk).FirstOrDefault();
			if (serviceOrderDeleteModel != null)
			{
				string ident = serviceOrderDeleteModel.GetReadableIdentifier(connection);
				string readableIdentifierActivity = Activity.GetReadableIdentifier(connection, serviceOrderDeleteModel.ServiceOrderCode, serviceOrderDeleteModel.ActivityLineNumber);
				string name = ServiceOrder.GetReadableIdentifier(connection, serviceOrderDeleteModel.ServiceOrderCode);
				result = connection.Delete<MaterialCost, History>("MaterialCost", serviceOrderDeleteModel.Pk, "ServiceOrder", serviceOrderDeleteModel.ServiceOrderCode, name, readableIdentifierActivity, ident, (serviceOrderDeleteModel.State != UpdatableEntityState.New || serviceOrderDeleteModel.HasBeenSynced), false);
			}
			return result;
		}

		/// <summary>
		/// Identical to Delete except that the flag passed to connection.Delete is always false,
		/// whatever the line's state or sync history.
		/// </summary>
		public static DeleteResult Undo(IDataConnection connection, IPrimaryKey keyObject)
		{
			DeleteResult result = null;
			MaterialCostDeleteModel serviceOrderDeleteModel = MaterialCostDeleteModel.GetLocalDeletionList(connection, keyObject.Pk).FirstOrDefault();
			if (serviceOrderDeleteModel != null)
			{
				string ident = serviceOrderDeleteModel.GetReadableIdentifier(connection);
				string readableIdentifierActivity = Activity.GetReadableIdentifier(connection, serviceOrderDeleteModel.ServiceOrderCode, serviceOrderDeleteModel.ActivityLineNumber);
				string name = ServiceOrder.GetReadableIdentifier(connection, serviceOrderDeleteModel.ServiceOrderCode);
				result = connection.Delete<MaterialCost, History>("MaterialCost", serviceOrderDeleteModel.Pk, "ServiceOrder", serviceOrderDeleteModel.ServiceOrderCode, name, readableIdentifierActivity, ident, false, false);
			}
			return result;
		}

		/// <summary>
		/// Sends every line returned by SubmitQuery that ForEachSubmitQuery does not skip. Each
		/// line is written while updating the up-sync queue. Only when that write reports Written
		/// is the line saved again, with ToChangeQuantityValue set to 0, without touching the queue
		/// and with dirty fields cleared.
		/// </summary>
		public static void Submit(IDataConnection connection, object entity = null)
		{
			List<MaterialCost> query = SubmitQuery(connection, entity);

			ForEachSubmitQuery(connection, query, (MaterialCost item, WriteAction writeAction) =>
			{
				if (item.Save(connection, writeAction, true).WriteState == WriteState.Written)
				{
					// Set ToChangeQuantityValue to 0 to avoid sending the value to the server again
					item.ToChangeQuantityValue = 0.0;
					item.Save(connection, default(WriteAction), false, clearDirtyFields: true);
				}
				// Always returning true lets ForEachSubmitQuery go on to the next line, even when
				// a write was not Written.
				return true;
			});

			// The event is published whenever the query returned rows, including when every row
			// was skipped by the rules in ForEachSubmitQuery.
			if (query.Count > 0)
			{
				CommonAppCore.EventBus.PublishAsync(new EntitySubmitted("MaterialCost"));
			}
		}

		/// <summary>
		/// Reports whether at least one line would be sent. The callback returns false on the first
		/// allowed line, which stops the loop at once. The in-memory changes ForEachSubmitQuery
		/// makes to each line are not saved here.
		/// </summary>
		public static bool SubmitExists(IDataConnection connection)
		{
			List<MaterialCost> query = SubmitQuery(connection);
			bool submitExists = false;

			ForEachSubmitQuery(connection, query, (MaterialCost item, WriteAction writeAction) =>
			{
				submitExists = true;
				return false;
			});

			return submitExists;
		}

		/// <summary>
		/// Applies the submit rules to each queried line in order and calls submitAction for the
		/// allowed ones. The loop stops as soon as submitAction returns false. The quantity,
		/// handler and time changes are made to the in-memory line before the skip rules run, so
		/// they are also made on skipped lines.
		/// </summary>
		private static void ForEachSubmitQuery(IDataConnection connection, IEnumerable<MaterialCost> query, Func<MaterialCost, WriteAction, bool> submitAction)
		{
			foreach (MaterialCost item in query)
			{
				// A line is inserted only if it is New and has never been queued. A New line that
				// already has a queue entry is sent as an update.
				WriteAction actionType = ((item.State == UpdatableEntityState.New && item.UpSyncQueueId == null) ? WriteAction.Insert : WriteAction.Update);
				if (item.UpSyncQueueId == null)
				{
					// The cumulative total restarts at 0 for a line that is not in the queue. For
					// example, with no queue id and a change of 3 the total becomes 3. With a
					// queue id, a prior total of 2 and a change of 3 it becomes 5. If the change
					// quantity is null the lifted addition yields null.
					item.LocalCumulativeUsedQuantityValue = 0.0;
				}
				item.LocalCumulativeUsedQuantityValue += item.ToChangeQuantityValue;
				item.HandledByCode = AppCore.CompanyPreferences.ServiceEngineerId;

				// A line is sent unless a rule below clears allow. A new line that is not OnOrder
				// and has no change quantity is skipped, and so is a replacement whose replaced
				// line has not been queued yet. Skipped lines keep their LocalChangeTime and are
				// returned by SubmitQuery again on the next call.
				bool allow = true;
				// Skip added records that are not on order and have no quantity to change
				if (item.Source != MaterialCostSource.OnOrder && item.State == UpdatableEntityState.New
					&& (item.ToChangeQuantityValue == null || item.ToChangeQuantityValue == 0.0))
				{
					allow = false;
				}

				// If the new replacement row has a UpSyncQueueId, but the replaced row does not, we will make sure the
				// replaced row is submitted first.
				// Adding one second to LocalChangeTime to make sure its getting submitted after it's receprocal.
				// In case the receprocal row is already set during this submission the order does not matter.
				// In case its sent during next submission it will avoid a race condition where two operations are queued 
				// with the same LocalChangeTime.
				if (item.ReplacementFor > 0 && Model.IsLocallyCreated(item.ReplacementFor)) // Not null and not 0
				{
					// The replaced line is found by service order and line number only, through
					// CommonAppCore.DataConnection rather than the connection passed in. When it
					// is not found, the replacement line is sent without ordering constraints.
					MaterialCost replacedLine = GetMaterialCostServiceOrderByLineNumber(CommonAppCore.DataConnection, item.ServiceOrderCode, item.ReplacementFor);
					if (replacedLine != null) // Not null
					{
						if (replacedLine.UpSyncQueueId == null)
						{
							allow = false; // Skip this entity now (Leave it in submit queue)
						}
						else if (replacedLine.LocalChangeTime.Value >= item.LocalChangeTime.Value)
						{
							// For example, if the replaced line changed at 10:00:05 and this line
							// at 10:00:03, this line is moved to 10:00:06.
							item.LocalChangeTime = replacedLine.LocalChangeTime.Value.AddSeconds(1);
						}
					}
				}

				if (allow)
				{
					if (!submitAction(item, actionType))
					{
						return;
					}
				}
			}
		}

		/// <summary>
		/// Selects lines that carry a local change time and are either not queued or changed after
		/// their queue entry's LocalChangeTime. A queue id with no matching queue row excludes the
		/// line. OnOrder lines are included only when IsChecked is set. Rows are sorted ascending
		/// by ReplacementFor, so lines with 0 come before replacement lines.
		/// </summary>
		private static List<MaterialCost> SubmitQuery(IDataConnection connection, object entity = null)
		{
			var ordereMaterQueryString = "SELECT MCT.* FROM MaterialCost AS MCT LEFT JOIN UpSyncQueue AS USQ ON MCT.UpSyncQueueId = USQ.Id WHERE MCT.LocalChangeTime IS NOT NULL AND (MCT.UpSyncQueueId IS NULL OR (USQ.Id IS NOT NULL AND USQ.LocalChangeTime < MCT.LocalChangeTime)) AND (MCT.Source <> '" + Utils.EnumToLnString(MaterialCostSource.OnOrder) + "' OR MCT.IsChecked) ORDER BY MCT.ReplacementFor";
			return connection.Query<MaterialCost>(ordereMaterQueryString);
		}

		#region Overriden CRUD methods, with history handling

		/// <summary>
		/// Inserts this line with a history entry, labelled with the readable identifiers of its
		/// service order and activity.
		/// </summary>
		internal WriteResult Insert(IDataConnection connection)
		{
			string identRoot = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
			string identAct = Activity.GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber);
			return connection.Insert<MaterialCost, History>(this, identRoot, identAct);
		}

		/// <summary>
		/// Writes this line through connection.Write with its history entry. writeAction,
		/// updateUpSyncQueue, autoUpdateLocalChangeTime and clearDirtyFields are passed through
		/// unchanged. Submit sets updateUpSyncQueue for the real send and clearDirtyFields for the
		/// follow-up save.
		/// </summary>
		internal WriteResult Save(IDataConnection connection, WriteAction writeAction = default(WriteAction), bool updateUpSyncQueue = false, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false)
		{
			string identRoot = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
			string identAct = Activity.GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber);
			return connection.Write<MaterialCost, History>(this, identRoot, identAct, writeAction, updateUpSyncQueue, autoUpdateLocalChangeTime, clearDirtyFields);
		}
		#endregion

		/// <summary>
		/// Builds the same key as the Pk getter's fallback, for callers that only have the three
		/// key parts.
		/// </summary>
		public static string GetMaterialCostPk(string serviceOrder, int activityLineNumber, int materialCostLineNumber)
		{
			return string.Format("{0}" + Entity.PKS + "{1}" + Entity.PKS + "{2}", serviceOrder, activityLineNumber, materialCostLineNumber);
		}

		/// <summary>
		/// Matches on service order and material line number without the activity line. If two
		/// activities share a line number, LIMIT 1 returns whichever row SQLite yields first.
		/// Returns null when no row matches.
		/// </summary>
		public static MaterialCost GetMaterialCostServiceOrderByLineNumber(IDataConnection connection, string serviceOrder, int materialCostLineNumber)
		{
			var materialCostQuery = "SELECT MCT.* FROM MaterialCost as MCT WHERE MCT.ServiceOrderCode = ?1 AND MCT.MaterialCostLineNumber = ?2 LIMIT 1";
			return connection.Query<MaterialCost>(materialCostQuery, serviceOrder, materialCostLineNumber).FirstOrDefault();
		}

		#region Entity utila overrides

		/// <summary>
		/// Only the material line number is returned, without the order code or activity line that
		/// complete the logical key.
		/// </summary>
		public override string GetEntityKey()
		{
			return MaterialCostLineNumber.ToString();
		}

		public override string GetReadableIdentifier(IDataConnection connection)
		{
			return GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber, MaterialCostLineNumber);
		}

		/// <summary>
		/// Builds the display text "item, serial number" and then wraps it as an entity line. The
		/// item part is the bare code when the item has no description, and otherwise code and
		/// description combined using layout and the separator. The serial part follows the same
		/// rule. Read never returns null, so for a missing row the parts are the null codes of the
		/// fallback object. The empty string is returned only if Read returns null.
		/// </summary>
		public static string GetReadableIdentifier(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber, int materialCostLineNumber, ReadableIdentifierType layout = ReadableIdentifierType.Code, string customIdentifierSeparator = null)
		{
			string ident = "";
			MaterialCostReadableIdentifier materialCost = MaterialCostReadableIdentifier.Read(dataConnection, serviceOrderCode, activityLineNumber, materialCostLineNumber);

			if (materialCost != null)
			{
				string serialNumberId = "";
				string itemId = "";

				if (string.IsNullOrEmpty(materialCost.ItemDescription))
				{
					itemId = materialCost.ItemCode;
				}
				else
				{
					itemId = Model.ComposeReadableIdentifier(nameof(Item), materialCost.ItemCode, materialCost.ItemDescription, layout, customIdentifierSeparator);
				}

				if (string.IsNullOrEmpty(materialCost.SerialNumberDescription))
				{
					serialNumberId = materialCost.SerialNumberCode;
				}
				else
				{
					serialNumberId = Model.ComposeReadableIdentifier(nameof(SerializedItem), materialCost.SerialNumberCode, materialCost.SerialNumberDescription, layout, customIdentifierSeparator);
				}

				ident = Model.ComposeReadableIdentifier(nameof(MaterialCost), itemId, serialNumberId, layout, customIdentifierSeparator);
				ident = Model.ComposeEntityReadableIdentifierLine("MaterialCost", ident);
			}
			return ident;
		}

		/// <summary>
		/// Query result shape for one line, with descriptions joined from Item and SerializedItem.
		/// It exists only to feed GetReadableIdentifier.
		/// </summary>
		private class MaterialCostReadableIdentifier : Model
		{
			public string ServiceOrderCode { get; set; }
			public int ActivityLineNumber { get; set; }
			public int MaterialCostLineNumber { get; set; }
			public string ItemCode { get; set; }
			public string ItemDescription { get; set; }
			public string SerialNumberCode { get; set; }
			public string SerialNumberDescription { get; set; }

			public static MaterialCostReadableIdentifier Read(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber, int materialCostLineNumber)
			{
				// Both joins are LEFT JOINs, so a line whose item or serial number has no master
				// row still comes back, with a null description.
				string query = "SELECT ServiceOrderCode, ActivityLineNumber, MaterialCostLineNumber, MCT.ItemCode, ITM.Description AS ItemDescription, MCT.SerialNumberCode, SIM.Description AS SerialNumberDescription FROM MaterialCost AS MCT LEFT JOIN Item AS ITM ON ITM.ItemCode = MCT.ItemCode LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = MCT.ItemCode AND SIM.SerialNumber = MCT.SerialNumberCode WHERE MCT.ServiceOrderCode = ? AND MCT.ActivityLineNumber = ? AND MCT.MaterialCostLineNumber = ?";
				MaterialCostReadableIdentifier materialCostReadableIdentifier = dataConnection.Query<MaterialCostReadableIdentifier>(query, serviceOrderCode, activityLineNumber, materialCostLineNumber).FirstOrDefault();

				if (materialCostReadableIdentifier == null)
				{
					// When the line does not exist, a result holding just the key parts is
					// returned, so callers never receive null.
					materialCostReadableIdentifier = new MaterialCostReadableIdentifier() { ServiceOrderCode = serviceOrderCode, ActivityLineNumber = activityLineNumber, MaterialCostLineNumber = materialCostLineNumber };
				}

				return materialCostReadableIdentifier;
			}
		}
		#endregion

		/// <summary>
		/// Returns false unless the parent is an Assignment. A line is uncompleted when it carries
		/// a local change and either has a non-zero used quantity or is an unchecked OnOrder line.
		/// LIMIT 1 means only presence is checked, and rows are read into Assignment objects only
		/// to be counted.
		/// </summary>
		public static bool HasUncompletedRecords(IDataConnection connection, object parentKeyObject = null)
		{
			Assignment assignment = parentKeyObject as Assignment;
			if (assignment == null)
			{
				return false;
			}
			var materialCostQuery = "SELECT ServiceOrderCode FROM MaterialCost WHERE (COALESCE(UsedQuantityValue,0) IS NOT 0 OR (Source = '" + Utils.EnumToLnString(MaterialCostSource.OnOrder) + "' AND COALESCE(IsChecked,0) = 0)) AND LocalChangeTime IS NOT NULL AND ServiceOrderCode = ? AND ActivityLineNumber = ? LIMIT 1";
			return connection.Query<Assignment>(materialCostQuery, assignment.ServiceOrderCode, assignment.ActivityLineNumber).Count > 0;
		}

		/// <summary>
		/// Uses the same conditions as HasUncompletedRecords, but returns the readable identifier
		/// of each matching line, and an empty list when the parent is not an Assignment.
		/// </summary>
		public static List<string> GetUncompletedRecords(IDataConnection connection, object parentKeyObject = null)
		{
			Assignment assignment = parentKeyObject as Assignment;
			if (assignment == null)
			{
				return new List<string>();
			}
			var materialCostQuery = "SELECT ServiceOrderCode, ActivityLineNumber, MaterialCostLineNumber FROM MaterialCost WHERE (COALESCE(UsedQuantityValue,0) IS NOT 0 OR (Source = '" + Utils.EnumToLnString(MaterialCostSource.OnOrder) + "' AND COALESCE(IsChecked,0) = 0)) AND LocalChangeTime IS NOT NULL AND ServiceOrderCode = ? AND ActivityLineNumber = ?";
			return connection.Query<MaterialCost>(materialCostQuery, assignment.ServiceOrderCode, assignment.ActivityLineNumber)
				.Select(materialCost => GetReadableIdentifier(connection, materialCost.ServiceOrderCode, materialCost.ActivityLineNumber, materialCost.MaterialCostLineNumber))
				.ToList();
		}

		/// <summary>
		/// History rows live in MaterialCost_History and inherit every column of the line.
		/// HistoryId is the auto-increment primary key, so each change gets its own row.
		/// </summary>
		[Table("MaterialCost_History")]
		internal class History : MaterialCost, IHistory
		{
			public History()
			{
				// New history rows default to the current UTC time and the Update action, and
				// callers change Action for other kinds of change.
				TimeStamp = DateTimeUtils.GetUtcNow();
				Action = HistoryAction.Update;
			}

			#region IHistory Members
			[PrimaryKey, AutoIncrement]
			public int HistoryId
			{
				get { return GetValue<int>("HistoryId"); }
				set { SetValue("HistoryId", value); }
			}

			public DateTime? TimeStamp
			{
				get { return GetValue<DateTime?>("TimeStamp"); }
				set { SetValue("TimeStamp", value); }
			}

			[Column("Action")]
			[MaxLength(10)]
			public string ActionString
			{
				get { return GetValue<string>("Action"); }
				set { SetValue("Action", value); }
			}

			[Ignore]
			public HistoryAction Action
			{
				get { return GetEnum<HistoryAction>("Action"); }
				set { SetEnum("Action", value, false); }
			}
			#endregion

			/// <summary>
			/// Id and Pk are overridden only to forward to the base class.
			/// </summary>
			public override int? Id
			{
				get { return base.Id; }
				set { base.Id = value; }
			}

			public override string Pk
			{
				get { return base.Pk; }
				set { base.Pk = value; }
			}
		}

		/// <summary>
		/// After the sync layer assigns final keys to lines created on the device, this rewrites
		/// ReplacementFor on lines that still point at the old local number. Only translations
		/// whose EntityType is MaterialCost are used. For each of them, the rows whose Pk starts
		/// with RemoteObjectPk and whose ReplacementFor equals LocalKey are handed to the worker.
		/// An empty or null list returns at once.
		/// </summary>
		public static void UpdateReplacementForWithNewKey(IDataConnection connection, List<AutoLogicalKeyTranslation> autoLogicalKeyTranslations, TranslateAutologicalKeyWorker translateAutologicalKeyWorker)
		{
			if (autoLogicalKeyTranslations == null || autoLogicalKeyTranslations.Count == 0)
				return;
			var productionOrderAutoLogicalKeyTranslations = autoLogicalKeyTranslations.Where(autoLogicalKeyTranslation => autoLogicalKeyTranslation.EntityType == typeof(MaterialCost).Name);
			if (productionOrderAutoLogicalKeyTranslations == null || productionOrderAutoLogicalKeyTranslations.Count() == 0)
				return;
			foreach (var autoLogicalKeyTranslation in productionOrderAutoLogicalKeyTranslations)
			{
				var query = "SELECT * FROM MaterialCost WHERE Pk LIKE ?1 AND ReplacementFor = ?2";
				// The trailing % turns the remote key into a prefix pattern for LIKE. The matching
				// rows are read as TransactionalEntityInstance objects, the form the worker takes.
				foreach (TransactionalEntityInstance productionOrder in connection.Query<TransactionalEntityInstance>(query, autoLogicalKeyTranslation.RemoteObjectPk + "%", autoLogicalKeyTranslation.LocalKey))
				{
					translateAutologicalKeyWorker.UpdateEntityRecordFromAutologicalKey(productionOrder, autoLogicalKeyTranslation.EntityType, nameof(ReplacementFor), autoLogicalKeyTranslation);
				}
			}
		}

		#endregion
		/// <summary>
		/// A line with one extra computed column, used by Delete and Undo to decide how a deletion
		/// is recorded.
		/// </summary>
		public class MaterialCostDeleteModel : MaterialCost
		{
			public bool HasBeenSynced { get { return GetValue<bool>("HasBeenSynced"); } set { SetValue("HasBeenSynced", value); } }

			public static List<MaterialCostDeleteModel> GetLocalDeletionList(IDataConnection connection, string materialCostPk)
			{
				// HasBeenSynced is the MAX over all queue entries joined by Pk, so it is 1 if any
				// entry has status Error or Success. With no entries the LEFT JOIN gives a null
				// status, and the value is 0. GROUP BY Pk reduces the result to one row.
				var materialCostQuery = "SELECT DISTINCT MCT.* , MAX(USQ.TransportStatus IS NOT NULL AND (USQ.TransportStatus = ?2 OR USQ.TransportStatus = ?3)) AS HasBeenSynced FROM MaterialCost AS MCT LEFT JOIN UpSyncQueue AS USQ ON MCT.Pk = USQ.EntityPk WHERE MCT.Pk = ?1 GROUP BY MCT.Pk";
				return connection.Query<MaterialCostDeleteModel>(materialCostQuery, materialCostPk, Utils.EnumToLnString(UpSyncTransportStatus.Error), Utils.EnumToLnString(UpSyncTransportStatus.Success)).ToList();
			}
		}

		/// <summary>
		/// Deletes every history row whose ServiceOrderCode equals objectPk. The returned count is
		/// that of the whole history table afterwards, not only the rows of this order.
		/// </summary>
		public static int CleanHistory(IDataConnection connection, string objectPk)
		{
			var sql = "DELETE FROM MaterialCost_History WHERE ServiceOrderCode = @serviceOrderCode";
			DataCommand dataCommand = new DataCommand(connection, sql);
			dataCommand.Bind("@serviceOrderCode", objectPk);
			dataCommand.ExecuteNonQuery();

			return RecordCount.GetRecordCount(connection, "MaterialCost_History");
		}

		/// <summary>
		/// Creates or maintains both the line table and its history table, and recreateTables is
		/// passed through unchanged.
		/// </summary>
		public static void TableMaintenance(IDataConnection connection, bool recreateTables)
		{
			connection.MaintainEditableTable<MaterialCost, History>(recreateTables);
		}

	}
}
