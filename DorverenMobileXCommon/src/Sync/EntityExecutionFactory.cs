/*
 * Acts as a registry of delegates that sync code adds up front and later runs in bulk against a
 * data connection. Submit, submit-exists and uncompleted-record checks are kept in lists and run
 * in registration order. Clear-history and clean-table handlers are matched by root entity or
 * table name. Create-table actions are keyed by entity type name. The Process and SubmitExists
 * methods fetch CommonAppCore.DataConnection themselves, while the create-table actions use the
 * connection captured when they were added. The create-table dictionaries refuse keys they already
 * hold, so they are cleared before they are filled again.
 */
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.Common.Sync
{
    public class EntityExecutionFactory
    {
        
        /// <summary>
        /// Predicates that report whether an entity has uncompleted records for a parent key;
        /// CheckHasUncompletedEntityRecords stops at the first one that returns true.
        /// </summary>
        private List<Func<IDataConnection, object, bool>> _hasUncompletedRecordsCollection;
        /// <summary>
        /// Producers of uncompleted record descriptions; GetUncompletedEntityRecords concatenates
        /// their lists.
        /// </summary>
        private List<Func<IDataConnection, object, List<string>>> _getUncompletedRecordsCollection;
        private List<Action<IDataConnection, object> > _submitCollection;
        /// <summary>
        /// Checks for pending submits; SubmitExistsMethods answers true as soon as one of them
        /// does.
        /// </summary>
        private List<Func<IDataConnection, bool>> _submitExistsCollection;

        /// <summary>
        /// Handler templates are kept in a list without a duplicate check, so one root entity or
        /// table name can appear several times.
        /// </summary>
        private List<ClearHistoryTemplate> _clearHistoryCollection;
        private List<CleanTableTemplate> _cleanTableCollection;

        /// <summary>
        /// Keyed by entity name; a second registration for the same name replaces the first.
        /// </summary>
        private Dictionary<string, Func<IDataConnection, List<SyncObject>>> _objectReferencesCollection;

        private Dictionary<string, Action<bool>> _createTableMethodCollection;
        /// <summary>
        /// Holds two entries per registration: one under the entity name and one under the entity
        /// name plus the connection's history-table postfix.
        /// </summary>
        private Dictionary<string, Action<bool>> _createTableAndHistoryTableMethodCollection;
        public EntityExecutionFactory(){
            _hasUncompletedRecordsCollection = new List<Func<IDataConnection, object, bool>>();
            _getUncompletedRecordsCollection = new List<Func<IDataConnection, object, List<string>>>();
            _submitCollection = new List<Action<IDataConnection, object>>();
            _submitExistsCollection = new List<Func<IDataConnection, bool>>();

            _clearHistoryCollection = new List<ClearHistoryTemplate>();
            _cleanTableCollection = new List<CleanTableTemplate>();

            _objectReferencesCollection = new Dictionary<string, Func<IDataConnection, List<SyncObject>>>();

            _createTableMethodCollection = new Dictionary<string, Action<bool>>();
            _createTableAndHistoryTableMethodCollection = new Dictionary<string, Action<bool>>();
        }

        /// <summary>
        /// Duplicates are detected by delegate equality, meaning the same target and method.
        /// Registering the same method group twice is refused with false. Two separately written
        /// lambdas with identical bodies are both added.
        /// </summary>
        public bool AddEntityHasUncompletedRecordsMethod(Func<IDataConnection, object, bool>  method) {
            bool retVal = false;
            var isMethodExisting = _hasUncompletedRecordsCollection.FirstOrDefault(x => x == method);
            if (isMethodExisting == null) {
                _hasUncompletedRecordsCollection.Add(method);
                retVal = true;
            }
            return retVal;
        }
        public bool AddEntityGetUncompletedRecordsMethod(Func<IDataConnection, object, List<string>> method) {
            bool retVal = false;
            var isMethodExisting = _getUncompletedRecordsCollection.FirstOrDefault(x => x == method);
            if (isMethodExisting == null) {
                _getUncompletedRecordsCollection.Add(method);
                retVal = true;
            }
            return retVal;
        }

        public bool AddEntitySubmitMethod(Action<IDataConnection, object> method) {
            bool retVal = false;
            var isMethodExisting = _submitCollection.FirstOrDefault(x => x == method);
            if (isMethodExisting == null) {
                _submitCollection.Add(method);
                retVal = true;
            }
            return retVal;
        }

        public bool AddEntitySubmitExistsMethod(Func<IDataConnection, bool> method) {
            bool retVal = false;
            var isMethodExisting = _submitExistsCollection.FirstOrDefault(x => x == method);
            if (isMethodExisting == null) {
                _submitExistsCollection.Add(method);
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Returns true in every case. A root entity may get several handlers, and
        /// ProcessClearHistoryMethods runs all of them.
        /// </summary>
        public bool AddEntityClearHistoryMethod(string rootEntity, Func<IDataConnection, string, int> method) {
            _clearHistoryCollection.Add(new ClearHistoryTemplate(rootEntity, method));
            return true;
        }

        public bool AddEntityCleanTableMethod(string tableName, Func<IDataConnection, string, int> method)
        {
            _cleanTableCollection.Add(new CleanTableTemplate(tableName, method));
            return true;
        }

        /// <summary>
        /// Indexer assignment replaces any method already stored for this entity name instead of
        /// refusing it.
        /// </summary>
        public bool AddObjectReferencesMethod(string entityName, Func<IDataConnection, List<SyncObject>> method) {
            _objectReferencesCollection[entityName] = method;
            return true;
        }

        /// <summary>
        /// jobResult is passed through untouched so this can sit in a job chain. Submit methods run
        /// in registration order, and an exception from one stops the ones after it.
        /// </summary>
        public JobResult<SyncServiceResult> ProcessSubmitMethods(JobResult<SyncServiceResult> jobResult = null, object entity = null)
        {
            DoProcessSubmitMethods(CommonAppCore.DataConnection, entity);
            return jobResult;
        }
        private void DoProcessSubmitMethods(IDataConnection connection, object entity = null) {
            foreach(var submitMethod in _submitCollection) {
                submitMethod(connection, entity);
            }
        }

        public bool SubmitExistsMethods() {
            return DoProcessSubmitExistsMethods(CommonAppCore.DataConnection);
        }

        /// <summary>
        /// Short-circuits on the first method that reports pending submits, so later ones are not
        /// called. Returns false when the list is empty.
        /// </summary>
        private bool DoProcessSubmitExistsMethods(IDataConnection connection, object entity = null) {
            foreach (var submitExistsMethod in _submitExistsCollection)
            {
                if(submitExistsMethod(connection))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs every handler whose RootEntity equals the updated type under ordinal string
        /// comparison, passing the object key. Their int results are discarded.
        /// </summary>
        public void ProcessClearHistoryMethods(string  updatedRootEntityType, string objectPk)
        {

            foreach (var clearHistoryMethodStructure in _clearHistoryCollection)
            {
                if (clearHistoryMethodStructure.RootEntity == updatedRootEntityType)
                {
                    clearHistoryMethodStructure.ClearHistoryMethod(CommonAppCore.DataConnection, objectPk);
                }

            }
        }
        /// <summary>
        /// Only the first template registered for the table name runs, so later templates with the
        /// same name are never reached. An unknown name or a null handler is a silent no-op.
        /// </summary>
        public void ProcessCleanTableMethod(string tableName, string optionalArgument = null) {
            var cleanTableMethodStructure = _cleanTableCollection.FirstOrDefault(x => x.TableName == tableName);
            if (cleanTableMethodStructure != null && cleanTableMethodStructure.CleanTableMethod != null) {
                cleanTableMethodStructure.CleanTableMethod(CommonAppCore.DataConnection, optionalArgument);
            }
        }


        /// <summary>
        /// Returns false when no predicate is registered. Otherwise it stops at the first true:
        /// with predicates answering false, true, false, only the first two are called.
        /// </summary>
        public bool CheckHasUncompletedEntityRecords(IDataConnection connection, object parentKeyObject = null) {
            bool retVal = false;
            foreach (Func<IDataConnection, object, bool> hasUncompletedRecordsMethod in _hasUncompletedRecordsCollection) {
                retVal = hasUncompletedRecordsMethod(connection, parentKeyObject);

                if (retVal) {
                    break;
                }

            }
            return retVal;
        }

        /// <summary>
        /// Lists are appended in registration order. A producer returning null makes AddRange throw
        /// ArgumentNullException.
        /// </summary>
        public List<string> GetUncompletedEntityRecords(IDataConnection connection, object parentKeyObject = null) {
            List<string> retval = new List<string>();
            foreach (var getUncompletedRecordsMethod in _getUncompletedRecordsCollection) {
                retval.AddRange(getUncompletedRecordsMethod(connection, parentKeyObject));
            }
            return retval;
        }


        /// <summary>
        /// Keys on typeof(T).Name without the namespace, so two entity types with the same short
        /// name share one entry. A second registration returns false. No table is created until an
        /// Execute method runs.
        /// </summary>
        public bool AddCreateTableMethod<T>(IDataConnection dataConnection) where T:Entity, new() {

            bool retVal = false;
            string entityName = typeof(T).Name;

            if (_createTableMethodCollection.Keys.Contains(entityName) == false)
            {
                // The lambda captures dataConnection, so the table is later created on the
                // connection given here.
                _createTableMethodCollection.Add(entityName, (bool flag) => { dataConnection.CreateTable<T>(flag); });
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// H must derive from T, which lets CreateHistoryTable build the history table from the
        /// entity's shape.
        /// </summary>
        public bool AddCreateTableAndHistoryTableMethod<T, H>(IDataConnection dataConnection) where T : Entity, new() where H : T, new() {

            bool retVal = false;
            string entityName = typeof(T).Name;

            if (_createTableAndHistoryTableMethodCollection.Keys.Contains(entityName) == false)
            {
                // The history entry's key is the entity name plus the postfix of this connection.
                // ExecuteCreateTableAndHistoryTableMethod rebuilds that key to find it.
                _createTableAndHistoryTableMethodCollection.Add(entityName, (bool flag) => { dataConnection.CreateTable<T>(flag); });

                //Expected name of history table
                _createTableAndHistoryTableMethodCollection.Add(entityName + dataConnection.GetHistoryTablePostFix(), (bool flag) => { dataConnection.CreateHistoryTable<T, H>(flag); });
                
                retVal = true;
            }

            return retVal;
        }


        /// <summary>
        /// Names that were never registered are ignored. mustRecreateTable is passed straight to
        /// CreateTable as its flag.
        /// </summary>
        public bool ExecuteCreateTableMethod(IDataConnection dataConnection, string entityName, bool mustRecreateTable = false)
        {
            bool retVal = false;

            if(_createTableMethodCollection.Keys.Contains(entityName)) {
                _createTableMethodCollection[entityName](mustRecreateTable);
            }

            return retVal;
        }


        /// <summary>
        /// Runs every registered action in dictionary enumeration order, which the framework does
        /// not guarantee to match insertion order.
        /// </summary>
        public void ExecuteCreateTableMethods(IDataConnection dataConnection, bool mustRecreateTables=false) {
            foreach(var methodKeyValuePair in _createTableMethodCollection)
            {
                methodKeyValuePair.Value(mustRecreateTables);
            }
        }

        /// <summary>
        /// Affects only the plain create-table dictionary; the table-and-history dictionary has its
        /// own Clear method.
        /// </summary>
        public void ClearCreateTableMethods()
        {
            //Since method collection is periodically recreated and repopulated 
            //while the app is runnning (at a sync), we need to clear it and repopulate.
            _createTableMethodCollection.Clear();
        }

        /// <summary>
        /// Rebuilds the history key with the passed connection's postfix. If that postfix differs
        /// from the one used at registration, the indexer throws KeyNotFoundException after the
        /// main table has already been handled.
        /// </summary>
        public bool ExecuteCreateTableAndHistoryTableMethod(IDataConnection dataConnection, string entityName, bool mustRecreateTable = false)
        {

            bool retVal = false;


            if (_createTableAndHistoryTableMethodCollection.Keys.Contains(entityName))
            {
                _createTableAndHistoryTableMethodCollection[entityName](mustRecreateTable);
                _createTableAndHistoryTableMethodCollection[entityName + dataConnection.GetHistoryTablePostFix()](mustRecreateTable);

            }

            return retVal;
        }

        /// <summary>
        /// Enumerates both kinds of entry, so each registered pair creates its main table and its
        /// history table.
        /// </summary>
        public void ExecuteCreateTableAndHistoryTableMethods(IDataConnection dataConnection, bool mustRecreateTables = false)
        {

            foreach (var methodKeyValuePair in _createTableAndHistoryTableMethodCollection)
            {
                methodKeyValuePair.Value(mustRecreateTables);
            }
        }

        public void ClearCreateTableAndHistoryTableMethods()
        {
            //Since method collection is periodically recreated and repopulated 
            //while the app is runnning (at a sync), we need to clear it and repopulate.
            _createTableAndHistoryTableMethodCollection.Clear();
        }


    }

    /// <summary>
    /// Pairs a root entity name with a handler that takes the connection and an object key. The
    /// parameterless constructor leaves both null.
    /// </summary>
    public class ClearHistoryTemplate
    {
        public ClearHistoryTemplate() { }
        public ClearHistoryTemplate(
            string rootEntity,
            Func<IDataConnection, string, int> clearHistoryMethod
        ) {
            RootEntity = rootEntity;
            ClearHistoryMethod = clearHistoryMethod;
        }

        public string RootEntity { get; set; }
        public Func<IDataConnection, string, int> ClearHistoryMethod { get; set; }
    }

    /// <summary>
    /// Pairs a table name with a handler that takes the connection and an optional argument.
    /// ProcessCleanTableMethod skips the template when the handler is null.
    /// </summary>
    public class CleanTableTemplate
    {
        public CleanTableTemplate() { }
        public CleanTableTemplate(
            string tableName,
            Func<IDataConnection, string, int> cleanTableMethod
        )
        {
            TableName = tableName;
            CleanTableMethod = cleanTableMethod;
        }

        public string TableName { get; set; }
        public Func<IDataConnection, string, int> CleanTableMethod { get; set; }
    }
}
