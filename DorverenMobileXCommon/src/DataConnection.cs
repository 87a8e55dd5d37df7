/*
 * Wraps one sqlite-net SQLiteConnection and builds the app's entity persistence on top of it. It
 * handles plain reads and writes. It also handles change-tracked writes that record history, a
 * lock marker and an up-sync queue entry carrying XML of the changed fields. Deletes either queue
 * a delete for the back office or undo local state, and there is table maintenance besides. The
 * Write<T, H> overloads all reach the one taking an int transaction id, which does the storing;
 * the outer overloads stamp change times, merge dirty-field lists and open a sync transaction
 * first. Transactions can run in batch mode, where TryWrite and TryNext count items against a
 * threshold and commit then reopen once it is reached.
 */
using Newtonsoft.Json;
using Serilog;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using System.Linq.Expressions;

namespace Dorveren.MobileX.Common
{
   /// <summary>
   /// Owns its SQLiteConnection for its whole life; Close or Dispose closes it, and only Query and
   /// RunInTransaction look at the open flag before touching it.
   /// </summary>
   public class DataConnection : IDataConnection
   {
      public class ColumnInfo
      {
         //{"cid":1,"name":"Status","type":"integer","notnull":0,"dflt_value":"0","pk":0}
         [ColumnAttribute("name")]
         public string Name { get; set; }
         [ColumnAttribute("type")]
         public string ColumnType { get; set; }
         [IgnoreAttribute]
         public string SystemType { get; set; }
         public int NotNull { get; set; }

         public override string ToString()
         {
            return Name;
         }
      }
      #region class member

      /// <summary>
      /// Set in the constructor and cleared by Close; Dispose uses it so a connection already
      /// closed is not closed twice.
      /// </summary>
      private bool _open;

      private readonly SQLiteConnection _sqlLiteConnection;
      public const string TEMP_TABLE_POSTFIX = "_TEMP";
      public const string HISTORY_TABLE_POSTFIX = "_History";

      #endregion // class member

      // For creating this per transaction.
      public DataConnection(string databasePath, bool storeDateTimeAsTicks = true, bool fullMutex = false)
      {
         // ReadWrite together with Create opens the file and creates it when it does not exist
         // yet.
         SQLiteOpenFlags flags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create;
         if (fullMutex)
         {
            // FullMutex asks SQLite to serialize access to this connection across threads.
            flags = flags | SQLiteOpenFlags.FullMutex;
         }
         _sqlLiteConnection = new SQLiteConnection(databasePath, flags, storeDateTimeAsTicks);
         _open = true;
         // A locked database is retried for up to 30 seconds before a statement fails with a busy
         // error.
         _sqlLiteConnection.BusyTimeout = new TimeSpan(0, 0, 30);
         FirstDocumentRetrieval = true;
      }

      // UserData Retrieval
      public List<T> Query<T>(string query, params object[] args) where T : Model, new()
      {
         List<T> result = new List<T>();
         // A closed connection yields an empty list instead of running the query.
         if (IsOpen())
         {
            result = _sqlLiteConnection.Query<T>(query, args);
            // Rows coming from the database are marked Read so later writes can tell them apart
            // from freshly created entities.
            foreach (T resultItem in result)
            {
               resultItem.EntityState = EntityState.Read;
            }
         }
         return result;
      }

      public T ExecuteScalar<T>(string query, params object[] args) where T : new()
      {
         // Runs even after Close, since there is no open check here.
         return _sqlLiteConnection.ExecuteScalar<T>(query, args);
      }


      // UserData Mutation

      public T CreateEntity<T>() where T : Entity, new()
      {
         return new T();
      }

      public T CreateEntity<T, R>() where T : Entity, new()
           where R : Entity, new()
      {
         return new T();
      }

      public int Insert(object obj)
      {
         // Plain insert: a row whose primary key already exists makes the call fail, unlike
         // WriteObject.
         return _sqlLiteConnection.Insert(obj);
      }

      public TableQuery<T> Read<T>() where T : new()
      {
         return _sqlLiteConnection.Table<T>();
      }

      public T Read<T>(int id) where T : Entity, new()
      {
         // Find returns null when no row has this key, and only a found entity gets its state set.
         T entity = _sqlLiteConnection.Find<T>(id);
         if (entity != null)
            entity.EntityState = EntityState.Read;
         return entity;
      }

      public T Read<T>(string pk) where T : Entity, new()
      {
         T entity = _sqlLiteConnection.Find<T>(pk);
         if (entity != null)
            entity.EntityState = EntityState.Read;
         return entity;
      }

      public R Read<T, R>(string pk) where T : Entity, new()
           where R : Entity, new()
      {
         R result = new R();
         // R is built up front, so a missing row still gives back an empty R with its default
         // state rather than null.
         T entity = _sqlLiteConnection.Find<T>(pk);
         if (entity != null)
         {
            // Fill copies the found T's data into R, and only then is R marked Read.
            result.Fill(entity);
            result.EntityState = EntityState.Read;
         }
         return result;
      }

      public int WriteObject(object obj)
      {
         // Insert or replace by primary key, with no history, lock or sync bookkeeping.
         return _sqlLiteConnection.InsertOrReplace(obj);
      }

      public WriteResult Write<T, H>(T changedData, string objectIdentificationText, string entityPathIdentificationText = null, WriteAction writeAction = WriteAction.Default, bool updateUpSyncQueue = true, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false, bool mustWriteLock = true,
         Func<IDataConnection, T, XmlParseJobTemplate, XDocument> customXmlDocumentProcessor = null, string processsingFlags = null, bool clearLocalChangeTime = false)
           where T : SubmittableEntity, new()
           where H : UpdatableEntity, IHistory, new()
      {
         // Forwards with a null entityIdentificationText so the next overload can derive a
         // readable identifier when queueing is on.
         return Write<T, H>(changedData,
                 objectIdentificationText,
                 entityPathIdentificationText,
                 null,
                 writeAction,
                 updateUpSyncQueue,
                 autoUpdateLocalChangeTime: autoUpdateLocalChangeTime,
                 clearDirtyFields: clearDirtyFields,
                 mustWriteLock: mustWriteLock,
                 customXmlDocumentProcessor: customXmlDocumentProcessor,
                 processsingFlags: processsingFlags,
                 clearLocalChangeTime: clearLocalChangeTime);
      }

      public WriteResult Write<T, H>(T changedData, string objectIdentificationText, string entityPathIdentificationText,
                                     string entityIdentificationText,
                                     WriteAction writeAction = WriteAction.Default,
                                     bool updateUpSyncQueue = true, int? parentUpSyncQueueId = null, int? transactionId = null,
                                     bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false, bool mustWriteLock = true,
                                     Func<IDataConnection, T, XmlParseJobTemplate, XDocument> customXmlDocumentProcessor = null,
                                     string processsingFlags = null,
                                     bool clearLocalChangeTime = false)
           where T : SubmittableEntity, new()
           where H : UpdatableEntity, IHistory, new()
      {
         // clearLocalChangeTime is applied after this, so passing both flags ends with a null
         // LocalChangeTime.
         if (autoUpdateLocalChangeTime)
         {
            changedData.LocalChangeTime = DateTimeUtils.GetUtcNow();
         }

         if (clearLocalChangeTime)
         {
            changedData.LocalChangeTime = null;
         }

         // Without a queue entry there is nothing to attach as a child, so a passed parent id is
         // dropped.
         if (!updateUpSyncQueue)
            parentUpSyncQueueId = null;

         // An explicit Insert or Update overrides the bag state; Default keeps what the entity
         // already has, and that state later decides full versus dirty XML and Create versus
         // Update.
         if (writeAction == WriteAction.Insert)
         {
            changedData.PropertyBag.PropertyBagState = EntityState.New; // Insert and History is managed via the PropertyBagState now, please don't remove this line
         }
         else if (writeAction == WriteAction.Update)
         {
            changedData.PropertyBag.PropertyBagState = EntityState.Read;
         }

         // Each write that queues without a caller-supplied transaction gets its own new sync
         // transaction through the app-wide connection; without queueing the id stays null and 0
         // is passed on.
         if (updateUpSyncQueue && !transactionId.HasValue)
         {
            transactionId = SyncTransaction.CreateNewTransaction(CommonAppCore.DataConnection, "", "");
         }

         // Preserving the fields which have been changed in the past which allows the entity to be partially send to DownSync

         bool isNew = changedData.PropertyBag.PropertyBagState == EntityState.New;
         var dirtyFields = new Dictionary<string, string>();

         if (!string.IsNullOrEmpty(changedData.DirtyFields))
         {
            // A stored value such as "Name;Status" becomes a dictionary keyed by field name; a
            // name repeated in the stored string would make ToDictionary throw.
            dirtyFields = changedData.DirtyFields.Split(';').ToDictionary(x => x);
         }

         // Forced-dirty properties count too, so a field can be sent even when its value did not
         // change.
         foreach (var prop in changedData.PropertyBag.Properties.Where(x => x.Value.IsDirty() || x.Value.IsForcedDirty))
         {
            dirtyFields[prop.Value.Name] = prop.Value.Name;
         }

         // E.g. stored "Name;Status" plus dirty Status and Amount gives a string holding Name,
         // Status and Amount once each.
         changedData.DirtyFields = string.Join(";", dirtyFields.Values.ToArray());

         if (changedData.PropertyBag.PropertyBagState != EntityState.New && changedData.DirtyFields != null)
         {
            // For an existing entity, every field named in the merged list is marked dirty again,
            // so the dirty XML also carries fields changed in earlier writes that were not sent
            // yet.
            changedData.PropertyBag.SetDirty(changedData.DirtyFields.Split(';').ToList());
         }

         if (string.IsNullOrEmpty(entityIdentificationText) && updateUpSyncQueue)
            entityIdentificationText = changedData.GetReadableIdentifier(this);

         // Only the stored string is cleared; the bag was already marked above, so this write
         // still sends those fields.
         if (clearDirtyFields)
         {
            changedData.DirtyFields = null;
         }

         // isNew lands in the forceHistoryUpdate position, which bypasses the nothing-to-write
         // check and selects full XML over dirty XML.
         return Write<T, H>(changedData, transactionId.GetValueOrDefault(), objectIdentificationText, entityPathIdentificationText, entityIdentificationText, updateUpSyncQueue, parentUpSyncQueueId, isNew, changedData.LocalChangeTime, mustWriteLock, customXmlDocumentProcessor, processsingFlags);
      }

      public WriteResult Write<T, H>(T changedData, string objectIdentificationText, string entityPathIdentificationText, string entityIdentificationText,
      bool updateUpSyncQueue = true, int? parentUpSyncQueueId = null, bool forceHistoryUpdate = false,
      DateTime? localChangeTime = null, bool mustWriteLock = true,
      Func<IDataConnection, T, XmlParseJobTemplate, XDocument> customXmlDocumentProcessor = null)
         where T : TransactionalEntity, new()
         where H : UpdatableEntity, IHistory, new()
      {
         int transactionId = 0;

         // Without queueing the transaction id stays 0 and no sync transaction is created.
         if (updateUpSyncQueue)
         {
            transactionId = SyncTransaction.CreateNewTransaction(CommonAppCore.DataConnection, "", "");
         }

         return Write<T, H>(changedData, transactionId, objectIdentificationText, entityPathIdentificationText, entityIdentificationText, updateUpSyncQueue, parentUpSyncQueueId, forceHistoryUpdate, localChangeTime, mustWriteLock, customXmlDocumentProcessor);
      }


      public WriteResult Write<T, H>(T changedData, int transactionId, string objectIdentificationText, string entityPathIdentificationText, string entityIdentificationText,
      bool updateUpSyncQueue = true, int? parentUpSyncQueueId = null, bool forceHistoryUpdate = false,
      DateTime? localChangeTime = null, bool mustWriteLock = true,
      Func<IDataConnection, T, XmlParseJobTemplate, XDocument> customXmlDocumentProcessor = null, string processsingFlags = null)
         where T : TransactionalEntity, new()
         where H : UpdatableEntity, IHistory, new()
      {
         WriteResult result = new WriteResult();
         // A clean entity is neither stored nor given history, lock or queue entries, unless the
         // caller forces it.
         if (!changedData.IsDirty() && !forceHistoryUpdate)
         {
            result.WriteState = WriteState.NothingToWrite;
            return result;
         }

         int upSyncQueueId = 0;

         // The lock marker is keyed by the owning object's type and key plus this entity's type
         // name and Pk.
         if (mustWriteLock)
         {
            //only insert a "locking" object when needed
            LockIndicator.UniqueInsert(this, changedData.GetObjectType(), changedData.GetObjectPk(), typeof(T).Name, changedData.Pk);
         }

         // History is recorded even when no queue entry is made, and before the row below is
         // overwritten.
         WriteResult historyResult = History.UniqueInsert<T, H>(this, changedData, HistoryAction.Unknown);

         XDocument xmlData = null;

         if (updateUpSyncQueue)
         {
            var parseJobTemplate = CommonAppCore.TableTemplateDictionary[typeof(T).Name];
            if (parseJobTemplate != null)
            {
               // Choice of payload: a caller's processor wins, then the full document when forced,
               // otherwise only the dirty fields.
               if (customXmlDocumentProcessor != null)
               {
                  xmlData = customXmlDocumentProcessor(this, changedData, parseJobTemplate);
               }
               else if (forceHistoryUpdate)
               {
                  xmlData = changedData.Xml(parseJobTemplate);
               }
               else
               {
                  xmlData = changedData.DirtyXml(parseJobTemplate);
               }

               string pk = "";

               // If the Pk getter throws, the queue entry gets an empty entity Pk instead of the
               // write failing here.
               try
               {
                  pk = changedData.Pk;
               }
               catch { }

               // When no XML was produced, no queue entry is created, UpSyncQueueId is left as it
               // was, and the row is still stored below.
               if (xmlData != null)
               {
                  // Only an auto logical key is reported; its XML name tells the back office which
                  // attribute carries the locally generated key.
                  var keyField = parseJobTemplate.PrimaryKeys.List.FirstOrDefault(x => x.KeyFieldType == Field.KeyType.AutoLogicalKey);

                  string keyAttribute = keyField == null ? "" : keyField.XmlName;

                  // Create here needs both a root table and a New entity, whereas the next value
                  // depends only on the property bag state.
                  SyncType entitySyncType = (parseJobTemplate.IsRootTable && changedData.EntityState == EntityState.New) ? SyncType.Create : SyncType.Update;

                  SyncType syncType = (changedData.PropertyBag.PropertyBagState == EntityState.New ? SyncType.Create : SyncType.Update);

                  // Positions matter: the bag-derived syncType fills the parameter named
                  // entitySyncType and the root-table entitySyncType fills the one named syncType.
                  upSyncQueueId = UpdateUpSyncQueue(xmlData, typeof(T).Name, entityPathIdentificationText, entityIdentificationText, transactionId,
                      changedData.GetObjectType(), changedData.GetObjectPk(), objectIdentificationText, changedData.GetEntityKey(), syncType, keyAttribute, changedData.State, historyResult.Id,
                      CommandStatus.Complete, localChangeTime, pk, changedData.UpSyncPreProcessingMethod, entitySyncType, processsingFlags: processsingFlags, parentId: parentUpSyncQueueId);

                  changedData.UpSyncQueueId = upSyncQueueId;
               }
            }

         }

         // Passing typeof(T) stores the row in T's table even when the runtime object is a
         // subclass.
         _sqlLiteConnection.InsertOrReplace(changedData, typeof(T));
         // Called only after the row is stored, so if InsertOrReplace throws, the entity's change
         // tracking stays as it was.
         changedData.UpdateOriginalValues();
         result.WriteState = WriteState.Written;
         result.Pk = changedData.Pk;
         result.HistoryId = historyResult.Id;
         return result;
      }

      /// <summary>
      /// Special write function for adding a record without an update on the upSyncQueue
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="changedData"></param>
      /// <returns></returns>
      public string Write<T>(T changedData, Type changedType = null) where T : TransactionalEntity
      {

         // Without any dirty field nothing is written and null is returned instead of a Pk.
         if (!changedData.IsDirty())
         {
            return null;
         }
         Dictionary<string, string> dirtyFields = new Dictionary<string, string>();
         if (!String.IsNullOrEmpty(changedData.DirtyFields))
         {
            dirtyFields = changedData.DirtyFields.Split(';')
                .ToDictionary(x => x);
         }

         // Unlike the queued write, forced-dirty properties are not added here.
         foreach (KeyValuePair<string, Property> prop in changedData.PropertyBag.Properties.Where(x => x.Value.IsDirty()))
         {
            dirtyFields[prop.Value.Name] = prop.Value.Name;
         }

         changedData.DirtyFields = string.Join(";", dirtyFields.Values.ToArray());


         //only insert a "locking" object when needed
         LockIndicator.UniqueInsert(this, changedData.GetObjectType(), changedData.GetObjectPk(), typeof(T).Name, changedData.Pk);

         // changedType lets the same object be stored through another mapped type, which picks the
         // target table.
         if (changedType == null)
            _sqlLiteConnection.InsertOrReplace(changedData, typeof(T));
         else
            _sqlLiteConnection.InsertOrReplace(changedData, changedType);

         changedData.UpdateOriginalValues();

         return changedData.Pk;
      }

      public int Write<T>(T changedData) where T : UpdatableEntity
      {
         // -1 is returned both here and when Id is still null after the write.
         if (!changedData.IsDirty())
         {
            return -1;
         }

         // Same dirty-field merge as the queued writes, but with no lock, history or queue entry.
         Dictionary<string, string> dirtyFields = new Dictionary<string, string>();
         if (!String.IsNullOrEmpty(changedData.DirtyFields))
         {
            dirtyFields = changedData.DirtyFields.Split(';')
                .ToDictionary(x => x);
         }

         foreach (KeyValuePair<string, Property> prop in changedData.PropertyBag.Properties.Where(x => x.Value.IsDirty()))
         {
            dirtyFields[prop.Value.Name] = prop.Value.Name;
         }

         changedData.DirtyFields = string.Join(";", dirtyFields.Values.ToArray());

         _sqlLiteConnection.InsertOrReplace(changedData, typeof(T));
         changedData.UpdateOriginalValues();
         return changedData.Id ?? -1;
      }

      /// <summary>
      ///  När vi vet att vi skapa ett _Helt_ nytt objekt
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <typeparam name="H"></typeparam>
      /// <param name="changedData"></param>
      /// <param name="objectIdentificationText"></param>
      /// <param name="entityPathIdentificationText"></param>
      /// <param name="writeAction"></param>
      /// <param name="updateUpSyncQueue"></param>
      /// <param name="isAutoLogicalKeyUsed"></param>
      /// <param name="autoUpdateLocalChangeTime"></param>
      /// <param name="mustWriteLock"></param>
      /// <returns></returns>
      public WriteResult Insert<T, H>(T changedData, string objectIdentificationText, string entityPathIdentificationText = null,
          WriteAction writeAction = WriteAction.Default,
          bool updateUpSyncQueue = false, bool isAutoLogicalKeyUsed = true, bool autoUpdateLocalChangeTime = true, bool mustWriteLock = true)
         where T : SubmittableEntity, new()
         where H : UpdatableEntity, IHistory, new()
      {
         // The queue flag defaults to false here, while Write defaults it to true.
         WriteResult result = Write<T, H>(changedData,
             objectIdentificationText,
             entityPathIdentificationText,
             writeAction: writeAction,
             updateUpSyncQueue: updateUpSyncQueue,
             autoUpdateLocalChangeTime: autoUpdateLocalChangeTime,
             mustWriteLock: mustWriteLock);

         // After a successful write the entity key is recorded as in use, so later syncs can
         // translate it to the entity's Pk.
         if (result.IsSuccessful && isAutoLogicalKeyUsed)
         {
            AutoLogicalKeyTranslation.Use(this, changedData.GetEntityKey(), changedData.GetObjectType(), changedData.GetObjectPk(), typeof(T).Name, changedData.Pk);
         }

         return result;
      }

      public int DeleteLocal<T>(string localPk) where T : Entity
      {
         return _sqlLiteConnection.Delete<T>(localPk);
      }

      public int Delete<T>(int id) where T : Entity
      {
         return _sqlLiteConnection.Delete<T>(id);
      }

      public int DeleteObject(object objectToDelete)
      {
         return _sqlLiteConnection.Delete(objectToDelete);
      }

      public DeleteResult Delete<T, H>(string primaryKey, T entity = null)
          where T : TransactionalEntity, new()
          where H : UpdatableEntity, IHistory, new()
      {
         // Without an entity no history row is written, only the row is removed.
         if (entity != null)
         {
            History.UniqueInsert<T, H>(this, entity, HistoryAction.Delete);
         }
         DeleteResult result = new DeleteResult();
         // DeleteState becomes Deleted only when a row was actually removed; otherwise it keeps
         // DeleteResult's initial value.
         if (_sqlLiteConnection.Delete<T>(primaryKey) > 0)
         {
            result.DeleteState = DeleteState.Deleted;
         }
         return result;
      }

      /// @createUpSyncQueue@ should always be "false" when the updates have already been merged into the system. If "false", then - in this function - "isRootEntity" has no function.
      ///
      /// @param whether the changed objet needs to be added to the upSyncQueue for back-office processing@
      /// @param whether a changed object is the root object in its class, by which code can decide to create a delete xml doc against the root pk instead of the less robust entity pk@
      public DeleteResult Delete<T, H>(string entityType, string entityPk, string objectName, string primaryKeyValue, string objectIdentificationText = null, string entityPathIdentificationText = null, string entityIdentificationText = null,
          bool createUpSyncQueue = false, bool isRootEntity = false)
          where T : TransactionalEntity, new()
          where H : UpdatableEntity, IHistory, new()
      {
         DeleteResult result = new DeleteResult();
         // Queued path: the delete XML is built from the stored row, so the row must be read
         // before it is deleted.
         if (createUpSyncQueue)
         {
            // When the row is not found, nothing is queued or deleted and the empty result is
            // returned.
            var entity = Read<T>(entityPk);
            if (entity != null)
            {
               // A root entity sends the delete against its own Pk; otherwise the owning object's
               // key is used.
               if (isRootEntity)
                  CreateDelete<T, H>(entity, entityType, objectName, entityPk, objectIdentificationText, entityPathIdentificationText, entityIdentificationText);
               else
                  CreateDelete<T, H>(entity, entityType, objectName, primaryKeyValue, objectIdentificationText, entityPathIdentificationText, entityIdentificationText);

               result = Delete<T, H>(entityPk, entity);

               // The lock is written after the delete so the object stays marked as locally
               // changed until the queued delete is processed.
               LockIndicator.UniqueInsert(this, objectName, primaryKeyValue, entityType, entityPk);
            }
         }
         else
         {
            // Local path: the change is undone on the device without anything being sent.
            result = Delete<T, H>(entityPk, null);
            if (result.IsSuccessful)
            {
               //Important: these operations are posted locally only
               AutoLogicalKeyTranslation.DeleteByEntity(this, entityType, entityPk);
               // Pending translations and queue entries for this entity are removed so no earlier
               // change is sent after the row is gone.
               UpSyncQueue.DeleteByEntity(this, entityType, entityPk);

               // Only a locked object has local changes that need undoing from the server copy or
               // from history.
               if (LockIndicator.IsLocked(objectName, primaryKeyValue))
               {
                  LockIndicator.DeleteByEntity(this, entityType, entityPk);

                  // A positive count means a cached server copy exists and is marked for parsing
                  // again, so history is dropped and a manual parse of that object is requested to
                  // rebuild it.
                  var rowCount = DownSyncCache.UpdateStatusOfLastCachedObjectKey(CommonAppCore.DataConnection, objectName, primaryKeyValue, DownSyncCache.Status.ToProcess);
                  if (rowCount > 0)
                  {
                     DeleteHistory<T, H>(entityPk);
                     CommonAppCore.EventBus.Publish(new StartSpecificManualSyncAsyncCommand(this, null, SyncAction.Parse, objectName, primaryKeyValue));
                  }
                  else
                  {
                     // Without a cached copy, the row is restored from its own history instead.
                     RevertEntity(entityType, entityPk);
                  }
               }

            }
         }

         return result;
      }

      private DeleteResult DeleteHistory<T, H>(string primaryKey)
          where T : TransactionalEntity, new()
          where H : UpdatableEntity, IHistory, new()
      {
         // for reference (not used here but in postback queue processing) http://stackoverflow.com/questions/700262/cant-truncate-table-because-it-is-being-referenced-by-a-foreign-key-constraint
         string sql = string.Format("DELETE FROM {0} WHERE Pk = @pk", typeof(T).Name + "_" + typeof(H).Name);
         var cmd = new DataCommand(this, sql);
         cmd.Bind("@pk", primaryKey);
         var deleteCount = cmd.ExecuteNonQuery();
         // NotDeleted when no history row matched the key.
         return new DeleteResult { DeleteState = deleteCount == 0 ? DeleteState.NotDeleted : DeleteState.Deleted };
      }

      public int CreateDelete<T, H>(T objectToDelete, string objectName, string primaryKeyValue, string objectIdentificationText, string entityPathIdentificationText, string entityIdentificationText, DateTime? localChangeTime = null)
          where T : TransactionalEntity
          where H : UpdatableEntity, new()
      {
         // Entity name defaults to T's type name, which must also be a key of the template
         // dictionary.
         string entityName = typeof(T).Name;
         return CreateDelete<T, H>(objectToDelete, entityName, objectName, primaryKeyValue, objectIdentificationText, entityPathIdentificationText, entityIdentificationText, localChangeTime);
      }

      public int CreateDelete<T, H>(T objectToDelete, string entityName, string objectName, string primaryKeyValue, string objectIdentificationText, string entityPathIdentificationText, string entityIdentificationText, DateTime? localChangeTime = null)
          where T : TransactionalEntity
          where H : UpdatableEntity, new()
      {
         XDocument deleteData;
         // The template is looked up by entity name and is used without a null check.
         var parseJobTemplate = CommonAppCore.TableTemplateDictionary[entityName];

         deleteData = objectToDelete.DeleteXml(parseJobTemplate);

         var keyField = parseJobTemplate.PrimaryKeys.List.FirstOrDefault(x => x.KeyFieldType == Field.KeyType.AutoLogicalKey);

         string keyAttribute = keyField == null ? "" : keyField.XmlName;

         // Delete only for root tables; for child tables the parent object receives an update.
         SyncType entitySyncType = parseJobTemplate.IsRootTable ? SyncType.Delete : SyncType.Update;

         // Each delete gets its own new sync transaction and history id 0; SyncType.Delete fills
         // entitySyncType and the root-based value fills syncType.
         int upSyncQueueId = UpdateUpSyncQueue(deleteData, entityName, entityPathIdentificationText, entityIdentificationText,
                 SyncTransaction.CreateNewTransaction(CommonAppCore.DataConnection, "", ""), objectName, primaryKeyValue, objectIdentificationText,
                 objectToDelete.GetEntityKey(), SyncType.Delete, keyAttribute, objectToDelete.State, 0, CommandStatus.Complete, localChangeTime, objectToDelete.Pk, null, entitySyncType);

         // Published without waiting, so subscribers learn about the new queue entry after this
         // method returns.
         CommonAppCore.EventBus.PublishAsync(new SyncLocked(new UpSyncQueue(), true));

         return upSyncQueueId;
      }

      /// <summary>
      /// Deletes all entities
      ///	Returns
      ///		#"# of deleted rows
      ///		ERROR/EXCEPTION: will be thrown on some levels
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <returns></returns>
      public int DeleteAll<T>() where T : Entity
      {
         // Returns the number of rows sqlite-net removed from T's table.
         return _sqlLiteConnection.DeleteAll<T>();
      }

      public int UpdateUpSyncQueue(XDocument dirtyXml, string entityName, string entityPathIdentificationText, string entityIdentificationText, int transactionId, string objectName, string primaryKeyValue, string objectIdentificationText, string entityKey,
         SyncType entitySyncType, string keyAttribute, UpdatableEntityState state, int historyId, CommandStatus status = CommandStatus.Complete, DateTime? localChangeTime = null, string entityPk = null, string preProcFields = null, SyncType syncType = SyncType.Update, string processsingFlags = null, int? parentId = null)
      {
         UpSyncQueue syncQueue = new UpSyncQueue();
         syncQueue.EntityState = EntityState.New;
         // A missing change time is replaced by the current UTC time.
         syncQueue.LocalChangeTime = localChangeTime == null ? DateTimeUtils.GetUtcNow() : (DateTime)localChangeTime;
         syncQueue.ObjectName = objectName;
         syncQueue.TransactionId = transactionId;
         syncQueue.PrimaryKeyValue = primaryKeyValue;
         syncQueue.ObjectIdentificationText = objectIdentificationText;
         syncQueue.Entity = entityName;
         syncQueue.EntityPk = entityPk;
         syncQueue.EntityPathIdentificationText = entityPathIdentificationText;
         syncQueue.EntityIdentificationText = entityIdentificationText;
         syncQueue.EntitySyncType = entitySyncType;
         syncQueue.RecordDate = DateTimeUtils.GetUtcNow();
         syncQueue.HistoryId = historyId;
         // dirtyXml must not be null: its serialized text is the payload of the entry.
         syncQueue.Data = dirtyXml.ToString();
         syncQueue.PreProcessingFields = preProcFields;
         syncQueue.StatusEnum = status;
         syncQueue.UpdatableEntityState = state;
         syncQueue.SyncType = syncType;
         syncQueue.ProcessFlags = processsingFlags;
         syncQueue.ParentId = parentId;

         // Entity key and key attribute are only needed to match a locally created key later, so
         // they are left empty for other states.
         if (state == UpdatableEntityState.New)
         {
            syncQueue.EntityKey = entityKey;
            syncQueue.KeyAttribute = keyAttribute;
         }

         // Each call shown here passes Complete, so their entries keep the default transport
         // status.
         if (status != CommandStatus.Complete)
         {
            syncQueue.TransportStatus = UpSyncTransportStatus.Waiting;
         }

         _sqlLiteConnection.Insert(syncQueue);
         // Insert fills the auto-increment Id, and that value is returned to link entities and
         // child entries to this entry.
         return syncQueue.Id.Value;
      }

      public void RevertEntity(string entityType, string entityPk)
      {
         IDataConnection connection = this;

         // Empty type or key makes this a no-op.
         if (string.IsNullOrEmpty(entityType) || string.IsNullOrEmpty(entityPk))
            return;

         // Identifying info for the current row and for its history; both are null when no such
         // record exists.
         var eii = BaseClassInstances.GetEntityIdentifyingInfo(connection, entityType, entityPk);
         var ehi = BaseClassInstances.GetEntityHistoryIdentifyingInfo(connection, entityType, entityPk);

         // If no history is found this is the wrong entity to revert!
         if (ehi == null)
            return;

         // A New history action means the entity was created locally, so undoing it removes the
         // row and restores nothing.
         if (ehi.Action == HistoryAction.New)
         {
            // del entity
            if (eii != null)
            {
               string sql = string.Format("DELETE FROM {0} WHERE Pk = @entityPk", entityType);
               var cmd = new DataCommand(connection, sql);
               cmd.Bind("@entityPk", entityPk);
               cmd.ExecuteNonQuery();
            }
         }
         else if (ehi.Action == HistoryAction.Update && eii != null)
         {
            // del entity
            string s = string.Format("DELETE FROM {0} WHERE Pk = @entityPk", entityType);
            var c = new DataCommand(connection, s);
            c.Bind("@entityPk", entityPk);
            c.ExecuteNonQuery();

            List<ColumnInfo> columns = GetTableInfo(entityType);

            StringBuilder columnNames = new StringBuilder(); ;

            foreach (var columnInfo in columns)
            {
               // Id is left out so the inserted row gets a new auto-increment value rather than
               // the history row's id.
               if (columnInfo.Name == "Id")
                  continue;

               // Names are double-quoted; with columns Id, Pk and Status the list becomes "Pk",
               // "Status", used both to insert and to select.
               if (columnNames.Length == 0)
                  columnNames.Append("\"").Append(columnInfo.Name).Append("\"");
               else
                  columnNames.Append(", ").Append("\"").Append(columnInfo.Name).Append("\"");
            }

            // insert att last history item
            string insertSql = string.Format("INSERT INTO {0}({1}) SELECT {1} FROM {2} WHERE Pk = @entityPk",
                entityType, columnNames.ToString(), entityType + DataConnection.HISTORY_TABLE_POSTFIX);

            var ic = new DataCommand(this, insertSql);
            ic.Bind("@entityPk", entityPk);
            ic.ExecuteNonQuery();
         }

         // remove history items
         string hSql = string.Format("DELETE FROM {0} WHERE Pk = @entityPk", entityType + DataConnection.HISTORY_TABLE_POSTFIX);
         var hc = new DataCommand(connection, hSql);
         hc.Bind("@entityPk", entityPk);
         hc.ExecuteNonQuery();
      }

      public Dictionary<string, string> GetColumnTypes(string tableName)
      {
         Dictionary<string, string> columnTypes = new Dictionary<string, string>();

         List<ColumnInfo> columns = GetTableInfo(tableName);

         if (columns != null)
         {
            foreach (var columnInfo in columns)
            {
               // Keys are the column names and values are the type names set by GetTableInfo, such
               // as "Int32" for an integer column.
               columnTypes.Add(columnInfo.Name, columnInfo.SystemType);
            }
         }

         return columnTypes;
      }

      #region transaction handling

      public void BeginTransaction()
      {
         // Plain begin with no wait: sqlite-net throws if this connection is already in a
         // transaction.
         _sqlLiteConnection.BeginTransaction();
      }

      /// <summary>
      /// Names passed to BeginTransaction(params string[]) are kept here until Commit or Rollback
      /// clears them.
      /// </summary>
      List<string> _lockedEntities = new List<string>();

      public bool BeginTransaction(params string[] entities)
      {
         int retries = 0;

         // Waits for a transaction already open on this connection: up to 10 waits of 200 ms,
         // about two seconds, then gives up with false and starts nothing.
         while (_sqlLiteConnection.IsInTransaction)
         {
            Logger.Info($"BeginTransaction: Retry [{retries}]");

            if (++retries > 10)
            {
               return false;
            }
            // Blocks the calling thread for each wait.
            Task.Delay(200).Wait();
         }
         _sqlLiteConnection.BeginTransaction();
         _lockedEntities.AddRange(entities);
         return true;
      }

      /// <summary>
      /// Batch size set by TryBeginTransaction(int); 0 means batch mode is off.
      /// </summary>
      private int _commitTreshold;
      /// <summary>
      /// Shared by TryWrite and TryNext and reset whenever a batch is committed.
      /// </summary>
      private int _commitTresholdCounter;


      /// <summary>
      /// With throwException false a failing commit is logged instead of thrown.
      /// </summary>
      public void Commit(bool mustReopenTransaction = false, bool throwException = true)
      {
         try
         {
            _sqlLiteConnection.Commit();
         }
         catch (Exception e) when (!throwException)
         {
            Logger.Error(e);
         }
         // Any commit ends batch mode, so batching must be started again with
         // TryBeginTransaction(int).
         _commitTreshold = 0;
         _commitTresholdCounter = 0;
         _lockedEntities.Clear();
         // Reopening uses the plain begin, not the waiting one.
         if (mustReopenTransaction)
            BeginTransaction();
      }

      public bool TryBeginTransaction()
      {
         bool partialCommit = false;
         // An open transaction is committed first, so this both closes the current batch and
         // starts the next one.
         if (_sqlLiteConnection.IsInTransaction)
         {
            Logger.SyncTiming("Start Partial Commit.");
            _sqlLiteConnection.Commit();
            Logger.SyncTiming("Finished Partial Commit.");
            // The threshold is kept, so batch mode continues with an empty count.
            _commitTresholdCounter = 0;
            partialCommit = true;
         }
         Logger.SyncTiming("Start Transaction.");
         _sqlLiteConnection.BeginTransaction();
         Logger.SyncTiming("Transaction started.");
         return partialCommit;
      }

      /// <summary>
      /// Starts a transaction and after n amount of items it will commit this batch as well as start up a new transaction.
      /// </summary>
      /// <param name="commitTreshold">Treshold for amount of items before committing</param>
      public void TryBeginTransaction(int commitTreshold)
      {
         // Work already in a transaction is committed before the batch starts, so it is not mixed
         // into the first batch.
         if (_sqlLiteConnection.IsInTransaction)
         {
            Logger.SyncTiming("Start First Commit.");
            _sqlLiteConnection.Commit();
            Logger.SyncTiming("Finished First Commit.");
         }
         _commitTreshold = commitTreshold;
         _commitTresholdCounter = 0;
         Logger.SyncTiming("Start First Transaction. CommitTreshold: {0}", commitTreshold);
         _sqlLiteConnection.BeginTransaction();
         Logger.SyncTiming("First transaction started.");
      }

      /// <summary>
      /// Tries to write the object in the DB.
      /// </summary>
      /// <param name="obj"></param>
      /// <returns>True if items has been commited is true</returns>
      public bool TryWrite(object obj)
      {
         // Each write counts one item; e.g. with a threshold of 3, the first two calls return
         // false and the third commits, reopens and returns true.
         _sqlLiteConnection.InsertOrReplace(obj);
         _commitTresholdCounter++;
         return TryCommit();
      }

      /// <summary>
      /// Called when all work early has been done and a new batch shoud be fetched from initial fetch table.
      /// Transaction has to be started with CommitTreshold parameter set (default = 0) otherwise this method doesn't make any sense.
      /// </summary>
      /// <returns></returns>
      public bool TryNext()
      {
         bool readyForFetch = false;
         // Counts an item like TryWrite but never commits itself; it only signals that a batch is
         // full so the caller can fetch or commit.
         if (_sqlLiteConnection.IsInTransaction && _commitTreshold > 0)
         {
            _commitTresholdCounter++;
            readyForFetch = (_commitTresholdCounter >= _commitTreshold);
         }
         return readyForFetch;
      }

      /// <summary>
      /// Call this method when changes has been done. It will commit this "batch" and start a new partial transaction.
      /// </summary>
      public bool TryCommit()
      {
         bool partialCommit = false;
         // With threshold 0 or no open transaction this never commits.
         if (_sqlLiteConnection.IsInTransaction && _commitTreshold > 0 && _commitTresholdCounter >= _commitTreshold)
         {
            TryBeginTransaction();
            partialCommit = true;
         }
         return partialCommit;
      }

      public void Rollback()
      {
         // Clears the names of the locked entities, but the batch threshold and counter are kept.
         _sqlLiteConnection.Rollback();
         _lockedEntities.Clear();
      }

      #endregion

      public int DropTable<T>()
      {
         return _sqlLiteConnection.DropTable<T>();
      }

      public void VacuumDatabase()
      {
         // VACUUM rebuilds the database file; SQLite refuses it while a transaction is open.
         string sql = string.Format("VACUUM");
         var cmd = new DataCommand(this, sql);
         cmd.ExecuteNonQuery();
      }

      public void RunInTransaction(Action action)
      {
         try
         {
            Logger.TransactionSavePoint("Start");
            // A closed connection only logs and skips the action, so the caller gets no error and
            // nothing runs.
            if (IsOpen()) { _sqlLiteConnection.RunInTransaction(action); }
            else { Logger.Info("Connection (already) closed"); }
            Logger.TransactionSavePoint("End");
         }
         catch (Exception e)
         {
            Logger.Error(e);
            // Logged here and rethrown unchanged so callers still see the failure.
            throw;
         }
      }

      public string SaveTransactionPoint()
      {
         // sqlite-net's savepoint helper; the returned name is what RollbackTo expects.
         return _sqlLiteConnection.SaveTransactionPoint();
      }

      public void RollbackTo(string savePoint)
      {
         _sqlLiteConnection.RollbackTo(savePoint);
      }

      public void MaintainTable<T>(bool recreateTable = false) where T : Entity, new()
      {
         CreateTable<T>(recreateTable);
      }

      /// <summary>
      /// The single flag recreates the entity table and the history table together.
      /// </summary>
      public void MaintainEditableTable<T, H>(bool recreateTable = false) where T : Entity, new() where H : T, new()
      {
         CreateTable<T>(recreateTable);
         CreateHistoryTable<T, H>(recreateTable);
      }

      // New function to address the fact that when changing the executable assembly, the DB sometimes needs to be updated
      public void MaintainEditableTable<T, H>(bool recreateTable = false, bool recreateHistoryTable = false) where T : Entity, new() where H : T, new()
      {
         CreateTable<T>(recreateTable);
         CreateHistoryTable<T, H>(recreateHistoryTable);
      }

      public void CreateTable<T>(bool recreateTable = false) where T : Entity, new()
      {
         // Recreating drops the table first, so every stored row of T is lost.
         if (recreateTable)
         {
            _sqlLiteConnection.DropTable<T>();
            _sqlLiteConnection.CreateTable<T>();
         }
         else if (!TableExists<T>()) _sqlLiteConnection.CreateTable<T>();  // If the table does not exist, then create it.
      }

      // Note: This should only be called AFTER the Form-Table has been created, or there will be "alter table errors"
      public void CreateHistoryTable<T, H>(bool recreateTable = false) where T : Entity, new() where H : T, new()
      {
         // The history table is built from H's mapping, yet the existence check below uses T's
         // name with the history postfix.
         if (recreateTable)
         {
            _sqlLiteConnection.DropTable<H>();
            _sqlLiteConnection.CreateTable<H>();
         }
         else if (!TableExists<T>(isHistoryTable: true))
         {
            // If the table does not exist, then create it.
            _sqlLiteConnection.CreateTable<H>();
         }
      }

      public void Close()
      {
         // Prepared insert statements are disposed before the connection they rely on is closed.
         DataCommand.DisposePreparedInsertQueries();

         _sqlLiteConnection.Close();
         // After this, Query returns empty lists and Dispose no longer closes the connection.
         _open = false;
      }

      public bool IsOpen()
      {
         return _open;
      }

      public SQLiteConnection GetSQLiteConnection()
      {
         // Gives callers direct access to the connection, bypassing the open flag and the batch
         // counter.
         return _sqlLiteConnection;
      }

      // Gets an Entity data column names of a "table".
      public List<string> GetColumnNames<T>(bool isHistoryTable, bool isTempTable = false) where T : Entity
      {
         // The name follows GetTableName, so the table must exist under that name, or an empty
         // list comes back.
         string tableName = GetTableName<T>(isHistoryTable, isTempTable);

         var resultColumns = GetTableInfo(tableName);

         List<string> columnNamesFromQuery = new List<string>();

         foreach (var columnInfo in resultColumns)
         {
            columnNamesFromQuery.Add(columnInfo.Name);
         }
         return columnNamesFromQuery;
      }

      public string GetTableName<T>(bool isHistoryTable = false, bool isTempTable = false) where T : Entity
      {
         // Postfixes are added in a fixed order: history before temp, e.g. "Order_History_TEMP"
         // for T named Order with both flags.
         string result = typeof(T).Name;
         if (isHistoryTable)
            result += HISTORY_TABLE_POSTFIX;
         if (isTempTable)
            result += TEMP_TABLE_POSTFIX;

         return result;
      }

      public bool TableExists<T>(bool isHistoryTable = false) where T : Entity, new()
      {
         string tableName = GetTableName<T>(isHistoryTable);

         // The name is put into the SQL text directly, and matching rows are read as T objects
         // only to count them.
         string query = string.Format("SELECT * FROM sqlite_master WHERE type = 'table' AND name = '{0}'", tableName);

         var historyResult = Query<T>(query);
         if (historyResult != null && historyResult.Count > 0)
            return true;
         return false;
      }

      //access a table which does not have a POCO mapping class
      public bool TableExists(string tableName)
      {
         // Same check for any table name, bound as a parameter and counted by SQLite.
         string query = "SELECT COUNT() FROM sqlite_master WHERE type = 'table' AND name = ?";

         var count = ExecuteScalar<int>(query, tableName);
         if (count > 0)
            return true;
         return false;
      }

      /// <summary>
      /// @Notes@ Gets info as in - name, type and "not null" restriction from SQLite Data column 
      /// </summary>
      /// <param name="tableName"></param>
      /// <returns></returns>
      public List<ColumnInfo> GetTableInfo(string tableName)
      {
         string query = string.Format("pragma table_info({0})", tableName);
         var result = _sqlLiteConnection.Query<ColumnInfo>(query);

         foreach (ColumnInfo cif in result)
         {
            // The match is exact and case-sensitive: "integer" becomes Int32, while "INTEGER",
            // "varchar" or any other type text becomes String.
            switch (cif.ColumnType)
            {
               case "datetime":
                  cif.SystemType = "DateTime";
                  break;
               case "float":
                  cif.SystemType = "Double";
                  break;
               case "integer":
                  cif.SystemType = "Int32";
                  break;
               case "bigint":
                  cif.SystemType = "Long";
                  break;
               default:
                  cif.SystemType = "String";
                  break;
            }
         }
         return result;
      }

      public string GetHistoryTablePostFix()
      {
         return HISTORY_TABLE_POSTFIX;
      }

      #region IDisposable Support

      /// <summary>
      /// Starts true for every new connection.
      /// </summary>
      public bool FirstDocumentRetrieval { get; set; }

      private bool disposedValue = false;

      protected virtual void Dispose(bool disposing)
      {
         // The flag makes repeated Dispose calls harmless.
         if (!disposedValue)
         {
            // Only a dispose that the caller asked for closes the connection, and only while it is
            // still open.
            if (disposing && _open)
            {
               Close();
            }
            disposedValue = true;
         }
      }

      public void Dispose()
      {
         // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
         Dispose(true);
      }


      #endregion
   }
}
