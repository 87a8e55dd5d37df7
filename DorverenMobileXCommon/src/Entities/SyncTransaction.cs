/*
 * Creates and reads SyncTransaction rows that link UpSyncQueue records under one id.
 * CreateNewTransaction takes the next id as one above the larger of the highest id here and the
 * highest transaction id in UpSyncQueue, so a new id repeats neither table's current maximum. The
 * new row is written through the caller's connection, while the id lookup and Read go through
 * CommonAppCore.DataConnection.
 */
using System;
using SQLite;
using System.Linq;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.Entities
{
  /// <summary>
  /// Represents a transaction for linking UpSyncQueue records along with any other SyncQueue record that might be created.
  /// </summary>
  public class SyncTransaction : UpdatableEntity
  {
    [PrimaryKey, AutoIncrement]
    public override int? Id
    {
      get { return GetValue<int?>("Id"); }
      set { SetValue("Id", value); }
    }

    [MaxLength(25)]
    public string Action
    {
      get { return GetValue<string>("Action"); }
      set { SetNewValue(value, "Action"); }
    }

    public string ObjectIdentificationText
    {
      get { return GetValue<string>("ObjectIdentificationText"); }
      set { SetNewValue(value, "ObjectIdentificationText"); }
    }

    public static int CreateNewTransaction(IDataConnection connection, string action = "", string objectIdentificationText = "")
    {
      // For example, a highest SyncTransaction id of 7 and a highest UpSyncQueue transaction id of
      // 9 give 10; with both tables empty the first id is 1.
      var softLinkId = Math.Max(GetHighestTransactionId(), UpSyncQueue.GetHighestTransactionId()) + 1;
      var syncTransaction = new SyncTransaction { Id = softLinkId, Action = action, ObjectIdentificationText = objectIdentificationText };
      syncTransaction.Write(connection);

      return syncTransaction.Id.GetValueOrDefault();
    }

    /// <summary>
    /// Returns the highest SoftLinkId in the SyncTransaction table.
    /// Used for cross-referencing transaction ids across UpSyncQueue and SyncTransaction tables.
    /// </summary>
    public static int GetHighestTransactionId()
    {
      int highestTransactionId = 0;
      // Only the top row is read; an empty table or a null Id leaves the result at 0.
      string query = @"SELECT Id FROM SyncTransaction ORDER BY Id DESC LIMIT 1";
      var queryResult = CommonAppCore.DataConnection.Query<SyncTransaction>(query);
      if (queryResult.Count > 0)
      {
        if (queryResult[0].Id.HasValue)
        {
          highestTransactionId = queryResult[0].Id.Value;
        }
      }
      return highestTransactionId;
    }

    public void Write(IDataConnection connection)
    {
      connection.WriteObject(this);
    }

    public static SyncTransaction Read(int id)
    {
      return CommonAppCore.DataConnection.Read<SyncTransaction>(id);
    }
  }
}
