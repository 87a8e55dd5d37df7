using System;
using System.Collections.Generic;
using System.Linq;

using SQLite;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.Entities
{
  public class SyncStatus : UpdatableEntity
  {
    public enum Type
    {
      Unknown,
      DownSync,
      UpSync,
      ImageSync,
      DocumentMetaDataDownSync,
      DocumentDownSync,
      LabelDownSync
    }

    public SyncStatus()
    {
      Status = SyncServiceStatus.Undetermined;
      SyncAction = "";
    }

    [PrimaryKey, AutoIncrement]
    public override int? Id
    {
      get { return GetValue<int?>("Id"); }
      set { SetValue("Id", value); }
    }

    [Column("SyncType"), MaxLength(30)]
    public string SyncTypeString
    {
      get { return GetValue<string>("SyncType"); }
      set { SetValue("SyncType", value); }
    }

    [Ignore]
    public Type SyncType
    {
      get { return GetEnum<Type>("SyncType"); }
      set { SetEnum("SyncType", value); }
    }

    [MaxLength(30)]
    public string SyncAction
    {
      get { return GetValue<string>("SyncAction"); }
      set { SetValue("SyncAction", value); }
    }

    public bool InitialLoad
    {
      get { return GetValue<bool>("InitialLoad"); }
      set { SetValue("InitialLoad", value); }
    }

    /// <summary>
    /// Sync Manager can do filtered syncs on objects. That happens when a services subscribes to hint events. A service
    /// can be subscribed an entity, where a hint event is fired not only for that entity but also for some related entities
    /// as well. For example, service is subscribed to ORDER entity syncs, where hint event is fired for ORDER and ORDER_LINE.
    /// When SM syncs ORDER and ORDER_LINE it uses optimized filtering of ORDER_LINE data by ORDER. This property indicates if
    /// a sync is filtered by the given entity. In above example for ORDER sync IsSingleObject flag is false and for ORDER_LINE
    /// sync IsSingleObject is true.
    /// 
    /// This is relevant only for DownSyncs.
    /// </summary>
    public bool IsSingleObject
    {
      get { return GetValue<bool>("IsSingleObject"); }
      set { SetValue("IsSingleObject", value); }
    }

    [Column("Status"), MaxLength(25)]
    public string StatusString
    {
      get { return GetValue<string>("Status"); }
      set { SetValue("Status", value); }
    }

    [Ignore]
    public SyncServiceStatus Status
    {
      get { return GetEnum<SyncServiceStatus>("Status"); }
      set { SetEnum("Status", value); }
    }

    public DateTime? ServerStartTime
    {
      get { return GetValue<DateTime?>("StartTime"); }
      set { SetValue("StartTime", value); }
    }

    public DateTime? ServerEndTime
    {
      get { return GetValue<DateTime?>("FinishTime"); }
      set { SetValue("FinishTime", value); }
    }

    /// <summary>
    /// The First time we attempted to take an action.  Use this time as your beginning timestamp, until you have
    /// logic to detect the beginning of a SyncQueue.
    /// </summary>
    public DateTime? FirstTryTime
    {
      get { return GetValue<DateTime?>("RetryTime"); }
      set { SetValue("RetryTime", value); }
    }

    /// <summary>
    /// Count of the number of times we attempt to process a record.  Note, this does NOT mean the record was successfully 
    /// processed after the 3 time.
    /// </summary>
    public int? RetryCount
    {
      get { return GetValue<int?>("RetryCount"); }
      set { SetValue("RetryCount", value); }
    }
    public DateTime RecordDate
    {
      get { return GetValue<DateTime>("RecordDate"); }
      set { SetValue("RecordDate", value); }
    }

    /// <summary>
    /// Update an existing sync status or create a new one based on parameters.
    /// </summary>
    /// <param name="connection">SQL connection.</param>
    /// <param name="syncStatus">Existing SyncStatus object, if present.</param>
    /// <param name="syncType">Sync Type.</param>
    /// <param name="syncAction">Sync main action.</param>
    /// <param name="syncServiceStatus">Result status.</param>
    /// <param name="latestChangesLog">Changes log object with start and end times.</param>
    /// <param name="syncStatusId">Id of an existing record to update.</param>
    /// <param name="isSingleObject">Was this a sync of one object?</param>
    /// <returns>Existing or newly created SyncStatus object.</returns>
    public static SyncStatus UpdateSyncStatus(IDataConnection connection, SyncStatus syncStatus, Type syncType, string syncAction, 
      SyncServiceStatus syncServiceStatus, LatestChangesLog latestChangesLog = null, int? syncStatusId = null, bool isSingleObject = false)
    {
      // Serialises the whole find-or-create-and-write sequence within this process, so two callers
      // cannot both create a new record for the same attempt.
      lock (_syncLock)
      {
        SyncStatus syncObject = null;

        // With no object passed in, a retry is matched to the newest record of the same type and
        // action that ended in NoConnection or NoSyncData. Passing an id looks that record up
        // directly instead.
        if (syncStatus == null)
        {
          string query = "";

          if (!syncStatusId.HasValue)
          {
            query = @"SELECT * FROM SyncStatus WHERE SyncType = ? " +
            "AND SyncAction = ? " +
            "AND (Status = ? OR Status = ?) " +
            "ORDER BY Id DESC LIMIT 1";

            syncObject = connection.Query<SyncStatus>(query,
              Utils.EnumToLnString(syncType),
              syncAction,
              Utils.EnumToLnString(SyncServiceStatus.NoConnection),
              Utils.EnumToLnString(SyncServiceStatus.NoSyncData)
            ).FirstOrDefault();
          }
          else
          {
            query = @"SELECT * FROM SyncStatus WHERE Id = ?";
            syncObject = connection.Query<SyncStatus>(query, syncStatusId.GetValueOrDefault()).FirstOrDefault();
          }
        }

        // Only a found record moving to InProgress counts as a retry. Retry bookkeeping is applied
        // only to a looked-up record, never to a passed-in syncStatus.
        if (syncObject != null && syncServiceStatus == SyncServiceStatus.InProgress)
        {
          syncObject.RetryCount = (syncObject.RetryCount.GetValueOrDefault(0) + 1);

          if (latestChangesLog != null && syncType == SyncStatus.Type.DownSync)
          {
            syncObject.ServerStartTime = latestChangesLog.StartTime;

            if (ServerEndTimeMustBeFilled(syncAction))
            {
              syncObject.ServerEndTime = latestChangesLog.EndTime;
            }
          }

          if (syncObject.FirstTryTime == null)
          {
            // The first retry copies the record's original write time. Later retries leave it
            // alone, so it keeps the time of the first attempt.
            syncObject.FirstTryTime = syncObject.RecordDate;
          }
        }

        // A passed-in object always wins, replacing any record found above.
        if (syncStatus != null)
        {
          syncObject = syncStatus;
        }

        if (syncObject == null)
        {
          syncObject = NewSyncStatus(connection, syncType, syncAction, syncServiceStatus, latestChangesLog, isSingleObject);
        }
        else
        {
          // The action is overwritten only when an explicit id was given; a match by type and
          // action already has the same action.
          if (syncStatusId != null)
            syncObject.SyncAction = syncAction;

          syncObject.IsSingleObject = isSingleObject;
          syncObject.Status = syncServiceStatus;

          // No write happens during sign-out, but the updated in-memory object is still returned.
          if (!CommonAppCore.IsSigningOut)
            syncObject.Write(connection);
        }

        return syncObject;
      }
    }

    /// <summary>
    /// Used only when no record was found or passed. It always writes, even during sign-out.
    /// </summary>
    private static SyncStatus NewSyncStatus<T>(IDataConnection connection, Type syncType, string syncAction,
      SyncServiceStatus syncServiceStatus, T latestChangesLog, bool isSingleObject=false)
      where T : LatestChangesLog
    {
      var syncStatus = new SyncStatus
      {
        SyncType = syncType,
        SyncAction = syncAction,
        Status = syncServiceStatus
      };

      if (latestChangesLog != null && syncType == SyncStatus.Type.DownSync)
      {
        syncStatus.InitialLoad = latestChangesLog.GetInitialLoad();
        syncStatus.ServerStartTime = latestChangesLog.StartTime;

        if (ServerEndTimeMustBeFilled(syncAction))
        {
          syncStatus.ServerEndTime = latestChangesLog.EndTime;
        }
      }

      syncStatus.IsSingleObject = isSingleObject;
      syncStatus.Write(connection);

      return syncStatus;
    }

    /// <summary>SyncStatus records are also used by IMAGE and LABEL syncs, where no changes are available.
    ///  So no final date is required for those, otherwise need to have a valid changes end date</summary>
    private static bool ServerEndTimeMustBeFilled(string syncAction)
    {
      return (string.IsNullOrWhiteSpace(syncAction) ||
              Utils.ParseLnEnum(syncAction, DownSyncAction.AllData) != DownSyncAction.ObjectsFromDownSyncQueue);

    }

    public void Write(IDataConnection connection)
    {
      // Every write stamps RecordDate with the current UTC time, so RecordDate means last write,
      // not creation.
      RecordDate = DateTimeUtils.GetUtcNow();
      connection.WriteObject(this);
    }

    /// <summary>Get the High Watermark (highest successful download end time) from the database</summary>
    public static DateTime? GetHighestServerEndDate(IDataConnection connection)
    {
      DateTime? result = null;
      try
      {
        // Only full-data, unfiltered successful downsyncs count. The NOT and COALESCE conditions
        // together treat a null IsSingleObject as false.
        string query = @"SELECT MAX(ServerEndTime) AS ServerEndTime FROM SyncStatus " +
          "WHERE Status = ? AND SyncType = ? AND SyncAction = ? AND NOT IsSingleObject AND COALESCE(IsSingleObject,0) = 0";

        result = (connection.Query<SyncStatus>(query,
          Utils.EnumToLnString(SyncServiceStatus.Success),
          Utils.EnumToLnString(SyncStatus.Type.DownSync),
          Utils.EnumToLnString(DownSyncAction.AllData)
          ).FirstOrDefault()).ServerEndTime;
      }
      catch (Exception ex)
      {
        if (!connection.IsOpen())
          Logger.Error("Tried to run SyncStatus.GetHighestEndDate while database connection was closed.");
        Logger.Error(ex);
        // Any failure here, including a closed connection, turns into an app-close error instead
        // of returning null.
        throw new AppCloseException(CommonAppCore.LabelDictionary["UnexpectedErrorRestart"].LabelText, ex);
      }
      return result;
    }

    public static DateTime? GetLatestSuccessFullSyncDate(IDataConnection connection, SyncStatus.Type syncType)
    {
      DateTime? result = null;

      // With a closed connection the result is null. An open connection with no matching rows
      // returns RecordDate's default value, not null.
      if (connection.IsOpen())
      {
        string query = @"SELECT MAX(RecordDate) AS RecordDate FROM SyncStatus WHERE (Status = ?1 OR Status = ?2)   AND SyncType = ?3";

        var data = connection.Query<SyncStatus>(query, Utils.EnumToLnString(SyncServiceStatus.Success), Utils.EnumToLnString(SyncServiceStatus.NoSyncData), Utils.EnumToLnString(syncType));

        result = (data.FirstOrDefault()).RecordDate;
      }
      return result;
    }

    /// <summary>
    /// Removes records older than retentionDate. Once a high watermark exists, the record that
    /// holds it is always kept, so the next downsync still finds its start point.
    /// </summary>
    public static int CleanUp(IDataConnection connection, DateTime retentionDate)
    {
      string query = @"DELETE FROM SyncStatus WHERE [RecordDate] < @retentionDate";
      DateTime? lastEndDate = GetHighestServerEndDate(connection);
      if (lastEndDate != null)
      {
        query += " AND (ServerEndtime IS NULL OR ServerEndtime < @lastServerEndTime)";
      }
      DataCommand cmd = new DataCommand(connection, query);
      cmd.Bind("@retentionDate", retentionDate);
      if (lastEndDate != null)
      {
        cmd.Bind("@lastServerEndTime", lastEndDate);
      }

      return cmd.ExecuteNonQuery();
    }

    private static object _syncLock = new object();
  }
}
