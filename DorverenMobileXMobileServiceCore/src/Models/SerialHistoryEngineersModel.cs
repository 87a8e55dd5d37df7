/*
 * Lists the distinct service engineers assigned within one serial history selection, taking each
 * engineer's name from the Employee table. GetSerialHistoryServiceEngineers picks a query by the
 * selection level of the logical keys and binds the selected Pk as its only parameter.
 */
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;


namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class SerialHistoryEngineersModel: Common.Model
    {
        public string ServiceEngineerId
        {
            get
            {
                return GetValue<string>();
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
                return GetValue<string>();
            }

            set
            {
                SetValue("ServiceEngineerName", value);
            }
        }

        public static List<VisitEngineersModel> GetSerialHistoryServiceEngineers(ISerialHistoryInfoLogicalKeys logicalKeys)
        {
            string query = "";
            // An order selection matches every assignment with the order's OrderCode. An activity
            // selection narrows the assignments to one activity by OrderCode and
            // ActivityLineNumber. For any other level the query text stays empty and is passed on
            // as it is.
            if (logicalKeys.SelectionLevel == SerialHistorySelectionLevel.Order)
            {
                // The LEFT JOIN keeps an assigned engineer who has no Employee row, with a null
                // ServiceEngineerName. DISTINCT collapses an engineer who is assigned more than
                // once.
                query = "SELECT DISTINCT HAS.ServiceEngineerId,EMP.Name AS ServiceEngineerName FROM SerialHistory_Order AS HOR JOIN SerialHistory_Assignment AS HAS ON HAS.OrderCode = HOR.OrderCode" + 
                        " LEFT JOIN Employee AS EMP ON EMP.EmployeeCode = HAS.ServiceEngineerId WHERE HOR.Pk = ?1";
            }
            else if (logicalKeys.SelectionLevel == SerialHistorySelectionLevel.Activity)
            {
                query = "SELECT DISTINCT HAS.ServiceEngineerId,EMP.Name AS ServiceEngineerName FROM SerialHistory_Assignment AS HAS JOIN SerialHistory_Activity AS HAC ON" +
                        " HAC.OrderCode = HAS.OrderCode AND HAC.ActivityLineNumber = HAS.ActivityLineNumber" + 
                        " LEFT JOIN Employee AS EMP ON EMP.EmployeeCode = HAS.ServiceEngineerId WHERE HAC.Pk = ?1";
            }

            return CommonAppCore.DataConnection.Query<VisitEngineersModel>(query, new object[] { logicalKeys.SelectedPk });
        }
    }
}
