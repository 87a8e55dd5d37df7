/*
 * Holds on-order and on-hand stock figures for one warehouse and item pair as a submittable entity
 * stored in SQLite. Each LnQuantity sits in the entity's value store under its own key and is
 * ignored by SQLite. Three flat properties per quantity expose its value, unit code and display
 * format as the persisted columns, and setting any of them rebuilds the quantity. The string
 * primary key combines warehouse and item codes, which a unique composite index also guards.
 * DeleteAllIfApplicable empties the table depending on feature flags, and the nested History type
 * maps the same fields to a separate table with a timestamp and action.
 */
using System;
using SQLite;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class WarehouseItemInventory : SubmittableEntity
    {
        /// <summary>
        /// The integer Id is disabled: it always reads null and ignores assignments, so Pk is the
        /// only key.
        /// </summary>
        public override int? Id { get => null; set { } }

        [PrimaryKey]
        [MaxLength(255)]
        public override string Pk
        {
            // Without a stored Pk the key is derived, e.g. warehouse W01 and item ITEM9 give "W01"
            // + Entity.PKS + "ITEM9"; a stored value takes precedence.
            get => GetValue<string>("Pk") ?? string.Format("{0}" + Entity.PKS + "{1}", WarehouseCode, ItemCode);
            set => SetValue<string, ServiceInventoryOrder>("Pk", value);
        }

        /// <summary>
        /// WarehouseCode (position 1) and ItemCode (position 2) form one unique index, so SQLite
        /// rejects a second row for the same pair.
        /// </summary>
        [MaxLength(6)]
        [Indexed("Warehouse_Item_LogicalKey", 1, Unique = true)]
        public string WarehouseCode
        {
            get => GetValue<string>("WarehouseCode");
            set => SetValue<string>("WarehouseCode", value);
        }

        [MaxLength(47)]
        [Indexed("Warehouse_Item_LogicalKey", 2, Unique = true)]
        public string ItemCode
        {
            get => GetValue<string>("ItemCode");
            set => SetValue<string>("ItemCode", value);
        }

        #region OnOrderQuantity

        public double? OnOrderQuantityValue
        {
            get
            {
                return OnOrderQuantity?.Value;
            }
            set
            {
                // The guard keeps a null assignment from creating a quantity when none exists;
                // otherwise a new LnQuantity is built from the current one and the new value,
                // passing null for unit and display format.
                if (value != null || OnOrderQuantity != null)
                {
                    OnOrderQuantity = new LnQuantity(OnOrderQuantity, value, null, null);
                }
            }
        }

        [MaxLength(3)]
        public string OnOrderQuantityUnitCode
        {
            get
            {
                return OnOrderQuantity?.Unit;
            }
            set
            {
                if (value != null || OnOrderQuantity != null)
                {
                    LnQuantity quantity = OnOrderQuantity;
                    string unitCode = value;
                    OnOrderQuantity = new LnQuantity(quantity, null, unitCode, null);
                }
            }
        }

        [MaxLength(20)]
        public string OnOrderQuantityDisplayFormat
        {
            get
            {
                return OnOrderQuantity?.DisplayFormat;
            }
            set
            {
                if (value != null || OnOrderQuantity != null)
                {
                    LnQuantity quantity = OnOrderQuantity;
                    string displayFormat = value;
                    OnOrderQuantity = new LnQuantity(quantity, null, null, displayFormat);
                }
            }
        }

        /// <summary>
        /// Not a column; SQLite stores this quantity only through the three flat properties above,
        /// which all read this single stored object.
        /// </summary>
        [Ignore]
        public LnQuantity OnOrderQuantity
        {
            get => GetValue<LnQuantity>("OnOrderQuantity");
            set => SetValue<LnQuantity>("OnOrderQuantity", value);
        }

        #endregion OnOrderQuantity

        #region OnHandQuantity

        public double? OnHandQuantityValue
        {
            get
            {
                return OnHandQuantity?.Value;
            }
            set
            {
                // Mirrors the on-order setters: a null creates no quantity, and otherwise the
                // quantity is rebuilt with only this part passed.
                if (value != null || OnHandQuantity != null)
                {
                    OnHandQuantity = new LnQuantity(OnHandQuantity, value, null, null);
                }
            }
        }

        [MaxLength(3)]
        public string OnHandQuantityUnitCode
        {
            get
            {
                return OnHandQuantity?.Unit;
            }
            set
            {
                if (value != null || OnHandQuantity != null)
                {
                    LnQuantity quantity = OnHandQuantity;
                    string unitCode = value;
                    OnHandQuantity = new LnQuantity(quantity, null, unitCode, null);
                }
            }
        }

        [MaxLength(20)]
        public string OnHandQuantityDisplayFormat
        {
            get
            {
                return OnHandQuantity?.DisplayFormat;
            }
            set
            {
                if (value != null || OnHandQuantity != null)
                {
                    LnQuantity quantity = OnHandQuantity;
                    string displayFormat = value;
                    OnHandQuantity = new LnQuantity(quantity, null, null, displayFormat);
                }
            }
        }

        [Ignore]
        public LnQuantity OnHandQuantity
        {
            get => GetValue<LnQuantity>("OnHandQuantity");
            set => SetValue<LnQuantity>("OnHandQuantity", value);
        }

        #endregion OnHandQuantity

        /// <summary>
        /// Does nothing unless the PerformanceImprovements feature is active. It then empties the
        /// whole table only if the WarehouseItemInventory feature is inactive and FeatureDataUpdate
        /// has no pending update for it. For example, an inactive feature with an update still
        /// pending keeps the rows.
        /// </summary>
        public static void DeleteAllIfApplicable(IDataConnection dataConnection)
        {
            if (!FeatureActive.Instance.IsActive("PerformanceImprovements")) return;
            if (!FeatureActive.Instance.IsActive("WarehouseItemInventory") && !FeatureDataUpdate.ToUpdateFeatureExists(dataConnection, "WarehouseItemInventory"))
            {
                dataConnection.DeleteAll<WarehouseItemInventory>();
            }
        }

        #region Entity
        public override string GetObjectType()
        {
            return "WarehouseItemInventory";
        }

        public override string GetObjectPk()
        {
            return Pk;
        }

        public override string GetEntityKey()
        {
            return Pk;
        }

        /// <summary>
        /// Builds a one-line identifier labelled with the entity name, using the Item label with
        /// the warehouse and item codes.
        /// </summary>
        public override string GetReadableIdentifier(IDataConnection connection)
        {
            return ComposeEntityReadableIdentifierLine(nameof(WarehouseItemInventory),
                ComposeReadableIdentifier(nameof(Item), WarehouseCode, ItemCode, null));
        }
        #endregion Entity
        #region History
        /// <summary>
        /// Maps to its own table. The constructor stamps the current UTC time and defaults Action
        /// to Delete, which callers may overwrite.
        /// </summary>
        [Table("WarehouseItemInventory_History")]
        internal class History : WarehouseItemInventory, Dorveren.MobileX.Common.IHistory
        {
            public History()
            {
                this.TimeStamp = DateTimeUtils.GetUtcNow();
                this.Action = HistoryAction.Delete;
            }

            [PrimaryKey]
            [AutoIncrement]
            public int HistoryId
            {
                get => GetValue<int>("HistoryId");
                set => SetValue<int>("HistoryId", value);
            }

            public DateTime? TimeStamp
            {
                get => GetValue<DateTime?>("TimeStamp");
                set => SetValue<DateTime?>("TimeStamp", value);
            }

            /// <summary>
            /// ActionString and Action read and write the same "Action" value key, so the enum and
            /// its persisted text column share one stored value.
            /// </summary>
            [Column("Action")]
            [MaxLength(10)]
            public string ActionString
            {
                get => GetValue<string>("Action");
                set => SetValue<string>("Action", value);
            }

            [Ignore]
            public HistoryAction Action
            {
                get => GetEnum<HistoryAction>("Action");
                set => SetEnum<HistoryAction>("Action", value, false);
            }

            /// <summary>
            /// These overrides only forward to the base, so Id still reads null and Pk keeps its
            /// composite fallback.
            /// </summary>
            public override int? Id
            {
                get => base.Id;
                set => base.Id = value;
            }

            public override string Pk
            {
                get => base.Pk;
                set => base.Pk = value;
            }
        }
        #endregion History
    }
}
