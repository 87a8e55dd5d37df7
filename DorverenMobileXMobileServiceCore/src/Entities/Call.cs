/*
 * Models a service call as a SQLite-backed entity whose properties live in the base class's value
 * store, with a History subclass mapped to Call_History so that every insert, write, delete and
 * table maintenance goes through the connection together with its history table. Local edits reach
 * the backend through Submit: SubmitQuery selects rows changed since they were last queued, and
 * each is saved with the up-sync queue updated. Delete first reads the row joined to UpSyncQueue
 * to learn whether it has already been sent, so the connection knows whether the deletion itself
 * must be synced. CleanHistory maps a remote key back to the local one before purging history
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using SQLite;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
  /// <summary>
  /// Call entity
  /// </summary>
  public class Call : SubmittableEntity, ICall
  {
    /// <summary>
    /// History rows are snapshots of a Call with their own auto-increment key, so one call can have
    /// many history rows sharing the same Pk.
    /// </summary>
    [Table("Call_History")]
    internal class History : Call, IHistory
    {
      /// <summary>
      /// Each new snapshot is stamped with the current UTC time and starts as an Update; callers
      /// can overwrite Action afterwards.
      /// </summary>
      public History()
      {
        TimeStamp = DateTimeUtils.GetUtcNow();
        Action = HistoryAction.Update;
      }
      [PrimaryKey, AutoIncrement]
      public int HistoryId { get { return GetValue<int>("HistoryId"); } set { SetValue<int>("HistoryId", value); } }
      public DateTime? TimeStamp { get { return GetValue<DateTime?>("TimeStamp"); } set { SetValue<DateTime?>("TimeStamp", value); } }
      /// <summary>
      /// Action is stored as text in the "Action" column; the enum-typed property below is ignored
      /// by SQLite and reads and writes that same stored value.
      /// </summary>
      [Column("Action"), MaxLength(10)]
      public string ActionString { get { return GetValue<string>("Action"); } set { SetValue<string>("Action", value); } }
      [Ignore]
      public HistoryAction Action { get { return GetEnum<HistoryAction>("Action"); } set { SetEnum<HistoryAction>("Action", value); } }
      public override int? Id { get { return base.Id; } set { base.Id = value; } }
      public override string Pk { get { return base.Pk; } set { base.Pk = value; } }
    }

    public enum Status
    {
      Unknown = 0,
      Regist = 1,
      Assign = 2,
      Process = 3,
      Transf = 4,
      Solved = 5,
      Accept = 6
    }

    public const int MAX_CALL_CODE_LENGTH = 9;

    /// <summary>
    /// A call has no integer id: reads always give null and writes are discarded, so identity rests
    /// on Pk alone.
    /// </summary>
    public override int? Id { get => null; set { } }

    /// <summary> Primary key </summary>
    [PrimaryKey, MaxLength(255)]
    public override string Pk
    {
      // When no Pk has been stored, the CallCode serves as the key, so a call built only from its
      // code still has a usable Pk.
      get { return GetValue<string>("Pk") ?? CallCode; }
      set { SetValue<string, Call>("Pk", value); }
    }

    public string CallCode { get { return GetValue<string>("CallCode"); } set { SetValue("CallCode", value); } }
    [MaxLength(9)] public string SoldToBusinessPartnerCode { get { return GetValue<string>("SoldToBusinessPartnerCode"); } set { SetValue("SoldToBusinessPartnerCode", value); } }
    [MaxLength(47)] public string ItemCode { get { return GetValue<string>("ItemCode"); } set { SetValue("ItemCode", value); } }
    [MaxLength(30)] public string SerialNumber { get { return GetValue<string>("SerialNumber"); } set { SetValue("SerialNumber", value); } }
    [MaxLength(50)] public string Description { get { return GetValue<string>("Description"); } set { SetValue("Description", value); } }
    [MaxLength(16)] public string RequiredActivityCode { get { return GetValue<string>("RequiredActivityCode"); } set { SetValue("RequiredActivityCode", value); } }
    public TimeSpan? ActivityDuration { get { return GetValue<TimeSpan?>("ActivityDuration"); } set { SetValue<TimeSpan?>("ActivityDuration", value); } }
    public DateTime? EarliestStartTime { get { return GetValue<DateTime?>("EarliestStartTime"); } set { SetValue<DateTime?>("EarliestStartTime", value); } }
    public DateTime? LatestFinishTime { get { return GetValue<DateTime?>("LatestFinishTime"); } set { SetValue<DateTime?>("LatestFinishTime", value); } }
    [MaxLength(10)] public string ExpectedProblemCode { get { return GetValue<string>("ExpectedProblemCode"); } set { SetValue("ExpectedProblemCode", value); } }
    [MaxLength(10)] public string ExpectedSolutionCode { get { return GetValue<string>("ExpectedSolutionCode"); } set { SetValue("ExpectedSolutionCode", value); } }
    public string Comment { get { return GetValue<string>("Comment"); } set { SetValue("Comment", value); } }
    public DateTime? ReportedTime { get { return GetValue<DateTime?>("ReportedTime"); } set { SetValue<DateTime?>("ReportedTime", value); } }
    public string CallTaker { get { return GetValue<string>("CallTaker"); } set { SetValue("CallTaker", value); } }

    /// <summary>
    /// The status is persisted as a string in the CallStatus column; CallStatus below is the typed
    /// view over the same stored value.
    /// </summary>
    [Column("CallStatus"), MaxLength(10)]
    public string CallStatusString
    {
      get
      {
        return GetValue<string>("CallStatus");
      }
      set { SetValue<string>("CallStatus", value); }
    }

    [Ignore]
    public Status CallStatus
    {
      get
      {
        return GetEnum<Status>("CallStatus");
      }
      set { SetEnum<Status>("CallStatus", value, false); }
    }

    /// <summary>
    /// Origin and CallerName are ignored by SQLite, so they are never stored in the Call table;
    /// Submit fills them in just before each save.
    /// </summary>
    [Ignore] public string Origin { get { return GetValue<string>("Origin"); } set { SetValue("Origin", value); } }

    [Ignore] public string CallerName { get { return GetValue<string>("CallerName"); } set { SetValue("CallerName", value); } }

    public WriteResult Insert(IDataConnection connection)
    {
      // Marking the entity New before the insert tells the connection to treat the row as a local
      // creation.
      State = UpdatableEntityState.New;
      string readableIdentifier = GetReadableIdentifier(connection);
      return connection.Insert<Call, History>(this, readableIdentifier);
    }

    public WriteResult Save(IDataConnection connection, WriteAction writeAction = WriteAction.Default, bool updateUpSyncQueue = false,
      bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false
    )
    {
      // Submit passes false here, because the submit save must not look like a fresh local edit
      // once the queue has been updated.
      if (autoUpdateLocalChangeTime)
      {
        LocalChangeTime = DateTimeUtils.GetUtcNow();
      }

      Logger.JobQueue("START WRITE CALL UPDATE");
      string readableIdentifier = GetReadableIdentifier(connection);
      WriteResult writeResult = connection.Write<Call, History>(this, readableIdentifier, null, writeAction,
        updateUpSyncQueue, autoUpdateLocalChangeTime, clearDirtyFields);
      Logger.JobQueue("READY WRITE CALL UPDATE");
      return writeResult;
    }

    /// <summary>
    /// Deletes a Call and calls Delete() on all its Activity/Plan entities (since there is no upsynced entity that includes a list of Activity/Plan)
    /// </summary>
    public static DeleteResult Delete(IDataConnection connection, IPrimaryKey objectKey)
    {
      // Stays null when no Call row matches the key, so callers receive null instead of a result.
      DeleteResult delResult = null;
      CallDeleteModel delModel = CallDeleteModel.GetLocalDeletionList(connection, objectKey.Pk).FirstOrDefault();
      if (delModel != null)
      {
        string readableIdentifier =
          delModel.GetReadableIdentifier(connection); //delete the row we don't know what parent is it being deleted from
        // The final flag is false only for a call created locally that never reached a Sent or
        // Error queue state; such a row can be dropped locally with nothing to sync.
        delResult = connection.Delete<Call, Call.History>(
          typeof(Call).Name, delModel.Pk,
          typeof(Call).Name, delModel.Pk, readableIdentifier, null,
          null,
          delModel.State != UpdatableEntityState.New ||
          delModel.HasBeenSynced //true for Deletes locally Updated and for New locally created but synced cases
        );
      }
      return delResult;
    }

    public class CallDeleteModel : Call
    {
      public bool HasBeenSynced { get { return GetValue<bool>("HasBeenSynced"); } set { SetValue<bool>("HasBeenSynced", value); } }

      public static List<CallDeleteModel> GetLocalDeletionList(IDataConnection connection, string callPk)
      {
        // MAX over the joined queue rows yields 1 if any queue row for this call is Sent or Error
        // and 0 otherwise, including when no queue row exists; GROUP BY folds the join back to one
        // row per call.
        string sql = $@"SELECT DISTINCT CLL.* 
                        , MAX(USQ.TransportStatus IS NOT NULL AND (USQ.TransportStatus = ?2 OR USQ.TransportStatus = ?3)) AS HasBeenSynced 
                        FROM Call AS CLL 
                        LEFT JOIN UpSyncQueue AS USQ
                          ON CLL.Pk = USQ.EntityPk
                        WHERE CLL.Pk = ?1
                        GROUP BY CLL.Pk";
        return connection.Query<CallDeleteModel>(sql, args: new object[]
        {
          callPk,
          UpSyncTransportStatus.Sent.EnumToLnString(),
          UpSyncTransportStatus.Error.EnumToLnString()
        }).ToList();
      }
    }

    public override string GetObjectType()
    {
      return typeof(Call).Name;
    }

    public override string GetObjectPk()
    {
      return Pk;
    }

    public override string GetEntityKey()
    {
      return Pk;
    }

    public static void Submit(IDataConnection connection, object entity = null)
    {
      // extract a fresh list so we can take pre-action
      List<Call> submittables = SubmitQuery(connection, entity);
      foreach (Call submittable in submittables)
      {
        // do any pre-save actions required
        WriteAction writeAction =
            (submittable.State == UpdatableEntityState.New && submittable.UpSyncQueueId == null) ? WriteAction.Insert : WriteAction.Update;
        // For example, a code of 10 characters exceeds the limit of 9 and sets Origin to
        // "internal", while a 9-character code leaves Origin untouched.
        if (submittable.CallCode.Length > MAX_CALL_CODE_LENGTH)
        {
          submittable.Origin = "internal";
        }
        submittable.CallerName = AppCore.ProfileEnvironmentSettings.BackendUserDescription;
          
        // save entity
        submittable.Save(connection, writeAction, true, false, true);
      }
      // notify if any entities were saved
      if (submittables.Count > 0)
      {
        CommonAppCore.EventBus.PublishAsync(new EntitySubmitted(typeof(Call).Name));
      }
    }

    /// <summary>
    /// Checks is there are Calls that should be submitted
    /// </summary>
    public static bool SubmitExists(IDataConnection connection)
    {
      // Uses the LIMIT 1 form of the same query, so only one candidate row is read.
      return SubmitQuery(connection: connection, entity: null, oneRecord: true).FirstOrDefault() != null;
    }

    /// <summary>
    /// Gets a list of Calls that should be submitted
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="entity"></param>
    /// <param name="oneRecord"></param>
    /// <returns></returns>
    private static List<Call> SubmitQuery(IDataConnection connection, object entity = null, bool oneRecord = false)
    {
      // only submit modified entries
      string sql = $@"SELECT CLL.* 
                      FROM {EntityTable.Call} AS CLL
                      LEFT JOIN {EntityTable.UpSyncQueue} AS USQ
                        ON USQ.Id = CLL.{EntityColumn.UpSyncQueueId}
                      WHERE CLL.{EntityColumn.LocalChangeTime} IS NOT NULL 
                        AND (
                          CLL.{EntityColumn.UpSyncQueueId} IS NULL 
                          OR 
                          (
                            USQ.Id IS NOT NULL 
                            AND USQ.LocalChangeTime < CLL.{EntityColumn.LocalChangeTime})
                          )";
      if (oneRecord)
      {
        sql += $" LIMIT 1 ";
      }
      return connection.Query<Call>(sql);
    }

    public static void TranslateAutologicalKeysForCall(string remotePrimaryKeyValue,
      List<AutoLogicalKeyTranslation> autoLogicalKeys, TranslateAutologicalKeyWorker translateAutologicalKeyWorker)
    {
      // Only the key translation list is used; the call documents are rewritten with the new keys
      // through DocumentTablesUpdater.
      DocumentTablesUpdater.UpdateCallObjectDocumentsWithNewKeys(autoLogicalKeys);
    }
    public static int CleanHistory(IDataConnection connection, string objectPk)
    {
      // Get the current local call identifier
      string activityPk = objectPk;
      // A translation that is not yet Completed means the remote key still corresponds to a
      // different local Pk, and history is stored under that local Pk.
      string sqlGetActivityKey = "SELECT * FROM AutoLogicalKeyTranslation WHERE EntityType = ?1 AND RemoteObjectPk = ?2 AND State <> ?3";
      AutoLogicalKeyTranslation activityKeyTranslation = connection.Query<AutoLogicalKeyTranslation>(sqlGetActivityKey, args: new object[]
      {
        typeof(Call).Name,
        objectPk, LocalRemoteKeyState.Completed.EnumToLnString()
      }).FirstOrDefault();
      // Without a pending translation, the given key is used unchanged as the history Pk.
      if(activityKeyTranslation != null)
      {
        activityPk = activityKeyTranslation.ObjectPk;
      }

      string sql = $@"DELETE FROM {nameof(Call)}_History WHERE Pk = @pk";
      var cmd = new DataCommand(connection, sql);
      cmd.Bind("@pk", activityPk);
      cmd.ExecuteNonQuery();
      // Returns the number of records left in Call_History after the purge.
      return RecordCount.GetRecordCount(connection, historyTable: $"{nameof(Call)}_History");
    }

    class CallReadableIdentifier : Model
    {
      public string CallCode { get; set; }
      public string Description { get; set; }

      /// <summary>
      /// Built from the in-memory call without reading the database, so it also works for a call
      /// that has not been saved yet.
      /// </summary>
      public static CallReadableIdentifier GetCall(IDataConnection dataConnection, Call call)
      {
        return new CallReadableIdentifier { CallCode = call.CallCode, Description = call.Description };
      }
    }

    /// <inheritdoc/>
    public override string GetReadableIdentifier(IDataConnection connection)
    {
      return this.GetReadableIdentifier(connection, ReadableIdentifierType.CodeAndDescription);
    }

    public string GetReadableIdentifier(IDataConnection dataConnection,
      ReadableIdentifierType layout = ReadableIdentifierType.CodeAndDescription, string customIdentifierSeparator = null)
    {
      CallReadableIdentifier identifier = CallReadableIdentifier.GetCall(dataConnection, this);
      // The code and description are combined according to the layout, then wrapped into an entity
      // line labelled with the type name.
      string readableIdentifier =
        Model.ComposeReadableIdentifier(typeof(Call).Name, identifier.CallCode, identifier.Description, layout,
          customIdentifierSeparator);
      readableIdentifier = Model.ComposeEntityReadableIdentifierLine(typeof(Call).Name, readableIdentifier);
      return readableIdentifier;
    }

    public static void TableMaintenance(IDataConnection connection, bool recreateTables)
    {
      connection.MaintainEditableTable<Call, Call.History>(recreateTables);
    }
  }
}
