/*
 * Rewrites locally generated key values to the remote values assigned by the server. It touches an
 * entity record, its history table, its lock indicators, its pending up-sync queue entries, its
 * pending key translations and the matching descendant records in the parse-job tree.
 * TranslateAutologicalKeysForObject is the entry point and translates the given keys child tables
 * first. Each translation builds a new Pk by swapping one segment, deletes a row already holding
 * that Pk and remote key, updates the row, then recurses through sub-jobs using the parent's local
 * Pk as a prefix. Parse-job lookups, child-table lists and history-table existence are cached for
 * the worker's lifetime, and a failing SQL statement is logged with its bindings and rethrown,
 * stopping the remaining work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common.Sync
{
    /// <summary>
    /// One instance works against one root parse job; its caches are filled lazily and never
    /// cleared, so they reflect the template tree and database as first seen.
    /// </summary>
    public class TranslateAutologicalKeyWorker
    {
        /// <summary>
        /// Root of the parse-job tree; table lookups and parent path searches start here, and its
        /// callback is invoked after translation.
        /// </summary>
        private XmlParseJobTemplate _xmlParseJob;
        private IDataConnection _dataConnection;
        private SyncJobResult _syncJobResult;
        /// <summary>
        /// Cache of whether a history table exists, keyed by entity table name.
        /// </summary>
        private readonly Dictionary<string, bool> _hasHistoryTableDict = new Dictionary<string, bool>();
        /// <summary>
        /// Cache of all descendant table names per table, used to order translations children
        /// first.
        /// </summary>
        private readonly Dictionary<string, List<string>> _childEntityListDict = new Dictionary<string, List<string>>();
        /// <summary>
        /// Cache of the table path from the root down to each table's direct parent, with an empty
        /// list for the root or a table not found below it.
        /// </summary>
        private readonly Dictionary<string, List<string>> _parentEntityListDict = new Dictionary<string, List<string>>();

        public TranslateAutologicalKeyWorker(IDataConnection dataConnection, XmlParseJobTemplate xmlParseJob)
        {
            _dataConnection = dataConnection;
            _xmlParseJob = xmlParseJob;
        }

        /// <summary>
        /// Repeats passes over the list until no key is both incomplete and carrying a remote key;
        /// keys with an empty RemoteKey are never translated and do not keep the loop running. The
        /// callback then receives the whole list, including keys left untranslated, and this worker
        /// so it can call the public translation methods.
        /// </summary>
        public void TranslateAutologicalKeysForObject(string remotePrimaryKeyValue, List<AutoLogicalKeyTranslation> autoLogicalKeys)
        {
            while (autoLogicalKeys.Any(key => key.State != LocalRemoteKeyState.Completed && !string.IsNullOrEmpty(key.RemoteKey)))
            {
                foreach (AutoLogicalKeyTranslation autoLogicalKey in autoLogicalKeys)
                {
                    // Descendant tables of this key's entity, from the cached depth-first walk of
                    // its parse-job subtree.
                    var childEntities = GetChildEntityList(autoLogicalKey.EntityType);
                    // A key is translated only when no other pending key belongs to one of its
                    // descendant tables, because translating a parent rewrites Pk and key values
                    // in descendant tables and would leave a pending child's stored EntityPk
                    // stale. Example: with pending keys for Order and its child Line, a pass that
                    // reaches Order while Line is pending skips it; Order is translated once Line
                    // is Completed, in the same pass or the next.
                    if (autoLogicalKey.State != LocalRemoteKeyState.Completed && !string.IsNullOrEmpty(autoLogicalKey.RemoteKey)
                        && !autoLogicalKeys.Any(key => key.State != LocalRemoteKeyState.Completed && !string.IsNullOrEmpty(key.RemoteKey) && childEntities.Contains(key.EntityType)))
                    {
                        TranslateEntityFromAutologicalKey(autoLogicalKey, GetEntityParseJob(autoLogicalKey.EntityType));
                        // Marking Completed inside the pass lets later keys in the same pass see
                        // this child as done.
                        autoLogicalKey.State = LocalRemoteKeyState.Completed;
                    }
                }
            }

            // The callback is optional and runs once, after the loop has finished.
            if (_xmlParseJob.TranslateAutologicalKeysForObjectCallback != null)
            {
                _xmlParseJob.TranslateAutologicalKeysForObjectCallback(remotePrimaryKeyValue, autoLogicalKeys, this);
            }
        }

        /// <summary>
        /// Translates the record named by the key translation, then cascades to descendant tables.
        /// The new Pk is computed from the local Pk before any update, a row already holding the
        /// new Pk and remote key is removed so the update does not leave two rows with that key,
        /// and only then are the record and its history copy rewritten.
        /// </summary>
        private void TranslateEntityFromAutologicalKey(AutoLogicalKeyTranslation keyTranslation, XmlParseJobTemplate xmlParseJob)
        {
            // First throws if the table's PrimaryKeys contain no autological key field; with
            // several, the first one is used.
            var autoLogicalKeyColumn = xmlParseJob.PrimaryKeys.List.Where(x => x.KeyFieldType == Field.KeyType.AutoLogicalKey).First().SqlName;

            var newPk = TranslateEntityPk(xmlParseJob, autoLogicalKeyColumn, keyTranslation.EntityPk,
                keyTranslation.LocalKey, keyTranslation.RemoteKey);

            DeleteAnyDatedSameKeyRecord(keyTranslation.ObjectType, xmlParseJob.TableName, autoLogicalKeyColumn, newPk, keyTranslation.RemoteKey);

            UpdateEntityRecordFromAutologicalKey(xmlParseJob.TableName, autoLogicalKeyColumn, keyTranslation.EntityPk, keyTranslation.LocalKey,
                keyTranslation.RemoteKey, newPk);
            // History rows carry the same Pk and key columns, so they get identical values; the
            // history table name is the entity table plus the connection's history postfix.
            if (HasHistoryTable(xmlParseJob.TableName))
            {
                UpdateEntityRecordFromAutologicalKey(xmlParseJob.TableName + _dataConnection.GetHistoryTablePostFix(), autoLogicalKeyColumn, keyTranslation.EntityPk,
                    keyTranslation.LocalKey, keyTranslation.RemoteKey, newPk);
            }

            // The object's own Pk changes only when this entity is the object type itself and the
            // local object Pk differs from the remote one; then lock and queue rows also get their
            // object Pk replaced, with the remote key passed as that new object Pk.
            bool objectKeyTranslation = false;
            if (keyTranslation.EntityType == keyTranslation.ObjectType && keyTranslation.ObjectPk != keyTranslation.RemoteObjectPk)
            {
                objectKeyTranslation = true;
            }

            TranslateEntityLocksFromAutologicalKey(keyTranslation.ObjectType, xmlParseJob.TableName, keyTranslation.EntityPk, newPk, objectKeyTranslation,
                keyTranslation.RemoteKey);

            TranslateEntityUpSyncQueueFromAutologicalKey(keyTranslation.ObjectType, xmlParseJob.TableName, keyTranslation.EntityPk, newPk, objectKeyTranslation,
                keyTranslation.RemoteKey);

            // Descendant rows are still found through the parent's old local Pk, which remains in
            // their Pk values because only this record has been rewritten so far.
            if (xmlParseJob.SubJobs != null)
            {
                foreach (XmlParseJobTemplate subJob in xmlParseJob.SubJobs)
                {
                    TranslateChildEntityFromAutologicalKey(keyTranslation.ObjectType, subJob, autoLogicalKeyColumn, keyTranslation.EntityPk,
                        keyTranslation.LocalKey, keyTranslation.RemoteKey, objectKeyTranslation);
                }
            }
        }

        /// <summary>
        /// Finds rows of this sub-job's table whose Pk starts with the parent's local Pk and whose
        /// autological column still holds the local key, translates each, then repeats for deeper
        /// sub-jobs with the same prefix and column. The query expects descendant tables to have a
        /// column named like the top entity's autological key column.
        /// </summary>
        private void TranslateChildEntityFromAutologicalKey(string objectType, XmlParseJobTemplate xmlParseJob, string autoLogicalKeyColumn, string parentLocalEntityPk,
            string localKey, string remoteKey, bool objectKeyTranslation)
        {
            string sqlQuery = $"SELECT * FROM {xmlParseJob.TableName} WHERE Pk LIKE ?1 AND {autoLogicalKeyColumn} = ?2";
            // The '%' appended to the parent Pk makes LIKE match any Pk beginning with it; the key
            // column condition narrows this to rows that still hold the local key.
            IEnumerable<BaseClassInstances.TransactionalEntityInstance> entityInstances = _dataConnection.Query<BaseClassInstances.TransactionalEntityInstance>(sqlQuery, parentLocalEntityPk + "%", localKey);
            foreach (BaseClassInstances.TransactionalEntityInstance entityRecord in entityInstances)
            {
                TranslateEntityRecordFromAutologicalKey(entityRecord, objectType, xmlParseJob, autoLogicalKeyColumn, localKey, remoteKey, objectKeyTranslation);
            }

            if (xmlParseJob.SubJobs != null)
            {
                foreach (XmlParseJobTemplate subJob in xmlParseJob.SubJobs)
                {
                    // Deeper levels reuse the original parent Pk as prefix, not the child's Pk, so
                    // every descendant whose Pk begins with it is reached.
                    TranslateChildEntityFromAutologicalKey(objectType, subJob, autoLogicalKeyColumn, parentLocalEntityPk, localKey, remoteKey, objectKeyTranslation);
                }
            }
        }

        /// <summary>
        /// Same steps as for the top-level record, plus re-pointing pending key translations of
        /// this row to its new Pk. The new Pk is derived from the row's own Pk, so a child row
        /// keeps its extra segments and only the segment at the autological column's position in
        /// this sub-job's key list changes.
        /// </summary>
        private void TranslateEntityRecordFromAutologicalKey(BaseClassInstances.TransactionalEntityInstance entityRecord, string objectType, XmlParseJobTemplate xmlParseJob,
            string autoLogicalKeyColumn, string localKey, string remoteKey, bool objectKeyTranslation)
        {
            var newPk = TranslateEntityPk(xmlParseJob, autoLogicalKeyColumn, entityRecord.Pk, localKey, remoteKey);

            DeleteAnyDatedSameKeyRecord(objectType, xmlParseJob.TableName, autoLogicalKeyColumn, newPk, remoteKey);
            UpdateEntityRecordFromAutologicalKey(xmlParseJob.TableName, autoLogicalKeyColumn, entityRecord.Pk, localKey, remoteKey, newPk);
            if (HasHistoryTable(xmlParseJob.TableName))
            {
                UpdateEntityRecordFromAutologicalKey(xmlParseJob.TableName + _dataConnection.GetHistoryTablePostFix(), autoLogicalKeyColumn,
                    entityRecord.Pk, localKey, remoteKey, newPk);
            }

            TranslateEntityLocksFromAutologicalKey(objectType, xmlParseJob.TableName, entityRecord.Pk, newPk, objectKeyTranslation, remoteKey);
            TranslateEntityUpSyncQueueFromAutologicalKey(objectType, xmlParseJob.TableName, entityRecord.Pk, newPk, objectKeyTranslation, remoteKey);
            TranslateNonUpsyncedAutologicalKeyTranslationsFromAutologicalKey(objectType, xmlParseJob.TableName, entityRecord.Pk, newPk,
                objectKeyTranslation, remoteKey);
        }

        /// <summary>
        /// Updates Pk and the autological column together, matching on both local values; a row
        /// already translated matches nothing, so running the statement again has no effect.
        /// Failures are logged with the statement and all bindings and rethrown with the original
        /// exception as inner exception.
        /// </summary>
        private void UpdateEntityRecordFromAutologicalKey(string tableName, string autoLogicalKeyColumn, string localEntityPk, string localKey, 
            string remoteKey, string newEntityPk)
        {
            DataCommand dataCommand = new DataCommand(_dataConnection);
            dataCommand.CommandText = $"UPDATE {tableName} SET Pk = @newPkValue, {autoLogicalKeyColumn} = @remoteKey " +
                $"WHERE Pk = @localPkValue AND {autoLogicalKeyColumn} = @localKey";
            dataCommand.Bind("@localPkValue", localEntityPk);
            dataCommand.Bind("@localKey", localKey);
            dataCommand.Bind("@newPkValue", newEntityPk);
            dataCommand.Bind("@remoteKey", remoteKey);
            try
            {
                dataCommand.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
                string errorMessage = $"AUTOLOGICALKEYTRANSLATION: update query '{dataCommand.CommandText}' bindings: (@localPkValue={localEntityPk} " +
                        $"@localKey={localKey} @newPkValue={newEntityPk} @remoteKey={remoteKey}) of entity '{tableName}'";
                Logger.Error(errorMessage);
                throw new Exception(exception.Message + " " + errorMessage, exception);
            }
        }

        private void TranslateEntityLocksFromAutologicalKey(string objectType, string entityType, string localEntityPk, string newEntityPk, 
            bool objectKeyTranslation = false, string newObjectPk = null)
        {
            var lockIndicatorsSqlQuery = "SELECT * FROM LockIndicator WHERE ObjectType = ?1 AND EntityType = ?2 AND EntityPk = ?3";
            var lockIndicatorRecords = _dataConnection.Query<LockIndicator>(lockIndicatorsSqlQuery, objectType, entityType, localEntityPk);

            foreach (LockIndicator lockIndicator in lockIndicatorRecords)
            {
                DataCommand dataCommand = new DataCommand(_dataConnection);
                dataCommand.CommandText = $"UPDATE LockIndicator SET {(objectKeyTranslation ? "ObjectPk = @newObjectPk," : "")} " +
                    $"EntityPk = @newEntityPk " +
                    $" WHERE ObjectType = @objectType AND EntityType = @entityType AND EntityPk = @entityPk";
                dataCommand.Bind("@objectType", lockIndicator.ObjectType);
                dataCommand.Bind("@entityType", lockIndicator.EntityType);
                dataCommand.Bind("@entityPk", lockIndicator.EntityPk);
                if (objectKeyTranslation)
                {
                    dataCommand.Bind("@newObjectPk", newObjectPk);
                }
                dataCommand.Bind("@newEntityPk", newEntityPk);

                try
                {
                    dataCommand.ExecuteNonQuery();
                }
                catch (Exception exception)
                {
                    Logger.Error(exception);
                    string errorMessage = $"AUTOLOGICALKEYTRANSLATION: update lock query '{dataCommand.CommandText}' " +
                            $"bindings: ( @objectType={lockIndicator.ObjectType}" +
                            $" @entityType={lockIndicator.EntityType}" +
                            $" @entityPk={lockIndicator.EntityPk}" +
                            $"{(objectKeyTranslation ? " @newObjectPk=" + newObjectPk : "")}" +
                            $" @newEntityPk={newEntityPk}" +
                            $" ) of entity '{entityType}'";
                    Logger.Error(errorMessage);
                    throw new Exception(exception.Message + " " + errorMessage, exception);
                }
            }
        }

        /// <summary>
        /// Re-points up-sync queue entries the same way, but only those not yet done: entries whose
        /// TransportStatus is Success or whose RequeueStatus is Deleted keep the old Pk. COALESCE
        /// turns a null RequeueStatus into an empty string; without it the comparison would be
        /// unknown, NOT would stay unknown and such pending rows would be left out.
        /// </summary>
        private void TranslateEntityUpSyncQueueFromAutologicalKey(string objectType, string entityType, string localEntityPk, string newEntityPk,
            bool objectKeyTranslation = false, string newObjectPk = null)
        {
            var upSyncQueuesSqlQuery = $"SELECT * FROM UpSyncQueue WHERE ObjectName = ?1 AND Entity = ?2 AND EntityPk = ?3 " +
                $"AND NOT (TransportStatus = '{Utils.EnumToLnString(UpSyncTransportStatus.Success)}' OR COALESCE(RequeueStatus,'') = '{Utils.EnumToLnString(UpSyncRequeueStatus.Deleted) }') ";
            var upSyncQueueRecords = _dataConnection.Query<UpSyncQueue>(upSyncQueuesSqlQuery, objectType, entityType, localEntityPk);

            foreach (UpSyncQueue upSyncQueue in upSyncQueueRecords)
            {
                DataCommand dataCommand = new DataCommand(_dataConnection);
                // For the object itself the queue holds its key in PrimaryKeyValue, replaced along
                // with EntityPk; the update repeats the select's status filter so sent or deleted
                // entries stay untouched.
                dataCommand.CommandText = $"UPDATE UpSyncQueue SET {(objectKeyTranslation ? "PrimaryKeyValue = @newObjectPk," : "")} " +
                                          $"EntityPk = @newEntityPk " +
                                          $"WHERE ObjectName = @objectType AND Entity = @entityType AND EntityPk = @entityPk " +
                                          $"AND NOT (TransportStatus = '{Utils.EnumToLnString(UpSyncTransportStatus.Success)}' OR COALESCE(RequeueStatus,'') = '{Utils.EnumToLnString(UpSyncRequeueStatus.Deleted) }') ";
                dataCommand.Bind("@objectType", upSyncQueue.ObjectName);
                dataCommand.Bind("@entityType", upSyncQueue.Entity);
                dataCommand.Bind("@entityPk", upSyncQueue.EntityPk);
                if (objectKeyTranslation)
                {
                    dataCommand.Bind("@newObjectPk", newObjectPk);
                }
                dataCommand.Bind("@newEntityPk", newEntityPk);

                try
                {
                    dataCommand.ExecuteNonQuery();
                }
                catch (Exception exception)
                {
                    Logger.Error(exception);
                    string errorMessage = $"AUTOLOGICALKEYTRANSLATION: update up sync queue query '{dataCommand.CommandText}' " +
                               $"bindings: ( @objectType={upSyncQueue.ObjectName}" +
                               $" @entityType={upSyncQueue.Entity}" +
                               $" @entityPk={upSyncQueue.EntityPk}" +
                               $"{(objectKeyTranslation ? " @newObjectPk=" + newObjectPk : "")}" +
                               $" @newEntityPk={newEntityPk}" +
                               $" ) of entity '{entityType}'";
                    Logger.Error(errorMessage);
                    throw new Exception(exception.Message + " " + errorMessage, exception);
                }
            }
        }

        /// <summary>
        /// Re-points stored key translations that still wait for a remote key (RemoteKey null or
        /// empty) to the row's new Pk, so a later sync that supplies their remote key finds the row
        /// under its current Pk. Translations that already have a remote key are not changed here.
        /// </summary>
        private void TranslateNonUpsyncedAutologicalKeyTranslationsFromAutologicalKey(string objectType, string entityType, string localEntityPk, string newEntityPk,
            bool objectKeyTranslation = false, string newObjectPk = null)
        {
            var autoLogicalKeyTranslationSqlQuery = "SELECT * FROM AutoLogicalKeyTranslation " +
                "WHERE ObjectType = ?1 AND EntityType = ?2 AND EntityPk = ?3 AND (RemoteKey IS NULL OR RemoteKey = '')";
            var autoLogicalKeyTranslationsForEntity = _dataConnection.Query<AutoLogicalKeyTranslation>
                (autoLogicalKeyTranslationSqlQuery, objectType, entityType, localEntityPk);

            foreach (AutoLogicalKeyTranslation autoLogicalKeyTranslation in autoLogicalKeyTranslationsForEntity)
            {
                DataCommand dataCommand = new DataCommand(_dataConnection);
                dataCommand.CommandText = $"UPDATE AutoLogicalKeyTranslation SET " +
                                          $"{(objectKeyTranslation ? "ObjectPk = @newObjectPk," : "")} " +
                                          $"EntityPk = @newEntityPk " +
                                          $"WHERE ObjectType = @objectType AND EntityType = @entityType AND EntityPk = @entityPk AND " +
                                          $"(RemoteKey IS NULL OR RemoteKey = '')";
                dataCommand.Bind("@objectType", autoLogicalKeyTranslation.ObjectType);
                dataCommand.Bind("@entityType", autoLogicalKeyTranslation.EntityType);
                dataCommand.Bind("@entityPk", autoLogicalKeyTranslation.EntityPk);
                if (objectKeyTranslation)
                {
                    dataCommand.Bind("@newObjectPk", newObjectPk);
                }
                dataCommand.Bind("@newEntityPk", newEntityPk);
                try
                {
                    dataCommand.ExecuteNonQuery();
                }
                catch (Exception exception)
                {
                    Logger.Error(exception);
                    string errorMessage = $"AUTOLOGICALKEYTRANSLATION: update non upsynced autological key translations " +
                             $"query '{dataCommand.CommandText}' " +
                             $"bindings: ( @objectType={autoLogicalKeyTranslation.ObjectType}" +
                             $" @entityType={autoLogicalKeyTranslation.EntityType}" +
                             $" @entityPk={autoLogicalKeyTranslation.EntityPk}" +
                             $"{(objectKeyTranslation ? " @newObjectPk=" + newObjectPk : "")}" +
                             $" @newEntityPk={newEntityPk}" +
                             $") of entity '{entityType}'";
                    Logger.Error(errorMessage);
                    throw new Exception(exception.Message + " " + errorMessage, exception);
                }
            }
        }

        /// <summary>
        /// Splits the old Pk on Entity.PKS, replaces the segment at the autological column's
        /// position within AllPrimaryKeys and joins again. Example: segments A, L1, 7 with the
        /// column at index 1, local key L1 and remote key R9 give A, R9, 7. Throws when the column
        /// is not among the key fields or the segment there differs from the local key; a Pk with
        /// too few segments throws on the index access.
        /// </summary>
        private string TranslateEntityPk(XmlParseJobTemplate xmlParseJob, string autoLogicalKeyColumn, string entityPk, string localKey, string remoteKey)
        {
            string[] pkSegments = entityPk.Split(Entity.PKS);

            var index = xmlParseJob.AllPrimaryKeys.List.FindIndex(field => field.SqlName == autoLogicalKeyColumn);

            if (index == -1)
            {
                throw new Exception($"AUTOLOGICALKEYTRANSLATION: autological key column '{autoLogicalKeyColumn}' " +
                    $"not found in primarykey list of entity '{xmlParseJob.TableName}'");
            }

            if (pkSegments[index] != localKey)
            {
                throw new Exception($"AUTOLOGICALKEYTRANSLATION: '{autoLogicalKeyColumn}' primary key element does not match local key '{localKey}' " +
                    $"for entity '{xmlParseJob.TableName}'");
            }

            pkSegments[index] = remoteKey;
            return string.Join(Entity.PKS.ToString(), pkSegments);
        }

        /// <summary>
        /// Removes a row that already has the target Pk and remote key, together with its lock
        /// indicators, so the translated row can take that Pk; when no such row exists nothing is
        /// deleted. Only the entity table named by the caller is cleared.
        /// </summary>
        private void DeleteAnyDatedSameKeyRecord(string objectType, string entityType, string autoLogicalKeyColumn, string entityPk, string key)
        {
            string sqlQuery = $"SELECT * FROM {entityType} WHERE Pk = ?1 AND {autoLogicalKeyColumn} = ?2";
            var existingDatedEntityRecord = _dataConnection.Query<BaseClassInstances.TransactionalEntityInstance>(sqlQuery, entityPk, key).
                FirstOrDefault();

            if (existingDatedEntityRecord != null)
            {
                DataCommand dataCommand = new DataCommand(_dataConnection);
                dataCommand.CommandText = $"DELETE FROM {entityType} WHERE Pk = @entityPk AND {autoLogicalKeyColumn} = @key";

                dataCommand.Bind("@entityPk", entityPk);
                dataCommand.Bind("@key", key);

                try
                {
                    dataCommand.ExecuteNonQuery();
                }
                catch (Exception exception)
                {
                    Logger.Error(exception);
                    string errorMessage = $"AUTOLOGICALKEYTRANSLATION: delete duplicate existing record with remote key " +
                             $"query '{dataCommand.CommandText}' " +
                             $"bindings: ( @entityPk={entityPk}" +
                             $" @key={key}" +
                             $") of entity '{entityType}'";
                    Logger.Error(errorMessage);
                    throw new Exception(exception.Message + " " + errorMessage, exception);
                }

                // Lock indicators of the removed row carry the new Pk and would otherwise attach
                // to the translated row once it takes that Pk.
                dataCommand = new DataCommand(_dataConnection);
                dataCommand.CommandText = $"DELETE FROM LockIndicator WHERE ObjectType = @objectType " +
                    $"AND EntityType = @entityType AND EntityPk = @entityPk";

                dataCommand.Bind("@objectType", objectType);
                dataCommand.Bind("@entityType", entityType);
                dataCommand.Bind("@entityPk", entityPk);

                try
                {
                    dataCommand.ExecuteNonQuery();
                }
                catch (Exception exception)
                {
                    Logger.Error(exception);
                    string errorMessage = $"AUTOLOGICALKEYTRANSLATION: delete duplicate existing lock indicator with remote key " +
                             $"query '{dataCommand.CommandText}' " +
                             $"bindings: ( @objectType={objectType}" +
                             $" @entityType={entityType}" +
                             $" @entityPk={entityPk}" +
                             $") of entity '{entityType}'";
                    Logger.Error(errorMessage);
                    throw new Exception(exception.Message + " " + errorMessage, exception);
                }
            }
        }

        #region Entity methods
        /// <summary>
        /// Returns all descendant table names of a table, built once per table and then served from
        /// the cache; a table without sub-jobs yields an empty list.
        /// </summary>
        private List<string> GetChildEntityList(string tableName)
        {
            if (_childEntityListDict.ContainsKey(tableName))
            {
                return _childEntityListDict[tableName];
            }
            var result = new List<string>();

            GetChildEntitiesFromSubJobs(GetEntityParseJob(tableName), ref result);

            _childEntityListDict.Add(tableName, result);
            return result;
        }

        /// <summary>
        /// Depth-first walk adding each sub-job's table before its own descendants; e.g. Order with
        /// sub-job Line, which has Detail, yields Line, Detail.
        /// </summary>
        private void GetChildEntitiesFromSubJobs(XmlParseJobTemplate xmlParseJob, ref List<string> childEntities)
        {
            if (xmlParseJob.SubJobs != null)
            {
                foreach (XmlParseJobTemplate subEntity in xmlParseJob.SubJobs)
                {
                    childEntities.Add(subEntity.TableName);
                    GetChildEntitiesFromSubJobs(subEntity, ref childEntities);
                }
            }
        }

        /// <summary>
        /// Returns the tables from the root down to the table's direct parent, cached per table;
        /// the root and any table not in the tree both yield an empty list.
        /// </summary>
        private List<string> GetParentEntityList(string tableName)
        {
            if (_parentEntityListDict.ContainsKey(tableName))
            {
                return _parentEntityListDict[tableName];
            }
            var result = GetPathToEntityList(_xmlParseJob, tableName) ?? new List<string>();

            _parentEntityListDict.Add(tableName, result);
            return result;
        }

        /// <summary>
        /// Recursive search returning the parent tables leading to the table, or null when it is
        /// not below this job. Example: root Order, sub-job Line, below it Detail; searching
        /// Detail, Order recurses into Line, whose sub-job matches and returns [Line], and Order
        /// inserts itself to give [Order, Line].
        /// </summary>
        private List<string> GetPathToEntityList(XmlParseJobTemplate xmlParseJob, string tableName)
        {
            if (xmlParseJob.SubJobs == null)
            {
                return null;
            }
            foreach (XmlParseJobTemplate subEntity in xmlParseJob.SubJobs)
            {
                if (subEntity.TableName == tableName)
                {
                    return new List<string> { xmlParseJob.TableName };
                }

                var path = GetPathToEntityList(subEntity, tableName);
                if (path != null)
                {
                    path.Insert(0, xmlParseJob.TableName);
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks for a table named by adding the connection's history postfix, querying the
        /// database once per table name; a history table created later is not seen by this worker.
        /// </summary>
        private bool HasHistoryTable(string tableName)
        {
            if (_hasHistoryTableDict.ContainsKey(tableName))
            {
                return _hasHistoryTableDict[tableName];
            }

            var hasHistoryTable = _dataConnection.TableExists(tableName + _dataConnection.GetHistoryTablePostFix());

            _hasHistoryTableDict.Add(tableName, hasHistoryTable);

            return hasHistoryTable;
        }

        /// <summary>
        /// Breadth-first search of the parse-job tree by table name, level by level, returning the
        /// first match or null; the root check answers the root without building the queue.
        /// </summary>
        private XmlParseJobTemplate GetEntityParseJob(string tableName)
        {
            if (_xmlParseJob.TableName == tableName)
            {
                return _xmlParseJob;
            }

            var entityQueue = new List<XmlParseJobTemplate>();
            entityQueue.Add(_xmlParseJob);
            while (entityQueue.Count > 0)
            {
                var result = new List<XmlParseJobTemplate>();
                foreach (XmlParseJobTemplate entityNode in entityQueue)
                {
                    if (entityNode.TableName == tableName)
                    {
                        return entityNode;
                    }
                    if (entityNode.SubJobs != null)
                    {
                        result.AddRange(entityNode.SubJobs);
                    }
                }
                entityQueue = result;
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Public entry for translating one record from a key translation; when the table is not in
        /// this worker's tree the template comes from XmlParseJobTemplate.GetTemplateForTable. The
        /// object Pk is never replaced here because objectKeyTranslation is passed as false.
        /// </summary>
        public void TranslateEntityRecordFromAutologicalKey(BaseClassInstances.TransactionalEntityInstance entityRecord, string objectType, string entityType,
            string autoLogicalKeyColumn, AutoLogicalKeyTranslation autoLogicalKey)
        {
            TranslateEntityRecordFromAutologicalKey(entityRecord, objectType, GetEntityParseJob(entityType) ?? XmlParseJobTemplate.GetTemplateForTable(entityType), autoLogicalKeyColumn,
                autoLogicalKey.LocalKey, autoLogicalKey.RemoteKey, false);
        }


        /// <summary>
        /// Public entry that rewrites only the autological column: the record's current Pk is
        /// passed as both old and new Pk, so Pk stays the same.
        /// </summary>
        public void UpdateEntityRecordFromAutologicalKey(BaseClassInstances.TransactionalEntityInstance entityRecord, string entityType,
            string autoLogicalKeyColumn, AutoLogicalKeyTranslation autoLogicalKey)
        {
            UpdateEntityRecordFromAutologicalKey(entityType, autoLogicalKeyColumn, entityRecord.Pk, autoLogicalKey.LocalKey, autoLogicalKey.RemoteKey, entityRecord.Pk);
        }
    }
}
