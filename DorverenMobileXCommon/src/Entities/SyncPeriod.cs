using System;
using SQLite;
using System.Linq;

namespace Dorveren.MobileX.Common.Entities
{
  /// <summary>
  /// Represents the last downsync period used in the last attempt.
  /// </summary>
  public class SyncPeriod : UpdatableEntity
  {
    public SyncPeriod() { }

    [PrimaryKey, AutoIncrement]
    public override int? Id
    {
      get { return GetValue<int?>("Id"); }
      set { SetValue("Id", value); }
    }

    public string JobName
    {
      get { return GetValue<string>("JobName"); }
      set { SetValue("JobName", value); }
    }

    public DateTime? ActualStartDate
    {
      get { return GetValue<DateTime?>("ActualStartDate"); }
      set { SetValue<DateTime?>("ActualStartDate", value); }
    }

    public DateTime? ActualEndDate
    {
      get { return GetValue<DateTime?>("ActualEndDate"); }
      set { SetValue<DateTime?>("ActualEndDate", value); }
    }

    /// <summary>
    /// Overwrites both dates, including with null, and persists straight away.
    /// </summary>
    public void UpdateSyncPeriod(IDataConnection connection, DateTime? startDate, DateTime? endDate)
    {
      ActualStartDate = startDate;
      ActualEndDate = endDate;

      Write(connection);
    }

    public void Write(IDataConnection connection)
    {
      connection.WriteObject(this);
    }

    /// <summary>
    /// Returns a period for a job or null if period data are not found.
    /// </summary>
    /// <param name="jobName">Downsync job name.</param>
    /// <returns>SyncPeriod instance</returns>
    public static SyncPeriod GetSyncPeriod(IDataConnection connection, string jobName)
    {
      string query = @"SELECT * FROM SyncPeriod WHERE JobName = ?1";
      return connection.Query<SyncPeriod>(query, jobName).FirstOrDefault();
    }

    /// <summary>
    /// Updates a period for a job passed in or adds if it doesn't exist
    /// </summary>
    /// <param name="connection">Open Data Connection</param>
    /// <param name="jobName">Downsync job name.</param>
    /// <param name="startDate">Start date.</param>
    /// <param name="endDate">End date.</param>
    /// <returns>WriteResult</returns>
    public static WriteResult UpdateSyncPeriod(IDataConnection connection, string jobName, DateTime? startDate, DateTime? endDate)
    {
      WriteResult result = new WriteResult();

      // Query syncperiod based on job name
      string query = @"SELECT * FROM SyncPeriod WHERE JobName = ?1";
      // More than one row per job name is possible, so every matching row is updated and counted.
      var syncPeriods = connection.Query<SyncPeriod>(query, jobName);
      if (syncPeriods.Count == 0)
      {
        // New entry
        var syncPeriod = New<SyncPeriod>();
        syncPeriod.JobName = jobName;
        syncPeriod.UpdateSyncPeriod(connection, startDate, endDate);
        result.RecordsWritten++;
      }
      else
      {
        // Update existing entry
        foreach (var syncPeriod in syncPeriods)
        {
          syncPeriod.UpdateSyncPeriod(connection, startDate, endDate);
          result.RecordsWritten++;
        }
      }
      return result;
    }

    /// <summary>
    /// Removes any sync period records for a job.
    /// </summary>
    /// <param name="connection">Open Data Connection</param>
    /// <param name="jobName">Job Name</param>
    public static void DeleteSyncPeriod(IDataConnection connection, string jobName)
    {
      // Removes every row for the job, so the next IsPeriodChanged call returns false until a
      // period is stored again.
      string query = @"DELETE FROM SyncPeriod WHERE JobName = @jobName";
      DataCommand cmd = new DataCommand(connection, query);
      cmd.Bind("@jobName", jobName);
      cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Check period change to see whether we should perform full re-import in case bookmark is older than a period range.
    /// </summary>
    /// <param name="connection">Open Data Connection</param>
    /// <param name="jobName">Job Name</param>
    /// <param name="currentStartDate">Current Period Start Date</param>
    /// <param name="currentEndDate">Current Period End Date</param>
    public static bool IsPeriodChanged(IDataConnection connection, string jobName, DateTime? currentStartDate, DateTime? currentEndDate)
    {
      bool periodChanged = false;

      var syncPeriod = GetSyncPeriod(connection, jobName);
      if (syncPeriod != null)
      {
        if (syncPeriod.ActualStartDate.GetValueOrDefault(DateTime.MinValue) != currentStartDate.GetValueOrDefault(DateTime.MinValue) ||
          syncPeriod.ActualEndDate.GetValueOrDefault(DateTime.MaxValue) != currentEndDate.GetValueOrDefault(DateTime.MaxValue))
        {
          periodChanged = true;
        }
      }
      return periodChanged;
    }
  }
}
