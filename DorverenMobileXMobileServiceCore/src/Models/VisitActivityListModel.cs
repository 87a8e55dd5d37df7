/*
 * Holds the service order header shown with a visit's activity list, plus visit timing, priority
 * and status values kept in the inherited value store. The display-time properties are a second
 * view over the stored start and finish times, converting on read and on write.
 * GetActivityListOrder fills an instance from one ServiceOrder row, then derives
 * ProjectCodeDescription from the loaded project code and description.
 */
using System;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Models
{
  public class VisitActivityListModel : ActivityModel
  {
    public VisitActivityListModel()
    {

    }
    public VisitActivityListModel(VisitModel visitModel) : base()
    {

    }
    public string ItemDescription
    {
      get
      {
        return GetValue<string>("ItemDescription");
      }
      set
      {
        SetValue("ItemDescription", value);
      }
    }

    public VisitStatusResult VisitStatus
    {
      get
      {
        return GetValue<VisitStatusResult>("VisitStatus");
      }
      set
      {
        SetValue("VisitStatus", value);
      }
    }

    public string TranslatedStatus
    {
      get
      {
        return GetValue<string>("TranslatedStatus");
      }
      set
      {
        SetValue("TranslatedStatus", value);
      }
    }

    public DateTime? VisitEarliestStartTime
    {
      get
      {
        return GetValue<DateTime?>("VisitEarliestStartTime");
      }
      set
      {
        SetValue("VisitEarliestStartTime", value);
      }
    }

    public DateTime? VisitLatestFinishTime
    {
      get
      {
        return GetValue<DateTime?>("VisitLatestFinishTime");
      }
      set
      {
        SetValue("VisitLatestFinishTime", value);
      }
    }

    public int VisitPriorityValue
    {
      get
      {
        return GetValue<int>("VisitPriorityValue");
      }
      set
      {
        SetValue("VisitPriorityValue", value);
      }
    }

    public string VisitPriorityCode
    {
      get
      {
        return GetValue<string>("VisitPriorityCode");
      }
      set
      {
        SetValue("VisitPriorityCode", value);
      }
    }

    public string VisitPriorityDescription
    {
      get
      {
        return GetValue<string>("VisitPriorityDescription");
      }
      set
      {
        SetValue("VisitPriorityDescription", value);
      }
    }

    public string OrderText
    {
      get
      {
        return GetValue<string>("OrderText");
      }
      set
      {
        SetValue("OrderText", value);
      }
    }
    
    public string ReferenceA
    {
      get
      {
        return GetValue<string>("ReferenceA");
      }
      set
      {
        SetValue("ReferenceA", value);
      }
    }

    public string ReferenceB
    {
      get
      {
        return GetValue<string>("ReferenceB");
      }
      set
      {
        SetValue("ReferenceB", value);
      }
    }

    public string ProjectCodeDescription
    {
      get
      {
        return GetValue<string>("ProjectCodeDescription");
      }
      set
      {
        SetValue("ProjectCodeDescription", value);
      }
    }
    
    public DateTime? VisitEarliestStartDisplayTime
    {
      // Shares the VisitEarliestStartTime key with the raw property: reads pass through
      // GetDisplayDateTime and writes through SetUtcDateTime, so setting either property changes
      // what the other returns.
      get
      {
        return GetDisplayDateTime("VisitEarliestStartTime");
      }
      set
      {
        SetUtcDateTime("VisitEarliestStartTime", value);
      }
    }

    public DateTime? VisitLatestFinishDisplayTime
    {
      // Same pairing as above, over the VisitLatestFinishTime key.
      get
      {
        return GetDisplayDateTime("VisitLatestFinishTime");
      }
      set
      {
        SetUtcDateTime("VisitLatestFinishTime", value);
      }
    }

    /// <summary>
    /// Returns null when no ServiceOrder row has the given code. Only the selected columns are set,
    /// so visit times, priority and status stay unset on the returned object.
    /// </summary>
    public static VisitActivityListModel GetActivityListOrder(string serviceOrderCode)
    {
      var sql = @"SELECT SOR.ServiceOrderCode AS ServiceOrderCode, SOR.OrderText, SOR.ReferenceA, SOR.ReferenceB, SOR.Item, 
           SOR.ItemDescription, SOR.ProjectCode, SOR.ProjectDescription, SOR.ServiceDepartment AS ServiceDepartmentCode 
           FROM ServiceOrder AS SOR WHERE ServiceOrderCode = ?";
      VisitActivityListModel order;

      order =
         CommonAppCore.DataConnection.Query<VisitActivityListModel>(sql, serviceOrderCode).FirstOrDefault();

      if (order == null)
      {
        return null;
      }

      // Must run after the query, because ProjectCode and ProjectDescription only hold values once
      // the row has been loaded; Project is passed as the first argument.
      order.ProjectCodeDescription = Model.ComposeReadableIdentifier("Project", order.ProjectCode,
        order.ProjectDescription);

      return order;
    }
  }
}
