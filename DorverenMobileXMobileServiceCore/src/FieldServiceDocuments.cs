/*
 * Finds the documents that belong to field service work kept in a local SQLite database: a visit,
 * an assignment, an inspection, a call, all visits in a date window, or the service orders of one
 * down sync session. Each public entry point takes the shared lock and prepares the connection's
 * temp tables through InitializeDocumentsScript. It then builds a list of SQL statements: first
 * fill a *InRange table with the chosen source rows, then expand those rows into
 * BusinessObjectSelection, then either query against that selection or insert it into
 * DocumentMetaDataDownSyncQueue. ExecuteQueryScript and ExecuteNonQueryScript run the list in
 * order on the same connection, so every statement sees what the earlier ones wrote. The display
 * and info callbacks turn each result row's business object into text according to its type
 * string.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.ViewModels;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.Models;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Dorveren.MobileX.Common.Entities.DocumentDownSyncQueue;

namespace Dorveren.MobileX.MobileService.Core
{
    /// <summary>
    /// Has only static members; all query paths share the static lock and the temp tables that live
    /// on the connection passed in.
    /// </summary>
    public class FieldServiceDocuments
    {
        /// <summary>
        /// Static, so one lock covers the whole process and every connection; document queries on
        /// different connections also run one at a time.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// referenceValue is not read here; the two-parameter signature lets the method serve as a
        /// delegate returned by GetDisplayValueCallback.
        /// </summary>
        public static string GetServiceOrderActivityDisplayValue(IDocumentBusinessObject documentBusinessObject, object referenceValue = null)
        {
            // Display value is the business object followed by a dash and the line reference, e.g.
            // order "SO1" line "10" gives "SO1-10".
            StringBuilder sb = new StringBuilder(documentBusinessObject.BusinessObject);
            // A null line reference appends nothing, so a row with no line reference shows as the
            // business object followed by a bare dash, e.g. "SO1-".
            sb.Append("-").Append(documentBusinessObject.BusinessObjectLineReference);

            return sb.ToString();
        }

        public static string GetItemDisplayValue(IDocumentBusinessObject documentBusinessObject, object referenceValue = null)
        {
            // Returns the business object as it is, except that a null business object becomes an
            // empty string, because a StringBuilder built from a null string starts empty.
            return new StringBuilder(documentBusinessObject.BusinessObject).ToString();
        }

        public static string GetSerializedItemDisplayValue(IDocumentBusinessObject documentBusinessObject, object referenceValue = null)
        {
            // Shows the item alone; the serial number, which the selection SQL stores in
            // BusinessObjectLineReference for serialized items, is left out of the display value.
            return new StringBuilder(documentBusinessObject.BusinessObject).ToString();
        }

        public static string GetReferenceActivityDisplayValue(IDocumentBusinessObject documentBusinessObject, object referenceValue = null)
        {
            // Same pass-through as GetItemDisplayValue: the reference activity is shown as stored,
            // with null becoming an empty string.
            return new StringBuilder(documentBusinessObject.BusinessObject).ToString();
        }

        public static string GetServiceOrderDisplayValue(IDocumentBusinessObject documentBusinessObject, object referenceValue = null)
        {
            // Pass-through; this is also the formatter used for rows whose type string cannot be
            // parsed, since parsing falls back to ServiceOrder.
            return new StringBuilder(documentBusinessObject.BusinessObject).ToString();
        }

        /// <summary>
        /// The lookup runs on CommonAppCore.DataConnection, not on the connection handed to
        /// GetDocumentMetaData, so it reads whatever database that shared connection points at.
        /// </summary>
        public static string GetInspectionDisplayValue(IDocumentBusinessObject documentBusinessObject, object referenceValue = null)
        {
            string returnValue = documentBusinessObject.BusinessObject;
            // The pattern only matches a non-null string; otherwise the raw business object is
            // returned as is.
            switch (documentBusinessObject.BusinessObject)
            {
                case string inspectionGuid:
                    {
                        // When no inspection is found the raw business object stays the display
                        // value.
                        InspectionModel inspection = InspectionModel.Read(CommonAppCore.DataConnection, inspectionGuid);
                        if (inspection != null)
                        {
                            // The readable identifier is composed from the entity type name with
                            // the inspection's MeasurementCode and Description.
                            returnValue = Model.ComposeReadableIdentifier(typeof(Entities.Inspection).Name, inspection.MeasurementCode, inspection.Description);
                        }
                        break;
                    }
            }

            return returnValue;
        }

        /// <summary>
        /// Pass-through; for calls the business object is the call's Pk as selected by the Call
        /// branch of the selection SQL.
        /// </summary>
        public static string GetCallDisplayValue(IDocumentBusinessObject documentBusinessObject, object referenceValue = null)
        {
            return new StringBuilder(documentBusinessObject.BusinessObject).ToString();
        }

        /// <summary>
        /// Builds the secondary text shown for an inspection row; GetInfoCallback returns this
        /// method for the Inspection type only.
        /// </summary>
        public static string GetInspectionInfo(IDocumentBusinessObject documentBusinessObject, object referenceValue = null)
        {
            // As in GetInspectionDisplayValue, a null business object or an inspection that cannot
            // be read leaves the raw business object as the result.
            string returnValue = documentBusinessObject.BusinessObject;
            switch (documentBusinessObject.BusinessObject)
            {
                case string inspectionGuid:
                    {
                        InspectionModel inspection = InspectionModel.Read(CommonAppCore.DataConnection, inspectionGuid);
                        if (inspection != null)
                        {
                            // Unlike the display value, which uses MeasurementCode and
                            // Description, this text is built from the inspection's ItemCode and
                            // ItemDescription.
                            returnValue = Model.ComposeReadableIdentifier(typeof(Entities.Inspection).Name, inspection.ItemCode, inspection.ItemDescription);
                            // The serial number is appended after a space even when it is empty.
                            returnValue += " " + inspection.SerialNumber;
                        }
                        break;
                    }
            }

            return returnValue;
        }

        /// <summary>
        /// Returns every business object reached from all assignments that share a visit with the
        /// given one, at ServiceOrder level: orders, their items, activities, activity items and
        /// serials, reference activities and inspections.
        /// </summary>
        public static List<DocumentBusinessObject> GetDocumentBusinessObjects(IDataConnection connection, VisitModel visit)
        {
            List<DocumentBusinessObject> result = new List<DocumentBusinessObject>();

            // All public entry points share this lock because they all reuse the same temp tables
            // on the connection.
            lock (_lock)
            {
                // InitializeDocumentsScript returns false only when dropping old temp tables
                // failed; the method then returns the empty list made above.
                if (InitializeDocumentsScript(connection))
                {
                    // The script has three statements: fill AssignmentsInRange, expand it into
                    // BusinessObjectSelection, then read BusinessObjectSelection back.
                    List<string> script = GetDocumentBusinessObjectsScript(GetSelectionSql(visit), DocumentBusinessObjectLevel.ServiceOrder);
                    result = ExecuteQueryScript<DocumentBusinessObject>(connection, script);
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the document metadata rows of every business object reached from the visit, each
        /// wrapped in a view model that carries the display and info formatters for the row's type;
        /// this overload is the only one that catches exceptions.
        /// </summary>
        public static List<DocumentListItemViewModel> GetDocumentMetaData(IDataConnection connection, VisitModel visit)
        {
            List<DocumentListItemViewModel> result = new List<DocumentListItemViewModel>();
            try
            {
                lock (_lock)
                {
                    if (InitializeDocumentsScript(connection))
                    {
                        List<string> script = GetDocumentMetaDataScript(GetSelectionSql(visit), DocumentBusinessObjectLevel.ServiceOrder);
                        foreach (DocumentListItemModel data in ExecuteQueryScript<DocumentListItemModel>(connection, script))
                        {
                            // The callbacks are picked per row from the row's BusinessObjectType
                            // string, so one list can mix formats; the row's detail reference is
                            // handed to the view model as a further argument.
                            result.Add(new DocumentListItemViewModel(data, GetDisplayValueCallback(data.BusinessObjectType), GetInfoCallback(data.BusinessObjectType), data.BusinessObjectDetailReference));
                        }
                    }
                }
            }
            catch (SQLiteException e)
            {
                Logger.Error(e);
                // SQLite errors with this HResult are logged and swallowed, returning what was
                // gathered so far (usually an empty list); any other SQLite error is rethrown.
                if (e.HResult != -2146233088)
                {
                    throw;
                }
            }
            catch (Exception e)
            {
                // Exceptions other than SQLite ones are logged and always rethrown.
                Logger.Error(e);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Builds the first statement of a visit script; the service order code is quoted and
        /// escaped, while ActivityLineNumber and AssignmentLineNumber are spliced in unquoted
        /// through string.Format. For example, order O'1 appears in the SQL as 'O''1'.
        /// </summary>
        private static string GetSelectionSql(VisitModel visit)
        {
            // Starting from the visit's own assignment, joins through VisitAssignment twice to
            // pick every assignment that shares a visit with it, so documents of all orders on
            // that visit are found.
            return string.Format("INSERT " +
                "INTO AssignmentsInRange " +
                "SELECT ASS.* " +
                "FROM Assignment AS ASS " +
                "JOIN VisitAssignment AS VTA ON ASS.Pk = VTA.AssignmentPk " +
                "JOIN VisitAssignment AS VVTA ON VTA.VisitId = VVTA.VisitId " +
                "JOIN Assignment AS VASS ON VVTA.AssignmentPk = VASS.Pk " +
                "WHERE VASS.ServiceOrderCode = '{0}' AND VASS.ActivityLineNumber = {1} AND VASS.AssignmentLineNumber = {2}",
                EscapeSqlValue(visit.ServiceOrderCode), visit.ActivityLineNumber, visit.AssignmentLineNumber);
        }

        /// <summary>
        /// Activity level: only the assignment's own activity and what hangs off it are returned,
        /// without the service order row and the service order's item.
        /// </summary>
        public static List<DocumentBusinessObject> GetDocumentBusinessObjects(IDataConnection connection, AssignmentModel assignment)
        {
            List<DocumentBusinessObject> result = new List<DocumentBusinessObject>();

            lock (_lock)
            {
                if (InitializeDocumentsScript(connection))
                {
                    // The selection statement inserts at most the assignments with that Pk, so the
                    // expansion starts from a single activity.
                    List<string> script = GetDocumentBusinessObjectsScript(GetSelectionSql(assignment), DocumentBusinessObjectLevel.Activity);
                    result = ExecuteQueryScript<DocumentBusinessObject>(connection, script);
                }
            }

            return result;
        }

        /// <summary>
        /// Same result shape as the visit overload, but without its try/catch, so any exception
        /// from initialization or the query reaches the caller.
        /// </summary>
        public static List<DocumentListItemViewModel> GetDocumentMetaData(IDataConnection connection, AssignmentModel assignment)
        {
            List<DocumentListItemViewModel> result = new List<DocumentListItemViewModel>();

            lock (_lock)
            {
                if (InitializeDocumentsScript(connection))
                {
                    List<string> script = GetDocumentMetaDataScript(GetSelectionSql(assignment), DocumentBusinessObjectLevel.Activity);
                    foreach (DocumentListItemModel data in ExecuteQueryScript<DocumentListItemModel>(connection, script))
                    {
                        result.Add(new DocumentListItemViewModel(data, GetDisplayValueCallback(data.BusinessObjectType), GetInfoCallback(data.BusinessObjectType), data.BusinessObjectDetailReference));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The assignment key is escaped and compared as a quoted text literal against
        /// Assignment.Pk.
        /// </summary>
        private static string GetSelectionSql(AssignmentModel assignment)
        {
            return string.Format("INSERT " +
             "INTO AssignmentsInRange " +
             "SELECT ASS.* " +
             "FROM Assignment AS ASS " +
             "WHERE ASS.Pk = '{0}'",
             EscapeSqlValue(assignment.AssignmentPk));
        }

        /// <summary>
        /// Inspection level: the selection fills InspectionsInRange instead of AssignmentsInRange,
        /// and the expansion yields only the inspection itself.
        /// </summary>
        public static List<DocumentBusinessObject> GetDocumentBusinessObjects(IDataConnection connection, string inspectionGuid)
        {
            List<DocumentBusinessObject> result = new List<DocumentBusinessObject>();

            lock (_lock)
            {
                if (InitializeDocumentsScript(connection))
                {
                    List<string> script = GetDocumentBusinessObjectsScript(GetSelectionSql(inspectionGuid), DocumentBusinessObjectLevel.Inspection);
                    result = ExecuteQueryScript<DocumentBusinessObject>(connection, script);
                }
            }

            return result;
        }

        /// <summary>
        /// The single Inspection row selected here gets GetInspectionDisplayValue and
        /// GetInspectionInfo as its formatters.
        /// </summary>
        public static List<DocumentListItemViewModel> GetDocumentMetaData(IDataConnection connection, string inspectionGuid)
        {
            List<DocumentListItemViewModel> result = new List<DocumentListItemViewModel>();

            lock (_lock)
            {
                if (InitializeDocumentsScript(connection))
                {
                    List<string> script = GetDocumentMetaDataScript(GetSelectionSql(inspectionGuid), DocumentBusinessObjectLevel.Inspection);
                    foreach (DocumentListItemModel data in ExecuteQueryScript<DocumentListItemModel>(connection, script))
                    {
                        result.Add(new DocumentListItemViewModel(data, GetDisplayValueCallback(data.BusinessObjectType), GetInfoCallback(data.BusinessObjectType), data.BusinessObjectDetailReference));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the matching Inspection row into InspectionsInRange; no match leaves the table
        /// empty and the result list empty.
        /// </summary>
        private static string GetSelectionSql(string inspectionGuid)
        {
            return string.Format("INSERT " +
                "INTO InspectionsInRange " +
                "SELECT INS.* " +
                "FROM Inspection AS INS " +
                "WHERE INS.InspectionGuid = '{0}'",
                EscapeSqlValue(inspectionGuid));
        }

        /// <summary>
        /// Call level: the selection fills CallsInRange and the expansion yields one Call business
        /// object per selected call.
        /// </summary>
        public static List<DocumentBusinessObject> GetDocumentBusinessObjects(IDataConnection connection, ICallKey call)
        {
            List<DocumentBusinessObject> result = new List<DocumentBusinessObject>();

            lock (_lock)
            {
                if (InitializeDocumentsScript(connection))
                {
                    List<string> script = GetDocumentBusinessObjectsScript(GetSelectionSql(call), DocumentBusinessObjectLevel.Call);
                    result = ExecuteQueryScript<DocumentBusinessObject>(connection, script);
                }
            }

            return result;
        }

        /// <summary>
        /// Same flow as the other metadata overloads, with rows formatted by GetCallDisplayValue.
        /// </summary>
        public static List<DocumentListItemViewModel> GetDocumentMetaData(IDataConnection connection, ICallKey call)
        {
            List<DocumentListItemViewModel> result = new List<DocumentListItemViewModel>();

            lock (_lock)
            {
                if (InitializeDocumentsScript(connection))
                {
                    List<string> script = GetDocumentMetaDataScript(GetSelectionSql(call), DocumentBusinessObjectLevel.Call);
                    foreach (DocumentListItemModel data in ExecuteQueryScript<DocumentListItemModel>(connection, script))
                    {
                        result.Add(new DocumentListItemViewModel(data, GetDisplayValueCallback(data.BusinessObjectType), GetInfoCallback(data.BusinessObjectType), data.BusinessObjectDetailReference));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// CallCode is compared against Call.Pk; the selected call's Pk then becomes the business
        /// object in the Call branch of the expansion.
        /// </summary>
        private static string GetSelectionSql(ICallKey call)
        {
            return string.Format("INSERT " +
                "INTO CallsInRange " +
                "SELECT CAL.* " +
                "FROM Call AS CAL " +
                "WHERE CAL.Pk = '{0}'",
                EscapeSqlValue(call.CallCode));
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal; null becomes an
        /// empty string through Convert.ToString.
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            // For example, ab'c becomes ab''c, which inside the quoted '{0}' literal reads back as
            // ab'c.
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// referenceValue is not read; the returned delegate receives its own reference argument
        /// each time it is invoked.
        /// </summary>
        public static Func<IDocumentBusinessObject, object, string> GetDisplayValueCallback(string documentBusinessObjectType, object referenceValue = null)
        {
            Func<IDocumentBusinessObject, object, string> result = null;

            // An unparsable type falls back to ServiceOrder; a parsed type with no case here
            // leaves the callback null.
            switch (Utils.ParseLnEnum(documentBusinessObjectType, DocumentBusinessObjectType.ServiceOrder))
            {
                // An unparsable type string also lands here, so such rows show their raw business
                // object.
                case DocumentBusinessObjectType.ServiceOrder:
                    result = GetServiceOrderDisplayValue;
                    break;

                case DocumentBusinessObjectType.ServiceOrderActivity:
                    // The only formatter that joins the line reference into the shown text.
                    result = GetServiceOrderActivityDisplayValue;
                    break;

                case DocumentBusinessObjectType.ReferenceActivity:
                    result = GetReferenceActivityDisplayValue;
                    break;

                case DocumentBusinessObjectType.Item:
                    result = GetItemDisplayValue;
                    break;

                case DocumentBusinessObjectType.SerializedItem:
                    result = GetSerializedItemDisplayValue;
                    break;

                // The only display formatter that reads the database, once per call.
                case DocumentBusinessObjectType.Inspection:
                    result = GetInspectionDisplayValue;
                    break;

                case DocumentBusinessObjectType.Call:
                    result = GetCallDisplayValue;
                    break;
            }

            return result;
        }

        /// <summary>
        /// referenceValue is not read; the returned delegate is null for every type except
        /// Inspection, so callers of the delegate must allow for null.
        /// </summary>
        public static Func<IDocumentBusinessObject, object, string> GetInfoCallback(string documentBusinessObjectType, object referenceValue = null)
        {
            Func<IDocumentBusinessObject, object, string> result = null;

            // Only inspections carry extra info text; every other type gets a null callback.
            switch (Utils.ParseLnEnum(documentBusinessObjectType, DocumentBusinessObjectType.ServiceOrder))
            {
                case DocumentBusinessObjectType.Inspection:
                    result = GetInspectionInfo;
                    break;
            }

            return result;
        }

        #region Document MetaData Download

        /// <summary>
        /// Returns all the DocumentMetaData of the Service Orders in range based on their visits
        /// </summary>
        public static List<DocumentMetaData> GetLocalDocumentMetaDataInVisitRange(IDataConnection connection, DocumentsDownloadRangeOption documentsDownloadRange, int documentsDaysForward)
        {
            // Returns only documents that still need downloading for the assignments whose visits
            // fall in the range; completed or costed assignments, activities and orders are left
            // out because the filter defaults to on.
            List<DocumentMetaData> result = new List<DocumentMetaData>();
            // Stays null unless one of the two range options below builds a script.
            List<string> script = null;

            lock (_lock)
            {
                if (InitializeDocumentsScript(connection))
                {
                    // Any range option other than DateRange or All leaves the script null and the
                    // query then returns an empty list.
                    if (documentsDownloadRange == DocumentsDownloadRangeOption.ForOrdersStartingWithinDaysFromNow)
                    {
                        // The period runs from UTC today through documentsDaysForward days later;
                        // with 7 the end is today plus 7, and the SQL filter adds one more day to
                        // make that last day inclusive.
                        DateTime fistDayOfPeriod = DateTimeUtils.GetUtcToday();
                        DateTime lastDayOfPeriod = fistDayOfPeriod.AddDays(documentsDaysForward);
                        script = GetDocumentMetaDateInVisitRangeScript(fistDayOfPeriod, lastDayOfPeriod);
                    }
                    else if (documentsDownloadRange == DocumentsDownloadRangeOption.ForAllOrders)
                    {
                        // No dates means no visit time filter; only the completed and costed
                        // filter limits the assignments.
                        script = GetDocumentMetaDateInVisitRangeScript();
                    }

                    // ExecuteQueryScript returns an empty list for a null script, so an unhandled
                    // range option gives an empty result without touching the database.
                    result = ExecuteQueryScript<DocumentMetaData>(connection, script);
                }
            }

            return result;
        }

        /// <summary>
        /// Inserts DocumentMetaData of the Service Orders in range in the Document Meta Data Down Sync Queue based on their visits
        /// </summary>
        public static void RefreshDocumentMetaDataDownSyncQueueInVisitRange(IDataConnection connection, DocumentsDownloadRangeOption documentsDownloadRange, int documentsDaysForward)
        {
            // Same range handling as GetLocalDocumentMetaDataInVisitRange, but business objects
            // are written into DocumentMetaDataDownSyncQueue instead of returned, and without that
            // query's DocumentState, FileSize and processed-queue checks.
            List<string> script = null;

            lock (_lock)
            {
                if (InitializeDocumentsScript(connection))
                {
                    if (documentsDownloadRange == DocumentsDownloadRangeOption.ForOrdersStartingWithinDaysFromNow)
                    {
                        DateTime fistDayOfPeriod = DateTimeUtils.GetUtcToday();
                        DateTime lastDayOfPeriod = fistDayOfPeriod.AddDays(documentsDaysForward);
                        // Queues business objects, not files; the per-file checks happen wherever
                        // the queue is consumed, outside these methods.
                        script = InsertInDocumentMetaDateQueueScript(fistDayOfPeriod, lastDayOfPeriod);
                    }
                    else if (documentsDownloadRange == DocumentsDownloadRangeOption.ForAllOrders)
                    {
                        script = InsertInDocumentMetaDateQueueScript();
                    }
                    // Every statement is run and nothing is returned; a null script does nothing.
                    ExecuteNonQueryScript<DocumentMetaData>(connection, script);
                }
            }
        }

        /// <summary>
        /// Adds the Service Orders of a sync session to the Document Meta Data Down Sync Queue
        /// </summary>
        public static void RefreshDocumentMetaDataDownSyncQueueFromSyncSession(IDataConnection connection, int syncStatusId)
        {
            // Queues the business objects of the service orders that one down sync session
            // processed, with completed and costed work left out by default.
            lock (_lock)
            {
                if (InitializeDocumentsScript(connection))
                {
                    List<string> script = null;
                    // Unlike the range variants, this always builds a script, so a session with no
                    // processed service orders simply inserts nothing.
                    script = InsertInDocumentMetaDateQueueScript(syncStatusId);

                    ExecuteNonQueryScript<DocumentMetaData>(connection, script);
                }
            }
        }
        #endregion

        /// <summary>
        /// Runs a script from the Get...Script helpers on one connection; a null or empty script
        /// yields an empty list and does no database work.
        /// </summary>
        private static List<T> ExecuteQueryScript<T>(IDataConnection connection, List<string> sqlScript)
            where T : Model, new()
        {
            List<T> result = new List<T>();

            if (sqlScript != null && sqlScript.Count() > 0)
            {
                // The last statement is the one whose rows are returned; every statement before it
                // only fills the temp selection tables, so the final query must stay last in any
                // script built here.
                for (int i = 0; i < sqlScript.Count() - 1; i++)
                {
                    DataCommand command = new DataCommand(connection, sqlScript[i]);
                    // Each preparatory statement is logged before it runs, and on failure its text
                    // is logged again as an error before the exception is rethrown, so the failing
                    // statement can be found in the log.
                    Logger.Info("DocumentDownSyncScript", command.CommandText);
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        Logger.Error("ExecuteQueryScript", command.CommandText);
                        Logger.Error(e);
                        throw;
                    }
                }
                // With a one-statement script the loop runs zero times and only this query
                // executes.
                result = connection.Query<T>(sqlScript[sqlScript.Count() - 1]);
            }

            return result;
        }

        /// <summary>
        /// Runs every statement, the last included, as a non-query; unlike ExecuteQueryScript it
        /// logs nothing and lets exceptions pass straight to the caller.
        /// </summary>
        private static void ExecuteNonQueryScript<T>(IDataConnection connection, List<string> sqlScript)
            where T : Model, new()
        {
            if (sqlScript != null && sqlScript.Count() > 0)
            {
                for (int i = 0; i < sqlScript.Count(); i++)
                {
                    DataCommand command = new DataCommand(connection, sqlScript[i]);
                    command.ExecuteNonQuery();
                }
            }
        }

        private static List<string> GetDocumentMetaDataScript(string selectionSql, DocumentBusinessObjectLevel documentBusinessObjectLevel)
        {
            // The appended query returns each DocumentMetaData row whose four-part key matches a
            // selected business object, with the local DocumentState modification date and file
            // name added when a state row exists for the same FileId; without one both are NULL.
            // Rows are ordered by Dms, then FileName.
            List<string> result = DoGetDocumentBusinessObjectsScript(selectionSql, documentBusinessObjectLevel);

            // Return result
            result.Add("SELECT " +
                    "DMD.*, " +
                    "DST.LastModificationDate AS DocumentStateLastModificationDate, " +
                    "DST.UniqueFileName " +
                    "FROM DocumentMetaData AS DMD " +
                    "JOIN BusinessObjectSelection AS BOS ON BOS.BusinessObjectType = DMD.BusinessObjectType AND BOS.BusinessObject = DMD.BusinessObject AND BOS.BusinessObjectLineReference = DMD.BusinessObjectLineReference AND BOS.BusinessObjectDetailReference = DMD.BusinessObjectDetailReference " +
                    "LEFT JOIN DocumentState AS DST ON DST.BusinessObjectType = DMD.BusinessObjectType AND DST.BusinessObject = DMD.BusinessObject AND DST.BusinessObjectLineReference = DMD.BusinessObjectLineReference AND DST.BusinessObjectDetailReference = DMD.BusinessObjectDetailReference AND DST.FileId = DMD.FileId " +
                    "ORDER BY DMD.Dms, DMD.FileName");

            return result;
        }

        /// <summary>
        /// The final query reads the selection table back as it is, so callers get the distinct
        /// business objects and no file information.
        /// </summary>
        private static List<string> GetDocumentBusinessObjectsScript(string selectionSql, DocumentBusinessObjectLevel documentBusinessObjectLevel)
        {
            List<string> result = DoGetDocumentBusinessObjectsScript(selectionSql, documentBusinessObjectLevel);

            // Return result
            result.Add("SELECT * FROM BusinessObjectSelection");

            return result;
        }

        /// <summary>
        /// The selection SQL must come first, because the expansion statement reads the *InRange
        /// table that it fills.
        /// </summary>
        private static List<string> DoGetDocumentBusinessObjectsScript(string selectionSql, DocumentBusinessObjectLevel documentBusinessObjectLevel)
        {
            List<string> result = new List<string>();

            // Load Selection
            string sql = selectionSql;
            result.Add(sql);

            // The level decides which source table the expansion reads and which business object
            // types it produces.
            result.Add(GetDocumentBusinessObjectSelectionSqlString(documentBusinessObjectLevel));

            return result;
        }

        /// <summary>
        /// The expansion uses the default ServiceOrder level, so every document reachable from the
        /// selected assignments is considered.
        /// </summary>
        private static List<string> GetDocumentMetaDateInVisitRangeScript(DateTime? firstDayOfPeriod = null, DateTime? lastDayOfPeriod = null, bool filterCompleted = true)
        {
            // A document is returned when it has no DocumentState row for its file (DST.Id is NULL
            // after the left join) or the state's LastModificationDate is older than the
            // metadata's, its FileSize is known, and no DocumentDownSyncQueue entry with the same
            // key and FileId is Processed. A file whose state predates a metadata change is
            // returned again unless the queue already shows it processed.
            List<string> result = new List<string>()
            {

                GetAssignmentSelectionScript(firstDayOfPeriod, lastDayOfPeriod, filterCompleted),
                GetDocumentBusinessObjectSelectionSqlString(),

                // Return result
                "SELECT " +
                "DMD.* " +
                "FROM DocumentMetaData AS DMD " +
                "JOIN BusinessObjectSelection AS BOS ON BOS.BusinessObjectType = DMD.BusinessObjectType AND BOS.BusinessObject = DMD.BusinessObject AND BOS.BusinessObjectLineReference = DMD.BusinessObjectLineReference AND BOS.BusinessObjectDetailReference = DMD.BusinessObjectDetailReference " +
                "LEFT JOIN DocumentState AS DST ON DST.BusinessObjectType = DMD.BusinessObjectType AND DST.BusinessObject = DMD.BusinessObject AND DST.BusinessObjectLineReference = DMD.BusinessObjectLineReference AND DST.BusinessObjectDetailReference = DMD.BusinessObjectDetailReference AND DST.FileId = DMD.FileId " +
                "WHERE (DST.Id IS NULL OR DST.LastModificationDate < DMD.LastModificationDate) AND DMD.FileSize IS NOT NULL " +
                "AND NOT EXISTS (SELECT DSQ.Id FROM  DocumentDownSyncQueue AS DSQ WHERE " +
                                  "DSQ.BusinessObjectType = DMD.BusinessObjectType AND DSQ.BusinessObject = DMD.BusinessObject AND DSQ.BusinessObjectLineReference = DMD.BusinessObjectLineReference AND DSQ.BusinessObjectDetailReference = DMD.BusinessObjectDetailReference AND DSQ.FileId = DMD.FileId AND DSQ.Status = '" + Utils.EnumToLnString(DocumentStatus.Processed) + "')"
            };
            return result;
        }

        /// <summary>
        /// Each queued row gets the four key columns, the status literal 'to.process' and the
        /// current UTC time written as a yyyy-MM-dd HH:mm:ss text literal.
        /// </summary>
        private static List<string> InsertInDocumentMetaDateQueueScript(DateTime? firstDayOfPeriod = null, DateTime? lastDayOfPeriod = null, bool filterCompleted = true)
        {
            // INSERT OR IGNORE skips any row that would break a uniqueness constraint of the queue
            // table instead of failing the whole statement, so refreshing twice does not abort on
            // objects already queued.
            List<string> result = new List<string>()
            {
                GetAssignmentSelectionScript(firstDayOfPeriod, lastDayOfPeriod, filterCompleted),
                GetDocumentBusinessObjectSelectionSqlString(),
                string.Format(
                    " INSERT OR IGNORE INTO DocumentMetaDataDownSyncQueue (BusinessObjectType, BusinessObject,BusinessObjectLineReference,BusinessObjectDetailReference, Status, RecordDate) " +
                    "    SELECT " +
                    "        BusinessObjectType " +
                    "       , BusinessObject " +
                    "       , BusinessObjectLineReference " +
                    "       , BusinessObjectDetailReference " +
                    "       , 'to.process' " +
                    "       , '{0:yyyy-MM-dd HH:mm:ss}' " +
                    "    FROM" +
                    "       BusinessObjectSelection",
                    DateTimeUtils.GetUtcNow())
            };
            return result;
        }

        /// <summary>
        /// Same queue insert as the date-range overload; only the first statement, which picks the
        /// assignments, differs.
        /// </summary>
        private static List<string> InsertInDocumentMetaDateQueueScript(int syncStatusId, bool filterCompleted = true)
        {
            List<string> result = new List<string>()
            {
                GetAssignmentSelectionScript(syncStatusId, filterCompleted),
                GetDocumentBusinessObjectSelectionSqlString(),
                string.Format(
                    " INSERT OR IGNORE INTO DocumentMetaDataDownSyncQueue (BusinessObjectType, BusinessObject,BusinessObjectLineReference,BusinessObjectDetailReference, Status, RecordDate) " +
                    "    SELECT " +
                    "        BusinessObjectType " +
                    "       , BusinessObject " +
                    "       , BusinessObjectLineReference " +
                    "       , BusinessObjectDetailReference " +
                    "       , 'to.process' " +
                    "       , '{0:yyyy-MM-dd HH:mm:ss}' " +
                    "    FROM" +
                    "       BusinessObjectSelection",
                    DateTimeUtils.GetUtcNow())
            };
            return result;
        }

        /// <summary>
        /// Starts from visits linked to assignments. AssignmentsInRange was made with CREATE TABLE
        /// AS and so has no key, so an assignment linked to several matching visits is inserted
        /// more than once; the DISTINCT in the expansion removes the repeats.
        /// </summary>
        private static string GetAssignmentSelectionScript(DateTime? firstDayOfPeriod = null, DateTime? lastDayOfPeriod = null, bool filterCompleted = true)
        {
            string result = 
                "INSERT INTO" +
                "   AssignmentsInRange " +
                "SELECT" +
                "   ASS.*" +
                " FROM" +
                "   VisitAssignment AS VTA" +
                " JOIN" +
                "   Visit AS VST" +
                " ON " +
                "   VST.Id = VTA.VisitId" +
                " JOIN" +
                "   Assignment AS ASS" +
                " ON" +
                "   ASS.Pk == VTA.AssignmentPk";

            // Records whether a WHERE has been written yet, so the next filter knows whether to
            // open one or continue it.
            bool whereClause = false;
            // Drops assignments whose assignment is completed, whose activity is completed or
            // costed, or whose service order is completed or costed.
            if (filterCompleted)
            {
                string filterCompletedSentence = string.Format(
                   " JOIN " + 
                        "  ServiceOrder AS SOR " + 
                        "ON " +
                        "   SOR.ServiceOrderCode = ASS.ServiceOrderCode " +
                        "JOIN " +
                        "   Activity AS ACT " +
                        "ON " +
                        "   ACT.ServiceOrderCode = ASS.ServiceOrderCode " + 
                        "AND ACT.ActivityLineNumber = ASS.ActivityLineNumber " +
                    " WHERE " +
                        "   ASS.AssignmentStatus <> '{0}' AND ACT.ActivityStatus <> '{1}' AND ACT.ActivityStatus <> '{2}' AND SOR.ServiceOrderStatus <> '{3}' AND SOR.ServiceOrderStatus <> '{4}'",
                    Utils.EnumToLnString(Assignment.Status.Completed),
                    Utils.EnumToLnString(Activity.Status.Completed),
                    Utils.EnumToLnString(Activity.Status.Costed),
                    Utils.EnumToLnString(ServiceOrder.Status.Completed),
                    Utils.EnumToLnString(ServiceOrder.Status.Costed)
                    );

                result += filterCompletedSentence;
                whereClause = true;

            }
            if (firstDayOfPeriod != null)
            {
                // Continues the WHERE from the completed filter when present, otherwise opens it.
                string andORWhere = whereClause ? " AND" : " WHERE";
                // {0} is the inclusive start tick value and {1} the exclusive end. With first day
                // D and documentsDaysForward 7, a visit qualifies when it is planned to start
                // before D+8 and to finish at or after D, so a visit running from D-1 into D still
                // counts.
                string scriptFilter = andORWhere +
                    " (VST.VisitPlannedStartTime < '{1}' AND VST.VisitPlannedFinishTime >= '{0}')";

                // Visit times are compared as tick counts; a visit overlaps the period when it
                // starts before the day after the last day and ends on or after the first day.
                // lastDayOfPeriod must be set whenever firstDayOfPeriod is.
                result += string.Format(scriptFilter, firstDayOfPeriod.Value.Ticks, lastDayOfPeriod.Value.AddDays(+1).Ticks);
                whereClause = true;
            }

            return result;
        }

        /// <summary>
        /// Starts from the sync job status rows, reaching assignments through the down sync cache
        /// entries whose PrimaryKeyValue equals the assignment's ServiceOrderCode, so every
        /// assignment of a synced order is picked up.
        /// </summary>
        private static string GetAssignmentSelectionScript(int syncStatusId, bool filterCompleted = true)
        {
            string result =
                "INSERT INTO" +
                "   AssignmentsInRange " +
                "SELECT" +
                "   ASS.*" +
                " FROM" +
                "   SyncJobStatus AS SJS" +
                " JOIN" +
                "   DownSyncCache AS DSC" +
                " ON " +
                "   DSC.SyncJobStatusId = SJS.Id" +
                " JOIN" +
                "   Assignment AS ASS" +
                " ON" +
                "   ASS.ServiceOrderCode = DSC.PrimaryKeyValue";

            // Only service orders that the given down sync session processed are picked up.
            string syncSessionFilter =
                "   SJS.SyncStatusId = " + syncStatusId + " AND SJS.SyncType = 'down.sync' AND DSC.SyncStatus = 'processed' AND ObjectName = 'ServiceOrder'";

            bool whereClause = false;
            if (filterCompleted)
            {
                // Same completed and costed filter as the date-range overload; it opens the WHERE
                // clause that the session filter then continues.
                string filterCompletedSentence = string.Format(
                   " JOIN " +
                        "  ServiceOrder AS SOR " +
                        "ON " +
                        "   SOR.ServiceOrderCode = ASS.ServiceOrderCode " +
                        "JOIN " +
                        "   Activity AS ACT " +
                        "ON " +
                        "   ACT.ServiceOrderCode = ASS.ServiceOrderCode " +
                        "AND ACT.ActivityLineNumber = ASS.ActivityLineNumber " +
                    " WHERE " +
                        "   ASS.AssignmentStatus <> '{0}' AND ACT.ActivityStatus <> '{1}' AND ACT.ActivityStatus <> '{2}' AND SOR.ServiceOrderStatus <> '{3}' AND SOR.ServiceOrderStatus <> '{4}'",
                    Utils.EnumToLnString(Assignment.Status.Completed),
                    Utils.EnumToLnString(Activity.Status.Completed),
                    Utils.EnumToLnString(Activity.Status.Costed),
                    Utils.EnumToLnString(ServiceOrder.Status.Completed),
                    Utils.EnumToLnString(ServiceOrder.Status.Costed)
                    );

                result += filterCompletedSentence;
                whereClause = true;
            }

            // The sync session filter is always added, so this selection is never unfiltered by
            // session.
            result += (whereClause ? " AND" : " WHERE") + syncSessionFilter;

            return result;
        }

        /// <summary>
        /// Prepares the four temp tables for one script run on this connection. It returns false
        /// only when the drop step fails; failures while creating or emptying the tables are
        /// rethrown.
        /// </summary>
        private static bool InitializeDocumentsScript(IDataConnection connection)
        {
            bool initSuccess = true;
            // Holds the statement in progress so the error log can name it; the logged create
            // texts leave out the LIMIT 1 that is executed.
            string lastCommand = "";
            // Only logs; the transaction state does not change what follows.
            Logger.Info("DocumentDownSyncScript", connection.GetSQLiteConnection().IsInTransaction ? "Sql transaction is active." : "Start Initializing.");
            // The drop and create run once per connection, because TEMP tables live only as long
            // as the connection; later calls only empty them.
            if (connection.FirstDocumentRetrieval)
            {
                try
                {
                    // Each DROP uses IF EXISTS, so a connection that never had these tables passes
                    // this step.
                    lastCommand = "DROP TABLE IF EXISTS InspectionsInRange";
                    Logger.Info("DocumentDownSyncScript", lastCommand);
                    DataCommand dropInspectionsInRangeTable = new DataCommand(connection, "DROP TABLE IF EXISTS InspectionsInRange");
                    dropInspectionsInRangeTable.ExecuteNonQuery();

                    lastCommand = "DROP TABLE IF EXISTS AssignmentsInRange";
                    Logger.Info("DocumentDownSyncScript", lastCommand);
                    DataCommand dropAssignmentsInRangeTable = new DataCommand(connection, "DROP TABLE IF EXISTS AssignmentsInRange");
                    dropAssignmentsInRangeTable.ExecuteNonQuery();

                    lastCommand = "DROP TABLE IF EXISTS CallsInRange";
                    Logger.Info("DocumentDownSyncScript", lastCommand);
                    DataCommand dropCallsInRangeTable = new DataCommand(connection, "DROP TABLE IF EXISTS CallsInRange");
                    dropCallsInRangeTable.ExecuteNonQuery();

                    lastCommand = "DROP TABLE IF EXISTS BusinessObjectSelection";
                    Logger.Info("DocumentDownSyncScript", lastCommand);
                    DataCommand dropBusinessObjectSelectionTable = new DataCommand(connection, "DROP TABLE IF EXISTS BusinessObjectSelection");
                    dropBusinessObjectSelectionTable.ExecuteNonQuery();

                }
                catch (Exception e)
                {
                    // A failed drop is logged and not thrown; callers then skip the query and
                    // return an empty list.
                    initSuccess = false;
                    Logger.Error("Sqlite error when executing: " + lastCommand);
                    Logger.Error(e);
                }
            }
            // Reached on every call after the first when FirstDocumentRetrieval is already false,
            // since initSuccess starts true.
            if (initSuccess)
            {
                try
                {

                    // Checked again because the creates sit in the second try block; after a
                    // failed drop this block is not reached and the flag stays set.
                    if (connection.FirstDocumentRetrieval)
                    {
                        lastCommand = "CREATE TEMP TABLE InspectionsInRange AS SELECT * FROM Inspection";
                        Logger.Info("DocumentDownSyncScript", lastCommand);
                        // CREATE TABLE AS with LIMIT 1 copies the column layout of the source
                        // table and at most one row; the DELETE statements below empty that row on
                        // every call.
                        DataCommand createInspectionsInRangeTable = new DataCommand(connection, "CREATE TEMP TABLE InspectionsInRange AS SELECT * FROM Inspection LIMIT 1");
                        createInspectionsInRangeTable.ExecuteNonQuery();

                        lastCommand = "CREATE TEMP TABLE AssignmentsInRange AS SELECT * FROM Assignment";
                        Logger.Info("DocumentDownSyncScript", lastCommand);
                        DataCommand createAssignmentsInRangeTable = new DataCommand(connection, "CREATE TEMP TABLE AssignmentsInRange AS SELECT * FROM Assignment LIMIT 1");
                        createAssignmentsInRangeTable.ExecuteNonQuery();

                        lastCommand = "CREATE TEMP TABLE CallsInRange AS SELECT * FROM Call";
                        Logger.Info("DocumentDownSyncScript", lastCommand);
                        DataCommand createCallsInRangeTable = new DataCommand(connection, "CREATE TEMP TABLE CallsInRange AS SELECT * FROM Call LIMIT 1");
                        createCallsInRangeTable.ExecuteNonQuery();

                        lastCommand = "CREATE TEMP TABLE BusinessObjectSelection .... FROM Assignment LIMIT 1";
                        Logger.Info("DocumentDownSyncScript", lastCommand);
                        // BusinessObjectSelection takes its four text columns from empty-string
                        // literals, so the rows inserted later must supply all four; NULL
                        // references are turned into '' by COALESCE before insert.
                        DataCommand createDocumentSelectionTable = new DataCommand(connection, "CREATE TEMP TABLE BusinessObjectSelection AS SELECT '' AS BusinessObjectType, '' AS BusinessObject, '' AS BusinessObjectLineReference, '' AS BusinessObjectDetailReference FROM Assignment LIMIT 1");
                        createDocumentSelectionTable.ExecuteNonQuery();
                        // Cleared only after all four tables were created, so a failure part way
                        // retries the whole drop and create on the next call.
                        connection.FirstDocumentRetrieval = false;
                    }
                    // Each call starts from empty range and selection tables, so results of an
                    // earlier call never mix into this one.
                    DataCommand deleteInspectionsInRangeValues = new DataCommand(connection, "DELETE FROM InspectionsInRange");
                    deleteInspectionsInRangeValues.ExecuteNonQuery();
                    DataCommand deleteAssignmentsInRangeValues = new DataCommand(connection, "DELETE FROM AssignmentsInRange");
                    deleteAssignmentsInRangeValues.ExecuteNonQuery();
                    DataCommand deleteCallsInRangeValues = new DataCommand(connection, "DELETE FROM CallsInRange");
                    deleteCallsInRangeValues.ExecuteNonQuery();
                    DataCommand deleteDocumentSelectionValues = new DataCommand(connection, "DELETE FROM BusinessObjectSelection");
                    deleteDocumentSelectionValues.ExecuteNonQuery();
                }
                catch (SQLiteException e)
                {
                    // Unlike the drop step, failures here are rethrown, so callers see the
                    // exception instead of an empty list.
                    Logger.Error("Sqlite error when executing: " + lastCommand);
                    Logger.Error(e);
                    throw;
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    throw;
                }
            }
            return initSuccess;
        }

        /// <summary>
        /// Builds the statement that expands the *InRange tables into business object rows. For an
        /// assignment on order SO1, activity 10, with item IT1 and serial SN5, the Activity level
        /// yields ServiceOrderActivity SO1 '10', Item IT1, and SerializedItem IT1 SN5, each with ''
        /// for the missing references.
        /// </summary>
        private static string GetDocumentBusinessObjectSelectionSqlString(DocumentBusinessObjectLevel documentBusinessObjectLevel = DocumentBusinessObjectLevel.ServiceOrder)
        {
            // DISTINCT together with the UNION branches removes duplicates, so one business object
            // appears once even when several assignments reach it. The two COALESCE calls make
            // NULL references '' so the equality joins against DocumentMetaData and DocumentState
            // can match.
            string result = "INSERT INTO BusinessObjectSelection SELECT DISTINCT BOS.BusinessObjectType, BOS.BusinessObject, COALESCE(BOS.BusinessObjectLineReference, '') AS BusinessObjectLineReference, COALESCE(BOS.BusinessObjectDetailReference, '') AS BusinessObjectDetailReference FROM (";
            // Only the ServiceOrder level adds the order itself and the order's Item; the filter
            // COALESCE(Item, '') <> '' skips both NULL and empty items.
            if (documentBusinessObjectLevel == DocumentBusinessObjectLevel.ServiceOrder)
            {
                // Each level adds its own branches ending in UNION; the service order level ends
                // with " UNION" so the activity branches below continue the same compound select.
                result += " SELECT '" + Utils.EnumToLnString(DocumentBusinessObjectType.ServiceOrder) + "' AS BusinessObjectType, AVR.ServiceOrderCode AS BusinessObject, NULL AS BusinessObjectLineReference, NULL AS BusinessObjectDetailReference " +
                                " FROM AssignmentsInRange AS AVR " +
                                " UNION " +
                                "SELECT '" + Utils.EnumToLnString(DocumentBusinessObjectType.Item) + "' AS BusinessObjectType, SOR.Item AS BusinessObject, NULL AS BusinessObjectLineReference, NULL AS BusinessObjectDetailReference " +
                                " FROM AssignmentsInRange AS AVR " +
                                " JOIN ServiceOrder AS SOR ON SOR.ServiceOrderCode = AVR.ServiceOrderCode " +
                                " WHERE COALESCE(SOR.Item, '') <> '' " +
                                " UNION";
            }
            // The activity branches serve both the service order and the activity level, so the
            // activity level is a subset of the service order level without the order and its
            // item.
            if (documentBusinessObjectLevel == DocumentBusinessObjectLevel.ServiceOrder ||
                documentBusinessObjectLevel == DocumentBusinessObjectLevel.Activity)
            {
                // lower() applied to the numeric line number yields its text form, so it compares
                // as text against BusinessObjectLineReference.
                result += " SELECT '" + Utils.EnumToLnString(DocumentBusinessObjectType.ServiceOrderActivity) + "' AS BusinessObjectType, AVR.ServiceOrderCode AS BusinessObject, lower(AVR.ActivityLineNumber) AS BusinessObjectLineReference, NULL AS BusinessObjectDetailReference " +
                                " FROM AssignmentsInRange AS AVR " +
                                " UNION " +
                                "SELECT '" + Utils.EnumToLnString(DocumentBusinessObjectType.Item) + "' AS BusinessObjectType, ACT.Item AS BusinessObject, NULL AS BusinessObjectLineReference, NULL AS BusinessObjectDetailReference  " +
                                " FROM AssignmentsInRange AS AVR " +
                                " JOIN Activity AS ACT ON ACT.ServiceOrderCode = AVR.ServiceOrderCode AND ACT.ActivityLineNumber = AVR.ActivityLineNumber" +
                                " WHERE COALESCE(ACT.Item, '') <> ''" +
                                " UNION " +
                                "SELECT '" + Utils.EnumToLnString(DocumentBusinessObjectType.SerializedItem) + "' AS BusinessObjectType, ACT.Item AS BusinessObject, ACT.SerialNumber AS BusinessObjectLineReference, NULL AS BusinessObjectDetailReference  " +
                                " FROM AssignmentsInRange AS AVR" +
                                " JOIN Activity AS ACT ON ACT.ServiceOrderCode = AVR.ServiceOrderCode AND ACT.ActivityLineNumber = AVR.ActivityLineNumber" +
                                " WHERE COALESCE(ACT.SerialNumber, '') <> ''" +
                                " UNION " +
                                "SELECT '" + Utils.EnumToLnString(DocumentBusinessObjectType.Item) + "' AS BusinessObjectType, ACT.TopItem AS BusinessObject, NULL AS BusinessObjectLineReference, NULL AS BusinessObjectDetailReference  " +
                                " FROM AssignmentsInRange AS AVR " +
                                " JOIN Activity AS ACT ON ACT.ServiceOrderCode = AVR.ServiceOrderCode AND ACT.ActivityLineNumber = AVR.ActivityLineNumber" +
                                " WHERE COALESCE(ACT.TopItem, '') <> ''" +
                                " UNION " +
                                "SELECT '" + Utils.EnumToLnString(DocumentBusinessObjectType.SerializedItem) + "' AS BusinessObjectType, ACT.TopItem AS BusinessObject, ACT.TopSerialNumber AS BusinessObjectLineReference, NULL AS BusinessObjectDetailReference  " +
                                " FROM AssignmentsInRange AS AVR" +
                                " JOIN Activity AS ACT ON ACT.ServiceOrderCode = AVR.ServiceOrderCode AND ACT.ActivityLineNumber = AVR.ActivityLineNumber" +
                                " WHERE COALESCE(ACT.TopSerialNumber, '') <> ''" +
                                " UNION " +
                                "SELECT '" + Utils.EnumToLnString(DocumentBusinessObjectType.ReferenceActivity) + "' AS BusinessObjectType, ACT.ReferenceActivity AS BusinessObject, NULL AS BusinessObjectLineReference, NULL AS BusinessObjectDetailReference  " +
                                " FROM AssignmentsInRange AS AVR" +
                                " JOIN Activity AS ACT ON ACT.ServiceOrderCode = AVR.ServiceOrderCode AND ACT.ActivityLineNumber = AVR.ActivityLineNumber" +
                                " WHERE COALESCE(ACT.ReferenceActivity, '') <> ''" +
                                " UNION " +
                                "SELECT '" + Utils.EnumToLnString(DocumentBusinessObjectType.Inspection) + "' AS BusinessObjectType, INS.InspectionGuid AS BusinessObject, NULL AS BusinessObjectLineReference, NULL AS BusinessObjectDetailReference  " +
                                " FROM AssignmentsInRange AS AVR" +
                                " JOIN Inspection AS INS ON INS.ServiceOrderCode = AVR.ServiceOrderCode AND INS.ActivityLineNumber = AVR.ActivityLineNumber";
            }
            // Inspection level reads only InspectionsInRange, so it returns the chosen inspection
            // alone, not its order or activity.
            if (documentBusinessObjectLevel == DocumentBusinessObjectLevel.Inspection)
            {
                result += " SELECT '" + Utils.EnumToLnString(DocumentBusinessObjectType.Inspection) + "' AS BusinessObjectType, INR.InspectionGuid AS BusinessObject, NULL AS BusinessObjectLineReference, NULL AS BusinessObjectDetailReference  " +
                                " FROM InspectionsInRange AS INR";
            }
            // Call level reads only CallsInRange and uses the call's Pk as the business object.
            if (documentBusinessObjectLevel == DocumentBusinessObjectLevel.Call)
            {
                result += " SELECT '" + Utils.EnumToLnString(DocumentBusinessObjectType.Call) + "' AS BusinessObjectType, CIR.Pk AS BusinessObject, NULL AS BusinessObjectLineReference, NULL AS BusinessObjectDetailReference  " +
                                " FROM CallsInRange AS CIR";
            }
            // The inner select needs an alias so the outer DISTINCT can name its columns through
            // BOS.
            result += " ) AS BOS";
            // The statement is a single INSERT ... SELECT, so it runs as one non-query step inside
            // the script.
            return result;
        }
    }
}
