using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// Entity Feature Data Update
    /// </summary>
    public class FeatureDataUpdate : Entity
    {
        /// <summary>
        /// PK of entity
        /// </summary>
		[PrimaryKey]
        [AutoIncrement]
        public override int? Id
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Feature in Mobile X
        /// </summary>
        public string Feature
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the Object Name.
        /// </summary>
        /// <value>
        /// Maximum Length: 50
        /// </value>
        [MaxLength(50)]
        public string ObjectName
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// LN String of <see cref="Status"/>
        /// </summary>
        [MaxLength(30)]
        [Column("UpdateStatus")]
        public String UpdateStatusString
        {
            // The enum is kept in the UpdateStatus column as a string, so the queries here compare
            // against EnumToLnString values and not enum ordinals.
            get { return GetValue<String>("UpdateStatus"); }
            set { SetValue("UpdateStatus", value); }
        }

        /// <summary>
        /// Status of the FeatureDataUpdate
        /// </summary>
        [Ignore]
        public Status UpdateStatus
        {
            get { return GetEnum<Status>(); }
            set { SetEnum(value); }
        }
        /// <summary>
        /// Status of the FeatureDataUpdate
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// ToUpdate
            /// </summary>
            ToUpdate,
            /// <summary>
            /// Updated
            /// </summary>
            Updated
        }

        /// <summary>
        /// Inserts data into Feature data Update
        /// </summary>
        /// <param name="connection">Data Connection</param>
        /// <param name="feature">The feature to be updated.</param>
        /// <param name="objectName">The object that needs to be updated.</param>
        public static void Insert(IDataConnection connection, string feature , string objectName)
        {
            // Only rows still in ToUpdate count as duplicates, so once a row is marked Updated a
            // later change for the same feature and object inserts a fresh ToUpdate row.
            string sqlSelect = "SELECT FDU.* " +
                                "FROM FeatureDataUpdate AS FDU " +
                                "WHERE FDU.feature = ?1 " +
                                "AND FDU.ObjectName = ?2 " +
                                "AND FDU.UpdateStatus = ?3";
            // Records for features needing to update only need to be inserted once.
            // There is no need to capture each modified object.
            FeatureDataUpdate foundEntity = connection.Query<FeatureDataUpdate>(sqlSelect, feature, objectName, Utils.EnumToLnString(Status.ToUpdate)).FirstOrDefault();
            // At most one pending row per feature and object pair is kept, because the check only
            // asks whether the feature needs a refresh, not how many objects changed.
            if (foundEntity != null)
            {
                return;
            }
            // Id is left null so the AutoIncrement key assigns it when the row is written.
            FeatureDataUpdate entityToInsert = new FeatureDataUpdate()
            {
                Feature = feature,
                ObjectName = objectName,
                UpdateStatus = Status.ToUpdate
            };
            connection.WriteObject(entityToInsert);
        }

        /// <summary>
        /// Verify exists on one or more entry in the FeatureDataUpdate entity to update the feature
        /// </summary>
        /// <param name="connection">Data Connection</param>
        /// <param name="feature">The feature to check</param>
        public static bool ToUpdateFeatureExists(IDataConnection connection, String feature)
        {
            string sqlSelect = "SELECT FDU.* " +
                                    "FROM FeatureDataUpdate AS FDU " +
                                    "WHERE FDU.feature = ?1 " +
                                    "AND FDU.UpdateStatus = ?2 " +
                                    "LIMIT 1";
            // The query reads one row at most because of LIMIT 1, and any row found means the
            // feature still has data to refresh.
            return (connection.Query<FeatureDataUpdate>(sqlSelect, feature, Utils.EnumToLnString(Status.ToUpdate)).FirstOrDefault() != null);
        }

        /// <summary>
        /// Marks all entries still to update for the object name as updated.
        /// </summary>
        /// <param name="connection">Data Connection</param>
        /// <param name="objectName">The object name</param>
        public static void SetObjectsUpdated(IDataConnection connection, String objectName)
        {
            // This matches on the object name alone, so every feature queued for the object is
            // cleared at once.
            string sqlSelect = "SELECT FDU.* " +
                                    "FROM FeatureDataUpdate AS FDU " +
                                    "WHERE FDU.ObjectName = ?1 " +
                                    "AND FDU.UpdateStatus = ?2";
            List<FeatureDataUpdate> resultCollection = connection.Query<FeatureDataUpdate>(sqlSelect, objectName, Utils.EnumToLnString(Status.ToUpdate));
            // Each row is written on its own, so an exception partway leaves the earlier rows
            // Updated and the rest still ToUpdate. Calling it again finishes only the remaining
            // rows.
            foreach (FeatureDataUpdate result in resultCollection)
            {
                result.UpdateStatus = Status.Updated;
                connection.WriteObject(result);
            }
        }
    }
}
