/*
 * Reads the inspection lines of one activity with a single SQL query and writes a measured line
 * back. The query joins each inspection to its measurement type, position, unit, item, owning
 * activity, up-sync queue entry and lock indicator, and checks for attached documents.
 * GetInspectionItem and GetInspectionItems both delegate to ReadInspectionItems, which adds a guid
 * filter only when a guid is given. Update stamps the engineer and the measuring time on the
 * instance, saves it through the two-argument Update overload with the shared connection, and then
 * marks the instance as locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Utils = Dorveren.MobileX.Common.Utils;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.Common.Sync;
using DateTimeUtils = Dorveren.MobileX.Common.DateTimeUtils;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// One inspection line of an activity, with display texts, lock state, sync time and a document
    /// flag added to the InspectionModel fields.
    /// </summary>
    public class ActivityInspectionItemModel : InspectionModel
    {
        /// <summary>
        /// Nullable because the query's CASE has no ELSE branch, so rows not in the Free status
        /// return NULL here.
        /// </summary>
        public double? DefaultValueNumeric
        {
            get { return GetValue<double?>("DefaultValueNumeric"); }
            set { SetValue("DefaultValueNumeric", value); }
        }

        public int DefaultValueAlphaNumeric
        {
            get { return GetValue<int>("DefaultValueAlphaNumeric"); }
            set { SetValue("DefaultValueAlphaNumeric", value); }
        }
          
        public string PositionDescription
        {
            get { return GetValue<string>("PositionDescription"); }
            set { SetValue("PositionDescription", value); }
        }

        public string UnitCode
        {
            get { return GetValue<string>("UnitCode"); }
            set { SetValue("UnitCode", value); }
        }

        public string UnitDescription
        {
            get { return GetValue<string>("UnitDescription"); }
            set { SetValue("UnitDescription", value); }
        }

        /// <summary>
        /// The query sets 1 when a LockIndicator row exists for this inspection under the
        /// ServiceOrder object type, and 0 otherwise. Update also sets it to true on the instance.
        /// </summary>
        public bool HasLock
        {
            get { return GetValue<bool>("HasLock"); }
            set { SetValue("HasLock", value); }
        }

        /// <summary>
        /// Comes from a left join on UpSyncQueueId, so it is null when the inspection has no queue
        /// entry or the id matches no queue row.
        /// </summary>
        public DateTime? UpSyncQueueLocalChangeTime
        {
            get { return GetValue<DateTime?>("UpSyncQueueLocalChangeTime"); }
            set { SetValue("UpSyncQueueLocalChangeTime", value); }
        }

        public DateTime? MeasuredTimeForOrdering
        {
            get { return GetValue<DateTime?>("MeasuredTimeForOrdering"); }
            set { SetValue("MeasuredTimeForOrdering", value); }
        }

        public string ItemDescription
        {
            get { return GetValue<string>("ItemDescription"); }
            set { SetValue("ItemDescription", value); }
        }

        /// <summary>
        /// Item of the owning activity, not the inspection's own ItemCode. It is null when no
        /// activity row matches the order code and line number.
        /// </summary>
        public string ActivityItemCode
        {
            get { return GetValue<string>("ActivityItemCode"); }
            set { SetValue("ActivityItemCode", value); }
        }

        /// <summary>
        /// Serial number of the owning activity, kept apart from the inspection's own SerialNumber
        /// column. It is null when the activity row is missing.
        /// </summary>
        public string ActivitySerialNumber
        {
            get { return GetValue<string>("ActivitySerialNumber"); }
            set { SetValue("ActivitySerialNumber", value); }
        }

        /// <summary>
        /// The query's EXISTS yields 1 when any DocumentMetaData row of the Inspection business
        /// object type refers to this inspection's guid.
        /// </summary>
        public bool HasDocuments
        {
            get { return GetValue<bool>("HasDocuments"); }
            set { SetValue("HasDocuments", value); }
        }

        #region "External methods"

        /// <summary>
        /// Get the inspection item with the specified Guid
        /// </summary>
        /// <returns></returns>
        public static ActivityInspectionItemModel GetInspectionItem(string serviceOrderCode, int activityLineNumber, string inspectionGuid)
        {
            // Returns null when no inspection of the activity has this guid.
            return ReadInspectionItems(serviceOrderCode, activityLineNumber, inspectionGuid).FirstOrDefault();
        }

        /// <summary>
        /// Get all inspections
        /// </summary>
        /// <returns></returns>
        public static List<ActivityInspectionItemModel> GetInspectionItems(string serviceOrderCode, int activityLineNumber)
        {
            // With no guid, every inspection of the activity is returned, ordered by sort line,
            // measurement code, position code and creation date. The list is empty when there are
            // none.
            return ReadInspectionItems(serviceOrderCode, activityLineNumber);
        }

        /// <summary>
        /// Get inspection items: (a) all items (b) inspection guid specific items
        /// </summary>
        /// <returns></returns>
        public static List<ActivityInspectionItemModel> ReadInspectionItems(string serviceOrderCode, int activityLineNumber, string inspectionGuid = null)
        {
            // {0} and {1} are filled by string.Format below, before the query runs. For an
            // inspection still in the Free status, the stored values come back as DefaultValue*
            // and MeasuredValue* is null. For any other status it is the reverse. Example: a Free
            // row with 5 yields DefaultValueNumeric 5 and MeasuredValueNumeric null.
            string query = @"SELECT  INS.Pk AS Pk, 
                                     INS.ServiceOrderCode, 
                                     INS.ActivityLineNumber, 
                                     INS.InspectionGuid, 
                                     INS.SortLineNumber,
                                     INS.MeasurementCode,
                                     CASE WHEN INS.InspectionStatus = '{0}'
                                          THEN INS.MeasuredValueNumeric END AS DefaultValueNumeric,
                                     CASE WHEN INS.InspectionStatus = '{0}'
                                          THEN INS.MeasuredValueAlphaNumeric END AS DefaultValueAlphaNumeric,
                                     CASE WHEN INS.InspectionStatus <> '{0}'
                                          THEN INS.MeasuredValueNumeric END AS MeasuredValueNumeric,
                                     CASE WHEN INS.InspectionStatus <> '{0}'
                                          THEN INS.MeasuredValueAlphaNumeric END AS MeasuredValueAlphaNumeric,
                                     INS.Text, 
                                     INS.InspectionStatus,
                                     INS.IsChecked, 
                                     INS.UpSyncQueueId, 
                                     INS.MeasuredTime, 
                                     INS.ItemCode, 
                                     INS.SerialNumber,
                                     INS.IsAllowedToChange,
                                     MTP.Type,
                                     MTP.Description,
                                     MPO.PositionCode                                                       AS PositionCode,
                                     MPO.Description                                                        AS PositionDescription,
                                     MUN.UnitCode                                                           AS UnitCode,
                                     MUN.Description                                                        AS UnitDescription,
                                     ITM.Description                                                        AS ItemDescription, 
                                     ACT.Item                                                               AS ActivityItemCode,
                                     ACT.SerialNumber                                                       AS ActivitySerialNumber,
                                     USQ.LocalChangeTime                                                    AS UpSyncQueueLocalChangeTime, 
                                     CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END                             AS HasLock,
                                     EXISTS (SELECT             DMD.Id 
                                             FROM   DocumentMetaData AS DMD 
                                             WHERE  DMD.BusinessObjectType = '" + Utils.EnumToLnString(DocumentBusinessObjectType.Inspection) + @"'
                                             AND    DMD.BusinessObject = INS.InspectionGuid ) AS HasDocuments
                            FROM            Inspection                AS    INS       
                            JOIN            MeasurementType           AS    MTP   ON INS.MeasurementCode        = MTP.MeasurementCode 
                            LEFT JOIN       MeasurementPosition       AS    MPO   ON INS.PositionCode           = MPO.PositionCode
                            LEFT JOIN       MeasurementUnit           AS    MUN   ON MTP.UnitCode               = MUN.UnitCode
                            LEFT JOIN       LockIndicator             AS    LIR   ON LIR.ObjectType  = '{1}'
                                                                                 AND LIR.ObjectPk    = INS.ServiceOrderCode
                                                                                 AND LIR.EntityType  = 'Inspection'
                                                                                 AND LIR.EntityPk    = INS.Pk
                            LEFT JOIN       Item                      AS    ITM   ON ITM.ItemCode = INS.ItemCode
                            LEFT JOIN       Activity                  AS    ACT   ON ACT.ServiceOrderCode = INS.ServiceOrderCode
                                                                                 AND ACT.ActivityLineNumber = INS.ActivityLineNumber
                            LEFT JOIN       UpSyncQueue               AS    USQ   ON INS.UpSyncQueueId = USQ.Id                     
                            WHERE           INS.ServiceOrderCode      =     ?1 
                            AND             INS.ActivityLineNumber    =     ?2 
                            " + (inspectionGuid == null ? "" : "AND INS.InspectionGuid = ?") +
                            " ORDER BY INS.SortLineNumber, INS.MeasurementCode, INS.PositionCode, CreationDate";

            // string.Format only sees {0} and {1}. A literal brace added to the query text would
            // make this call throw.
            query = string.Format(query, Utils.EnumToLnString(Dorveren.MobileX.MobileService.Core.Entities.Inspection.Status.Free),
                                         "ServiceOrder");

            // Assigned in exactly one of the two branches below, depending on whether the guid
            // filter was added.
            List<ActivityInspectionItemModel> resultList;

            // The argument count must match the placeholders. The guid is passed only when the
            // guid filter was appended.
            if (inspectionGuid == null)
                resultList = CommonAppCore.DataConnection.Query<ActivityInspectionItemModel>(query, serviceOrderCode, activityLineNumber);
            else
                resultList = CommonAppCore.DataConnection.Query<ActivityInspectionItemModel>(query, serviceOrderCode, activityLineNumber, inspectionGuid);

            // May be empty. GetInspectionItem turns an empty list into null through
            // FirstOrDefault.
            return resultList;
        }

        /// <summary>
        /// Stamps the current engineer and the UTC time before writing, so both are saved with the
        /// measurement.
        /// </summary>
        public WriteResult Update()
        {
            // The engineer id is read from the company preferences, so whoever is configured on
            // the device is recorded as the one who handled the measurement.
            HandledByCode = AppCore.CompanyPreferences.ServiceEngineerId;
            // Set before the write, together with HandledByCode, so that both values are part of
            // what the overload below saves.
            MeasuredTime = DateTimeUtils.GetUtcNow();

            // Both fields above must already be set at this point, because the save reads the
            // instance as it stands.
            WriteResult result = Update(CommonAppCore.DataConnection, this);
            // Set on this instance only, after the write, so the item shows as locked without
            // reading it again.
            HasLock = true;

            // The write result is returned unchanged. HasLock was set regardless of the write
            // state, so callers must check this result to know whether the save succeeded.
            return result;
        }

        #endregion
    }
}
