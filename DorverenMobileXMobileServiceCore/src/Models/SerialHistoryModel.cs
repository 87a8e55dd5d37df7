/*
 * Purges serial history older than historyStartDate. It first collects orders planned before the
 * date that also have an activity planned before it. It then deletes their rows from the order
 * table and five related tables, and finally deletes inspections that have no order code and were
 * measured before the date.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
  public class SerialHistoryModel : SerialHistory_Order
  {
    public static void CleanSerialHistory(IDataConnection connection, DateTime historyStartDate)
    {
      string sql = "SELECT DISTINCT OrderCode FROM SerialHistory_Order WHERE PlannedStartTime < ?1 AND OrderCode IN ( SELECT DISTINCT OrderCode FROM SerialHistory_Activity WHERE ActivityPlannedStartTime < ?1 )";

      IEnumerable<string> orders = connection.Query<SerialHistoryModel>(sql, historyStartDate)
                                               .Select(x => x.OrderCode?.Replace("'", "''"));
      string deleteStr = "DELETE FROM {0} WHERE OrderCode IN ('{1}')";
      string orderCodes = string.Join("','", orders);
      // When no order qualifies, the joined string is empty and the per-order deletes are skipped;
      // the delete of inspections without an order still runs.
      if (!string.IsNullOrEmpty(orderCodes))
      {
        sql = string.Format(deleteStr, "SerialHistory_Order", orderCodes);
        new DataCommand(connection, sql).ExecuteNonQuery();

        sql = string.Format(deleteStr, "SerialHistory_Activity", orderCodes);
        new DataCommand(connection, sql).ExecuteNonQuery();

        sql = string.Format(deleteStr, "SerialHistory_Assignment", orderCodes);
        new DataCommand(connection, sql).ExecuteNonQuery();

        sql = string.Format(deleteStr, "SerialHistory_MaterialCost", orderCodes);
        new DataCommand(connection, sql).ExecuteNonQuery();

        sql = string.Format(deleteStr, "SerialHistory_LaborCost", orderCodes);
        new DataCommand(connection, sql).ExecuteNonQuery();

        sql = string.Format(deleteStr, "SerialHistory_Inspection", orderCodes);
        new DataCommand(connection, sql).ExecuteNonQuery();
      }

      // Delete all inspections not associated with a work order
      deleteStr = "DELETE FROM SerialHistory_Inspection WHERE COALESCE(OrderCode,'') = '' AND MeasuredTime < @historystartdate";
      new DataCommand(connection, deleteStr)
             .Bind("@historystartdate", historyStartDate)
             .ExecuteNonQuery();
    }
  }
}
