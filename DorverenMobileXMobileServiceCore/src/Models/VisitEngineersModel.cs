/*
 * Lists the distinct service engineers, with names from Employee, for assignments chosen in one of
 * four ways: by visit, by a set of activity keys, by every visit containing one assignment, or by
 * those visits narrowed to one activity line. Each query joins Assignment to Activity, so only
 * assignments with a matching activity count. The employee join is a left join, so an engineer
 * without an Employee row comes back with a null name.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using SQLite;
using System.Collections.Generic;
using System.Text;

namespace Dorveren.MobileX.MobileService.Core.Models
{
  public class VisitEngineersModel : Model
  {
      public string ServiceEngineerId
    {
      get
      {
        return GetValue<string>("ServiceEngineerId");
      }
      set
      {
        SetValue("ServiceEngineerId", value);
      }
    }

    public string ServiceEngineerName
    {
      get
      {
        return GetValue<string>("ServiceEngineerName");
      }
      set
      {
        SetValue("ServiceEngineerName", value);
      }
    }

    public static List<VisitEngineersModel> GetServiceEngineers(VisitModel visit)
    {
      var sql = @"SELECT DISTINCT ASS.ServiceEngineerId AS ServiceEngineerId,EMP.Name AS ServiceEngineerName FROM VisitAssignment AS VTA
                    JOIN Assignment AS ASS ON ASS.Pk = VTA.AssignmentPk
                    JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode
                      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber
                    LEFT JOIN Employee AS EMP ON EMP.EmployeeCode = ASS.ServiceEngineerId
                    WHERE VTA.VisitId = ?";

      return CommonAppCore.DataConnection.Query<VisitEngineersModel>(sql,visit.Id);
    }
    /// <summary>
    /// Appends one ACT.Pk = ? test per key, joined by OR; for three keys the WHERE reads ACT.Pk = ?
    /// OR ACT.Pk = ? OR ACT.Pk = ?, and the keys bind in list order.
    /// </summary>
    public static List<VisitEngineersModel> GetServiceEngineers(List<string> activityPks)
    {
      var sql = @"SELECT DISTINCT ASS.ServiceEngineerId AS ServiceEngineerId,EMP.Name AS ServiceEngineerName FROM
                    Activity AS ACT 
                    JOIN Assignment AS ASS ON ASS.ServiceOrderCode = ACT.ServiceOrderCode
                      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber
                    LEFT JOIN Employee AS EMP ON EMP.EmployeeCode = ASS.ServiceEngineerId                    
                    WHERE";

      var predicate = new StringBuilder();
      var op = "";
      for (int i = 0; i < activityPks.Count; i++)
      {
        predicate.AppendFormat(" {0} ACT.Pk = ?", op);
        op = "OR";
      }

      // Copies the keys into an object array because Query takes its bind values as params
      // object[]; passing the list itself would bind it as a single value.
      object[] args = new List<object>(activityPks).ToArray();
      return CommonAppCore.DataConnection.Query<VisitEngineersModel>(sql + predicate.ToString(), args);
    }


    /// <summary>
    /// Finds every visit that contains the given assignment Pk and returns the engineers of all
    /// assignments on those visits, so engineers who share a visit with that assignment are
    /// included.
    /// </summary>
    public static List<VisitEngineersModel> GetVisitServiceEngineers(IPrimaryKey assignment)
    {
      var sql = @"SELECT DISTINCT ASS.ServiceEngineerId AS ServiceEngineerId,EMP.Name AS ServiceEngineerName FROM VisitAssignment AS VTA
                    JOIN Assignment AS ASS ON ASS.Pk = VTA.AssignmentPk
                    JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode
                    AND ASS.ActivityLineNumber = ACT.ActivityLineNumber
                    LEFT JOIN Employee AS EMP ON EMP.EmployeeCode = ASS.ServiceEngineerId
                    WHERE VTA.VisitId IN
                    ( SELECT DISTINCT VisitId FROM VisitAssignment WHERE AssignmentPk = ?1 )";

      return CommonAppCore.DataConnection.Query<VisitEngineersModel>(sql,assignment.Pk);
    }

    /// <summary>
    /// Same visit scope as GetVisitServiceEngineers, keeping only assignments whose activity line
    /// number equals activityLineNumber.
    /// </summary>
    public static List<VisitEngineersModel> GetActivityServiceEngineers(IPrimaryKey assignment, int activityLineNumber)
    {
      var sql = @"SELECT DISTINCT ASS.ServiceEngineerId AS ServiceEngineerId,EMP.Name AS ServiceEngineerName FROM VisitAssignment AS VTA
                    JOIN Assignment AS ASS ON ASS.Pk = VTA.AssignmentPk
                    JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode
                    AND ASS.ActivityLineNumber = ACT.ActivityLineNumber
                    LEFT JOIN Employee AS EMP ON EMP.EmployeeCode = ASS.ServiceEngineerId
                    WHERE VTA.VisitId IN
                    ( SELECT DISTINCT VisitId FROM VisitAssignment WHERE AssignmentPk = ?1 ) AND ASS.ActivityLineNumber = ?2";

      return CommonAppCore.DataConnection.Query<VisitEngineersModel>(sql, assignment.Pk, activityLineNumber);
    }
  }
}
