/*
 * Abstracts the local SQLite store that holds entities, their history tables and an up-sync queue.
 * Reads return typed rows or SQLite-net TableQuery objects. Raw writes return row counts, while
 * tracked writes return WriteResult or DeleteResult and pair each entity type T with a history
 * type H. Transactions are bracketed by BeginTransaction or a Try variant and closed by Commit or
 * Rollback. Table upkeep, schema lookups and the raw connection sit beside these.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Xml.Linq;
using Dorveren.MobileX.Common.Sync;
using SQLite;

namespace Dorveren.MobileX.Common
{
    public interface IDataConnection
    {
        bool FirstDocumentRetrieval { get; set; }

        /// <summary>
        /// Runs raw SQL with positional arguments; the new() constraint lets an implementation
        /// construct a T for each row.
        /// </summary>
        List<T> Query<T>(string query, params object[] args) where T : Model, new();

        T ExecuteScalar<T>(string query, params object[] args) where T : new();

        T CreateEntity<T>() where T : Entity, new();

        T CreateEntity<T, R>() where T : Entity, new() where R : Entity, new();

        int Insert(object obj);

        /// <summary>
        /// Returns a SQLite-net TableQuery, so the caller's LINQ filters are translated to SQL when
        /// the query is enumerated.
        /// </summary>
        TableQuery<T> Read<T>() where T : new();

        /// <summary>
        /// These overloads differ only by key type: an int id here, a string pk in the next one.
        /// </summary>
        T Read<T>(int id) where T : Entity, new();

        T Read<T>(string pk) where T : Entity, new();

        R Read<T, R>(string pk) where T : Entity, new() where R : Entity, new();

        int WriteObject(object obj);

        /// <summary>
        /// Tracked write for submittable entities; H must be an UpdatableEntity implementing
        /// IHistory. Here updateUpSyncQueue defaults to false, while the TransactionalEntity
        /// overloads below default it to true.
        /// </summary>
        WriteResult Write<T, H>(T changedData, string objectIdentificationText, string entityPathIdentificationText = null, WriteAction writeAction = WriteAction.Default, bool updateUpSyncQueue = false, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false, bool mustWriteLock = true, Func<IDataConnection, T, XmlParseJobTemplate, XDocument> customXmlDocumentProcessor = null, string processsingFlags = null, bool clearLocalChangeTime = false) where T : SubmittableEntity, new() where H : UpdatableEntity, IHistory, new();

        /// <summary>
        /// Adds entityIdentificationText, parentUpSyncQueueId and transactionId. The fourth
        /// positional parameter is a string here but a WriteAction above, so the type of that
        /// argument decides which overload binds.
        /// </summary>
        WriteResult Write<T, H>(T changedData, string objectIdentificationText, string entityPathIdentificationText, string entityIdentificationText, WriteAction writeAction = WriteAction.Default, bool updateUpSyncQueue = false, int? parentUpSyncQueueId = null, int? transactionId = null, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false, bool mustWriteLock = true, Func<IDataConnection, T, XmlParseJobTemplate, XDocument> customXmlDocumentProcessor = null, string processsingFlags = null, bool clearLocalChangeTime = false) where T : SubmittableEntity, new() where H : UpdatableEntity, IHistory, new();

        /// <summary>
        /// TransactionalEntity form: it accepts forceHistoryUpdate and an explicit localChangeTime
        /// instead of the auto-update and clear flags.
        /// </summary>
        WriteResult Write<T, H>(T changedData, string objectIdentificationText, string entityPathIdentificationText,
            string entityIdentificationText, bool updateUpSyncQueue = true, int? parentUpSyncQueueId = null, bool forceHistoryUpdate = false, DateTime? localChangeTime = null, bool mustWriteLock = true, Func<IDataConnection, T, XmlParseJobTemplate, XDocument> customXmlDocumentProcessor = null) where T : TransactionalEntity, new() where H : UpdatableEntity, IHistory, new();

        /// <summary>
        /// Same as the previous form, but the transactionId is a required second argument and
        /// processsingFlags can be passed.
        /// </summary>
        WriteResult Write<T, H>(T changedData, int transactionId, string objectIdentificationText, string entityPathIdentificationText, string entityIdentificationText, bool updateUpSyncQueue = true, int? parentUpSyncQueueId = null, bool forceHistoryUpdate = false, DateTime? localChangeTime = null, bool mustWriteLock = true, Func<IDataConnection, T, XmlParseJobTemplate, XDocument> customXmlDocumentProcessor = null, string processsingFlags = null) where T : TransactionalEntity, new() where H : UpdatableEntity, IHistory, new();
        
        /// <summary>
        /// Untracked write that returns a string rather than a WriteResult; changedType is
        /// optional.
        /// </summary>
        string Write<T>(T changedData, Type changedType = null) where T : TransactionalEntity;
        
        /// <summary>
        /// Untracked UpdatableEntity write returning an int; no history type is involved.
        /// </summary>
        int Write<T>(T changedData) where T : UpdatableEntity;
        
        /// <summary>
        /// Insert counterpart of the submittable Write; isAutoLogicalKeyUsed defaults to true.
        /// </summary>
        WriteResult Insert<T, H>(T changedData, string objectIdentificationText, string entityPathIdentificationText = null, WriteAction writeAction = WriteAction.Default, bool updateUpSyncQueue = false, bool isAutoLogicalKeyUsed = true, bool autoUpdateLocalChangeTime = true, bool mustWriteLock = true) where T : SubmittableEntity, new() where H : UpdatableEntity, IHistory, new();

        int DeleteLocal<T>(string localPk) where T : Entity;

        int Delete<T>(int id) where T : Entity;

        int DeleteObject(object objectToDelete);

        /// <summary>
        /// Tracked delete returning DeleteResult; primaryKey names the row, and entity may be
        /// omitted (null).
        /// </summary>
        DeleteResult Delete<T, H>(string primaryKey, T entity = null)
            where T : TransactionalEntity, new()
            where H : UpdatableEntity, IHistory, new();

        /// <summary>
        /// Fuller delete form taking the entity type, pk, object name and identification texts.
        /// createUpSyncQueue and isRootEntity both default to false.
        /// </summary>
        DeleteResult Delete<T, H>(string entityType, string entityPk, string objectName,
            string primaryKeyValue, string objectIdentificationText = null,
            string entityPathIdentificationText = null, string entityIdentificationText = null,
            bool createUpSyncQueue = false, bool isRootEntity = false)
            where T : TransactionalEntity, new()
            where H : UpdatableEntity, IHistory, new();

        /// <summary>
        /// Here H only needs to be an UpdatableEntity, not IHistory, unlike the Delete overloads.
        /// </summary>
        int CreateDelete<T, H>(T objectToDelete, string objectName,
            string primaryKeyValue, string objectIdentificationText,
            string entityPathIdentificationText, string entityIdentificationText, DateTime? localChangeTime = null)
            where T : TransactionalEntity
            where H : UpdatableEntity, new();

        int DeleteAll<T>() where T : Entity;

        /// <summary>
        /// Low-level up-sync enqueue built from a dirty-field XDocument. It takes two SyncType
        /// parameters, entitySyncType and syncType (default Update), plus a historyId and an
        /// optional parent queue id.
        /// </summary>
        int UpdateUpSyncQueue(XDocument dirtyXml, string entityName, string entityPathIdentificationText, string entityIdentificationText, int transactionId, string objectName, string primaryKeyValue, string objectIdentificationText, string entityKey, Entities.SyncType entitySyncType, string keyAttribute, UpdatableEntityState state, int historyId, Entities.CommandStatus status = Entities.CommandStatus.Complete, DateTime? localChangeTime = null, string entityPk = null, string preProcFields = null, Entities.SyncType syncType = Entities.SyncType.Update, string processsingFlags = null, int? parentUpSyncQueueId = null);

        void RevertEntity(string entityType, string entityPk);

        Dictionary<string, string> GetColumnTypes(string tableName);

        void BeginTransaction();

        /// <summary>
        /// This overload takes entity names and returns a bool, unlike the void parameterless form.
        /// </summary>
        bool BeginTransaction(params string[] enities);

        /// <summary>
        /// Both flags are optional; mustReopenTransaction defaults to false and throwException to
        /// true.
        /// </summary>
        void Commit(bool mustReopenTransaction = false, bool throwException = true);

        bool TryBeginTransaction();

        /// <summary>
        /// Void form taking a count named commitTreshold, beside the bool-returning
        /// TryBeginTransaction.
        /// </summary>
        void TryBeginTransaction(int commitTreshold);

        bool TryWrite(object obj);

        bool TryNext();

        bool TryCommit();

        void Rollback();

        int DropTable<T>();

        void VacuumDatabase();

        void RunInTransaction(Action action);
        
        void MaintainTable<T>(bool recreateTable = false) where T : Entity, new();

        /// <summary>
        /// H must derive from T, so the history type inherits every property of the entity type.
        /// </summary>
        void MaintainEditableTable<T, H>(bool recreateTable = false)
            where T : Entity, new()
            where H : T, new();

        /// <summary>
        /// A call that passes only recreateTable binds to the one-parameter overload above, because
        /// C# prefers the candidate that needs no default arguments.
        /// </summary>
        void MaintainEditableTable<T, H>(bool recreateTable = false, bool recreateHistoryTable = false)
            where T : Entity, new()
            where H : T, new();

        void CreateTable<T>(bool recreateTable = false) where T : Entity, new();

        void CreateHistoryTable<T, H>(bool recreateTable = false)
            where T : Entity, new()
            where H : T, new();

        /// <summary>
        /// The two flags choose the history or temp variant of the name.
        /// </summary>
        string GetTableName<T>(bool isHistoryTable = false, bool isTempTable = false) where T : Entity;

        bool TableExists<T>(bool isHistoryTable = false) where T : Entity, new();
        
        bool TableExists(string tableName);
        
        void Close();
        
        bool IsOpen();
        
        List<string> GetColumnNames<T>(bool isHistoryTable, bool isTempTable = false) where T : Entity;
        
        string GetHistoryTablePostFix();
        
        SQLiteConnection GetSQLiteConnection();
    }
}
