/*
 * Re-keys stored document records after downsynced service orders, activities, inspections or
 * calls get new keys. Each public method builds an IDocumentBusinessObject that holds the old key.
 * It runs UPDATE statements that rewrite the key columns in the DocumentMetaData,
 * DocumentUpSyncQueue and DocumentState tables. It then points that object at the new key, so the
 * later steps select the re-keyed rows. For service orders and activities, those steps rebuild
 * DocumentState filenames, moving the files on disk, and rebuild DocumentUpSyncQueue upload
 * filenames. On every path, queue rows in Wait are then set to ToProcess. All statements use the
 * shared CommonAppCore.DataConnection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;

using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.MobileService.Core
{
    public class DocumentTablesUpdater
    {
        /// <summary>
        /// When downsyncing Service Orders or Activities, we may need to rename (i.e. move) edited files if the Service Orders or Activities changes their ServiceOrderCode or ActivityLineNumber when being downsynced.
        /// </summary>
        public static void UpdateServiceOrderObjectDocumentsWithNewKeys(List<AutoLogicalKeyTranslation> autoLogicalKeyTranslations)
        {
            // FirstOrDefault takes only the first ServiceOrder translation and yields null when
            // there is none; that null is what picks the branch below.
            AutoLogicalKeyTranslation serviceOrderAutoKeyTranslation = autoLogicalKeyTranslations.Where(x => x.EntityType == typeof(ServiceOrder).Name).FirstOrDefault();
            // This is a deferred LINQ query: it is evaluated only when a branch enumerates it,
            // against the list as it is at that moment.
            IEnumerable<AutoLogicalKeyTranslation> activityAutoKeyTranslations = autoLogicalKeyTranslations.Where(x => x.EntityType == typeof(Activity).Name);

            #region Update ActivityLineNumbers
            // For example, with translations ServiceOrder "L"→"R" and Activity "1"→"3", the else
            // branch moves rows keyed (L, 1) to (R, 3). With only the Activity entry, rows keyed
            // (ObjectPk, 1) become (ObjectPk, 3).
            if (serviceOrderAutoKeyTranslation == null)
            {
                // The Service Order already exists locally with a correct ServiceOrderCode and only the ActivityLineNumbers must be updated.
                foreach (AutoLogicalKeyTranslation autoKeyTranslation in activityAutoKeyTranslations)
                {
                    UpdateWithNewActivityLineNumber(autoKeyTranslation);
                }
            }
            else
            {
                // The Service Order does not yet exists locally and we must make a full rename and move of the DocumentState and DocumentUpSyncQueue.UniqueFilename and the DocumentState.FileId as it contains UniqueFilename
                UpdateWithNewServiceOrderCodeAndNewActivityLineNumbers(serviceOrderAutoKeyTranslation, activityAutoKeyTranslations);
            }
            #endregion Update ActivityLineNumbers

            #region Update InspectionGuids
            // Runs on both branches, after the activity updates; inspection document rows are
            // matched with empty line and detail references, so no service order context is
            // needed.
            foreach (AutoLogicalKeyTranslation autoKeyTranslation in autoLogicalKeyTranslations.Where(x => x.EntityType == typeof(Inspection).Name))
            {
                UpdateWithNewInspectionGuid(autoKeyTranslation);
            }
            #endregion Update InspectionGuids
        }

        /// <summary>
        /// Renames the service order's own document rows first and then each activity's rows.
        /// Activity rows still carry the old service order code in BusinessObject, so for them both
        /// key columns must change together.
        /// </summary>
        public static void UpdateWithNewServiceOrderCodeAndNewActivityLineNumbers(AutoLogicalKeyTranslation serviceOrderautoKeyTranslation, IEnumerable<AutoLogicalKeyTranslation> activityAutoKeyTranslations)
        {
            // Skips all work, including every activity, when this translation is not a
            // ServiceOrder or has a null ObjectPk or RemoteKey, because the activity loop sits
            // inside this block.
            if (serviceOrderautoKeyTranslation?.EntityType == typeof(ServiceOrder).Name && serviceOrderautoKeyTranslation.ObjectPk != null && serviceOrderautoKeyTranslation.RemoteKey != null)
            {
                IDocumentBusinessObject serviceOrderDocBusinessObject = new DocumentBusinessObject()
                {
                    BusinessObjectType = DocumentBusinessObjectType.ServiceOrder.EnumToLnString(),
                    BusinessObject = serviceOrderautoKeyTranslation.LocalKey,
                    BusinessObjectLineReference = "",
                    BusinessObjectDetailReference = ""
                };

                // These UPDATEs match only rows of type ServiceOrder with empty line and detail
                // references, so activity rows, which have their own type and a line reference,
                // are left for the loop below.
                UpdateBusinessObject(typeof(DocumentMetaData).Name, serviceOrderDocBusinessObject, serviceOrderautoKeyTranslation.RemoteKey);
                UpdateBusinessObject(typeof(DocumentUpSyncQueue).Name, serviceOrderDocBusinessObject, serviceOrderautoKeyTranslation.RemoteKey);
                UpdateBusinessObject(typeof(DocumentState).Name, serviceOrderDocBusinessObject, serviceOrderautoKeyTranslation.RemoteKey);
                // Must come after the three UPDATEs and before the rename and status steps: those
                // steps select by this object's key, and with the old key they would find no rows
                // once the UPDATEs have run.
                serviceOrderDocBusinessObject.BusinessObject = serviceOrderautoKeyTranslation.RemoteKey;
                // Both rename steps depend on the key switch above; DocumentState files are moved
                // on disk, while queue entries only get a new filename.
                UpdateDocumentStateUniqueFilename(serviceOrderDocBusinessObject);
                UpdateDocumentUpSyncQueueLocalUniqueFilename(serviceOrderDocBusinessObject);
                // Runs after the filename rebuild, so by the time a queue row leaves Wait, its key
                // and upload filename already hold the new values.
                UpdateDocumentUpSyncQueueStatus(serviceOrderDocBusinessObject);

                foreach (AutoLogicalKeyTranslation autoKeyTranslation in activityAutoKeyTranslations)
                {
                    if (autoKeyTranslation?.EntityType == typeof(Activity).Name && autoKeyTranslation.ObjectPk != null && autoKeyTranslation.RemoteKey != null)
                    {
                        // Uses the translation's LocalKey, which the assignment above did not
                        // change, because activity rows still hold the old service order code
                        // until the line-level UPDATEs run.
                        IDocumentBusinessObject activityDocBusinessObject = new DocumentBusinessObject()
                        {
                            BusinessObjectType = DocumentBusinessObjectType.ServiceOrderActivity.EnumToLnString(),
                            BusinessObject = serviceOrderautoKeyTranslation.LocalKey,
                            BusinessObjectLineReference = autoKeyTranslation.LocalKey,
                            BusinessObjectDetailReference = ""
                        };

                        // Each UPDATE sets both columns in one statement, so a row moves from (old
                        // code, old line) to (new code, new line) in a single step.
                        UpdateBusinessObjectAndBusinessObjectLineReference(typeof(DocumentMetaData).Name, activityDocBusinessObject, serviceOrderautoKeyTranslation.RemoteKey, autoKeyTranslation.RemoteKey);
                        UpdateBusinessObjectAndBusinessObjectLineReference(typeof(DocumentUpSyncQueue).Name, activityDocBusinessObject, serviceOrderautoKeyTranslation.RemoteKey, autoKeyTranslation.RemoteKey);
                        UpdateBusinessObjectAndBusinessObjectLineReference(typeof(DocumentState).Name, activityDocBusinessObject, serviceOrderautoKeyTranslation.RemoteKey, autoKeyTranslation.RemoteKey);
                        // Same ordering rule as for the service order: switch to the new pair
                        // before the filename and status steps select by it.
                        activityDocBusinessObject.BusinessObject = serviceOrderautoKeyTranslation.RemoteKey;
                        activityDocBusinessObject.BusinessObjectLineReference = autoKeyTranslation.RemoteKey;
                        UpdateDocumentStateUniqueFilename(activityDocBusinessObject);
                        UpdateDocumentUpSyncQueueLocalUniqueFilename(activityDocBusinessObject);
                        UpdateDocumentUpSyncQueueStatus(activityDocBusinessObject);
                    }
                }
            }

        }

        /// <summary>
        /// Changes only BusinessObjectLineReference, from LocalKey to RemoteKey, for rows whose
        /// BusinessObject equals ObjectPk; skipped unless the translation is an Activity with a
        /// non-null ObjectPk and RemoteKey.
        /// </summary>
        public static void UpdateWithNewActivityLineNumber(AutoLogicalKeyTranslation autoKeyTranslation)
        {
            if (autoKeyTranslation?.EntityType == typeof(Activity).Name && autoKeyTranslation.ObjectPk != null && autoKeyTranslation.RemoteKey != null)
            {
                IDocumentBusinessObject activityDocBusinessObject = new DocumentBusinessObject()
                {
                    BusinessObjectType = DocumentBusinessObjectType.ServiceOrderActivity.EnumToLnString(),
                    BusinessObject = autoKeyTranslation.ObjectPk,
                    BusinessObjectLineReference = autoKeyTranslation.LocalKey,
                    BusinessObjectDetailReference = ""
                };

                // Matches rows of type ServiceOrderActivity whose BusinessObject equals ObjectPk,
                // whose line reference equals LocalKey and whose detail reference is empty.
                UpdateBusinessObjectLineReference(typeof(DocumentMetaData).Name, activityDocBusinessObject, autoKeyTranslation.RemoteKey);
                UpdateBusinessObjectLineReference(typeof(DocumentUpSyncQueue).Name, activityDocBusinessObject, autoKeyTranslation.RemoteKey);
                UpdateBusinessObjectLineReference(typeof(DocumentState).Name, activityDocBusinessObject, autoKeyTranslation.RemoteKey);
                // Switch to the new line reference before the selects below, which would otherwise
                // find nothing after the UPDATEs.
                activityDocBusinessObject.BusinessObjectLineReference = autoKeyTranslation.RemoteKey;
                UpdateDocumentStateUniqueFilename(activityDocBusinessObject);
                UpdateDocumentUpSyncQueueLocalUniqueFilename(activityDocBusinessObject);
                UpdateDocumentUpSyncQueueStatus(activityDocBusinessObject);
            }
        }

        /// <summary>
        /// The guard tests LocalKey rather than ObjectPk. Only BusinessObject changes and no
        /// filenames are rebuilt; after the UPDATEs, only the Wait-to-ToProcess status step runs,
        /// under the new key.
        /// </summary>
        public static void UpdateWithNewInspectionGuid(AutoLogicalKeyTranslation autoKeyTranslation)
        {
            if (autoKeyTranslation?.EntityType == typeof(Inspection).Name && autoKeyTranslation.LocalKey != null && autoKeyTranslation.RemoteKey != null)
            {
                IDocumentBusinessObject inspectionDocBusinessObject = new DocumentBusinessObject()
                {
                    BusinessObjectType = DocumentBusinessObjectType.Inspection.EnumToLnString(),
                    BusinessObject = autoKeyTranslation.LocalKey,
                    BusinessObjectLineReference = "",
                    BusinessObjectDetailReference = ""
                };

                UpdateBusinessObject(typeof(DocumentMetaData).Name, inspectionDocBusinessObject, autoKeyTranslation.RemoteKey);
                UpdateBusinessObject(typeof(DocumentUpSyncQueue).Name, inspectionDocBusinessObject, autoKeyTranslation.RemoteKey);
                UpdateBusinessObject(typeof(DocumentState).Name, inspectionDocBusinessObject, autoKeyTranslation.RemoteKey);
                inspectionDocBusinessObject.BusinessObject = autoKeyTranslation.RemoteKey;
                UpdateDocumentUpSyncQueueStatus(inspectionDocBusinessObject);
            }
        }

        /// <summary>
        /// Scans the whole list and handles only Call entries; null entries are skipped by the ?.
        /// check. Like inspections, calls get the three UPDATEs and the status step but no filename
        /// rebuild.
        /// </summary>
        public static void UpdateCallObjectDocumentsWithNewKeys(List<AutoLogicalKeyTranslation> autoLogicalKeyTranslations)
        {
            foreach (AutoLogicalKeyTranslation autoKeyTranslation in autoLogicalKeyTranslations)
            {
                if (autoKeyTranslation?.EntityType == typeof(Call).Name && autoKeyTranslation.LocalKey != null && autoKeyTranslation.RemoteKey != null)
                {
                    IDocumentBusinessObject callDocBusinessObject = new DocumentBusinessObject()
                    {
                        BusinessObjectType = DocumentBusinessObjectType.Call.EnumToLnString(),
                        BusinessObject = autoKeyTranslation.LocalKey,
                        BusinessObjectLineReference = "",
                        BusinessObjectDetailReference = ""
                    };

                    UpdateBusinessObject(typeof(DocumentMetaData).Name, callDocBusinessObject, autoKeyTranslation.RemoteKey);
                    UpdateBusinessObject(typeof(DocumentUpSyncQueue).Name, callDocBusinessObject, autoKeyTranslation.RemoteKey);
                    UpdateBusinessObject(typeof(DocumentState).Name, callDocBusinessObject, autoKeyTranslation.RemoteKey);
                    callDocBusinessObject.BusinessObject = autoKeyTranslation.RemoteKey;
                    UpdateDocumentUpSyncQueueStatus(callDocBusinessObject);
                }
            }
        }

        /// <summary>
        /// Rewrites BusinessObject in the named table for every row that matches all four key
        /// columns of the given object.
        /// </summary>
        private static int UpdateBusinessObject(String tableName, IDocumentBusinessObject documentBusinessObject, String newBusinessObject)
        {
            // The table name is concatenated from typeof(...).Name at each call site here, so all
            // three tables must share these column names for the statement to run.
            String sqlCommand = "UPDATE " + tableName + " SET BusinessObject = @newBusinessObject " +
                "WHERE BusinessObjectType = @businessObjectType AND BusinessObject = @businessObject AND BusinessObjectLineReference = @businessObjectLineReference AND BusinessObjectDetailReference = @businessObjectDetailReference";
            DataCommand cmd = new DataCommand(CommonAppCore.DataConnection, sqlCommand);
            cmd.Bind("@newBusinessObject", newBusinessObject);
            cmd.Bind("@businessObjectType", documentBusinessObject.BusinessObjectType); // the EnumToString is already done
            cmd.Bind("@businessObject", documentBusinessObject.BusinessObject);
            // Null references are bound as "" so they match rows stored with an empty string; an
            // SQL equality against NULL would match no row.
            cmd.Bind("@businessObjectLineReference", documentBusinessObject.BusinessObjectLineReference ?? "");
            cmd.Bind("@businessObjectDetailReference", documentBusinessObject.BusinessObjectDetailReference ?? "");

            // Returns the number of rows changed, 0 when nothing matched; none of the callers here
            // read it.
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Same as UpdateBusinessObject, but rewrites only BusinessObjectLineReference.
        /// </summary>
        private static int UpdateBusinessObjectLineReference(String tableName, IDocumentBusinessObject documentBusinessObject, String newBusinessObjectLineReference)
        {
            String sqlCommand = "UPDATE " + tableName + " SET BusinessObjectLineReference = @newBusinessObjectLineReference " +
                "WHERE BusinessObjectType = @businessObjectType AND BusinessObject = @businessObject AND BusinessObjectLineReference = @businessObjectLineReference AND BusinessObjectDetailReference = @businessObjectDetailReference";
            DataCommand cmd = new DataCommand(CommonAppCore.DataConnection, sqlCommand);
            cmd.Bind("@newBusinessObjectLineReference", newBusinessObjectLineReference);
            cmd.Bind("@businessObjectType", documentBusinessObject.BusinessObjectType); // the EnumToString is already done
            cmd.Bind("@businessObject", documentBusinessObject.BusinessObject);
            cmd.Bind("@businessObjectLineReference", documentBusinessObject.BusinessObjectLineReference ?? "");
            cmd.Bind("@businessObjectDetailReference", documentBusinessObject.BusinessObjectDetailReference ?? "");

            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Rewrites both key columns at once; the WHERE clause still matches the old values, so
        /// both changes land on the same rows.
        /// </summary>
        private static int UpdateBusinessObjectAndBusinessObjectLineReference(String tableName, IDocumentBusinessObject documentBusinessObject, String newBusinessObject, String newBusinessObjectLineReference)
        {
            String sqlCommand = "UPDATE " + tableName + " SET BusinessObject = @newBusinessObject " + ",BusinessObjectLineReference = @newBusinessObjectLineReference " +
                "WHERE BusinessObjectType = @businessObjectType AND BusinessObject = @businessObject AND BusinessObjectLineReference = @businessObjectLineReference AND BusinessObjectDetailReference = @businessObjectDetailReference";
            DataCommand cmd = new DataCommand(CommonAppCore.DataConnection, sqlCommand);
            cmd.Bind("@newBusinessObject", newBusinessObject);
            cmd.Bind("@newBusinessObjectLineReference", newBusinessObjectLineReference);
            cmd.Bind("@businessObjectType", documentBusinessObject.BusinessObjectType); // the EnumToString is already done
            cmd.Bind("@businessObject", documentBusinessObject.BusinessObject);
            cmd.Bind("@businessObjectLineReference", documentBusinessObject.BusinessObjectLineReference ?? "");
            cmd.Bind("@businessObjectDetailReference", documentBusinessObject.BusinessObjectDetailReference ?? "");

            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Selects DocumentState rows by the object's current key, which callers have already
        /// switched to the new one. Each row whose filename still embeds another key gets a new
        /// UniqueFilename; the row is written and its file moved.
        /// </summary>
        private static void UpdateDocumentStateUniqueFilename(IDocumentBusinessObject documentBusinessObject)
        {
            IDataConnection dataConnection = CommonAppCore.DataConnection;
            String query = "Select * FROM " + typeof(DocumentState).Name + " WHERE BusinessObjectType = @businessObjectType AND BusinessObject = @businessObject AND BusinessObjectLineReference = @businessObjectLineReference AND BusinessObjectDetailReference = @businessObjectDetailReference";
            DataCommand cmd = new DataCommand(dataConnection, query);
            cmd.Bind("@businessObjectType", documentBusinessObject.BusinessObjectType); // the EnumToString is already done
            cmd.Bind("@businessObject", documentBusinessObject.BusinessObject);
            cmd.Bind("@businessObjectLineReference", documentBusinessObject.BusinessObjectLineReference ?? "");
            cmd.Bind("@businessObjectDetailReference", documentBusinessObject.BusinessObjectDetailReference ?? "");

            foreach (DocumentState documentState in cmd.ExecuteQuery<DocumentState>())
            {
                #region Rename/move/update filepath of any DocumentState.FileId
                // Computed before UniqueFilename changes, so it points at where the file currently
                // is.
                String localFilePath = FileSystem.Current.GetDocumentFilePath(documentState.BusinessObjectType, documentState.UniqueFilename, documentState.FileId);
                String extension = FileSystem.Current.GetFileExtension(documentState.UniqueFilename); // extension
                // Needs at least four '_'-separated parts, or the indexing below throws. For
                // example, "A_B_SO1_10_5#u.pdf" splits into A, B, SO1, 10 and 5#u.pdf, so index 2
                // is SO1 and index 3 is 10. Any '_' inside a key value would shift these
                // positions.
                String[] locallyCreatedFilenameParts = documentState.UniqueFilename.Split('_'); // local unique filename have the format "{0}_{1}_{2}_{3}_{4}#{5}.{6}" (Identifier_PartName_BusinessObject_BusinessObjectLineReference_LocalCreationCounter_FileUUId.Extension), where PartName is undefined here.

                // Rows whose name already carries the new key are skipped, so running the rename
                // again changes nothing.
                if (locallyCreatedFilenameParts[2] != documentBusinessObject.BusinessObject || locallyCreatedFilenameParts[3] != documentBusinessObject.BusinessObjectLineReference)
                {
                    locallyCreatedFilenameParts[2] = documentBusinessObject.BusinessObject;
                    locallyCreatedFilenameParts[3] = documentBusinessObject.BusinessObjectLineReference;

                    // Rebuilt from part 0, the new key values and FileUUId; parts 1 and 4 of the
                    // old name are not passed on. The old extension is added back on the next
                    // line.
                    documentState.UniqueFilename = FileSystem.Current.GetUniqueDocumentFilename(locallyCreatedFilenameParts[0], locallyCreatedFilenameParts[2], locallyCreatedFilenameParts[3], documentState.FileUUId, true);
                    documentState.UniqueFilename += extension;
                    documentState.Write(dataConnection);

                    // The stored path is built from the old name and the new path from the new
                    // name, both with documentState.FileId. The file is moved only after the row
                    // has been written.
                    String newLocalFilePath = FileSystem.Current.GetDocumentFilePath(documentState.BusinessObjectType, documentState.UniqueFilename, documentState.FileId);
                    FileSystem.Current.MoveFile(localFilePath, newLocalFilePath, false);
                }
                #endregion Rename/move/update filepath of any DocumentState.FileId
            }
        }

        /// <summary>
        /// Applies the same filename rebuild as for DocumentState to LocalUniqueUploadFilename, but
        /// only the row is written; no file is moved here.
        /// </summary>
        private static void UpdateDocumentUpSyncQueueLocalUniqueFilename(IDocumentBusinessObject documentBusinessObject)
        {
            IDataConnection dataConnection = CommonAppCore.DataConnection;
            String query = "Select * FROM "+typeof (DocumentUpSyncQueue).Name+" WHERE BusinessObjectType = @businessObjectType AND BusinessObject = @businessObject AND BusinessObjectLineReference = @businessObjectLineReference AND BusinessObjectDetailReference = @businessObjectDetailReference";

            DataCommand cmd = new DataCommand(dataConnection, query);
            cmd.Bind("@businessObjectType", documentBusinessObject.BusinessObjectType); // the EnumToString is already done
            cmd.Bind("@businessObject", documentBusinessObject.BusinessObject);
            cmd.Bind("@businessObjectLineReference", documentBusinessObject.BusinessObjectLineReference ?? "");
            cmd.Bind("@businessObjectDetailReference", documentBusinessObject.BusinessObjectDetailReference ?? "");

            foreach (DocumentUpSyncQueue documentUpSyncQueue in cmd.ExecuteQuery<DocumentUpSyncQueue>())
            {
                #region Update DocumentUpSyncQueue.LocalUniqueUploadFilename
                String extension = FileSystem.Current.GetFileExtension(documentUpSyncQueue.LocalUniqueUploadFilename); // extension
                // Same split and index rules as in UpdateDocumentStateUniqueFilename: at least
                // four parts, with the key at indexes 2 and 3.
                String[] locallyCreatedFilenameParts = documentUpSyncQueue.LocalUniqueUploadFilename.Split('_'); // local unique filename have the format "{0}_{1}_{2}_{3}_{4}#{5}.{6}" (Identifier_PartName_BusinessObject_BusinessObjectLineReference_LocalCreationCounter_FileUUId.Extension), where PartName is undefined here.

                if (locallyCreatedFilenameParts[2] != documentBusinessObject.BusinessObject || locallyCreatedFilenameParts[3] != documentBusinessObject.BusinessObjectLineReference)
                {
                    locallyCreatedFilenameParts[2] = documentBusinessObject.BusinessObject;
                    locallyCreatedFilenameParts[3] = documentBusinessObject.BusinessObjectLineReference;

                    documentUpSyncQueue.LocalUniqueUploadFilename = FileSystem.Current.GetUniqueDocumentFilename(locallyCreatedFilenameParts[0], locallyCreatedFilenameParts[2], locallyCreatedFilenameParts[3], documentUpSyncQueue.FileUUId, true);
                    documentUpSyncQueue.LocalUniqueUploadFilename += extension;
                    documentUpSyncQueue.Write(dataConnection);
                }
                #endregion Update DocumentUpSyncQueue.LocalUniqueUploadFilename
            }
        }

        /// <summary>
        /// Runs under the new key, so only the re-keyed queue rows are touched.
        /// </summary>
        private static void UpdateDocumentUpSyncQueueStatus(IDocumentBusinessObject documentBusinessObject)
        {
            IDataConnection dataConnection = CommonAppCore.DataConnection;
            String query = "Select * FROM " + typeof(DocumentUpSyncQueue).Name + " WHERE BusinessObjectType = @businessObjectType AND BusinessObject = @businessObject AND BusinessObjectLineReference = @businessObjectLineReference AND BusinessObjectDetailReference = @businessObjectDetailReference";
            DataCommand cmd = new DataCommand(dataConnection, query);
            cmd.Bind("@businessObjectType", documentBusinessObject.BusinessObjectType); // the EnumToString is already done
            cmd.Bind("@businessObject", documentBusinessObject.BusinessObject);
            cmd.Bind("@businessObjectLineReference", documentBusinessObject.BusinessObjectLineReference ?? "");
            cmd.Bind("@businessObjectDetailReference", documentBusinessObject.BusinessObjectDetailReference ?? "");

            foreach (DocumentUpSyncQueue documentUpSyncQueue in cmd.ExecuteQuery<DocumentUpSyncQueue>())
            {
                // Only Wait rows change, to ToProcess; rows in any other status are left as they
                // are and are not written.
                if (documentUpSyncQueue.Status == DocumentUpSyncQueue.DocumentStatus.Wait)
                {
                    documentUpSyncQueue.Status = DocumentUpSyncQueue.DocumentStatus.ToProcess;
                    documentUpSyncQueue.Write(dataConnection);
                }
            }
        }

    }
}
