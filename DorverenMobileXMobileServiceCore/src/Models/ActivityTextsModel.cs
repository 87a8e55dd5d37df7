/*
 * Reads the free-text fields of service orders and of assignments with their activities from the
 * local database into property-bag models, whose values are stored through GetValue and SetValue
 * under the property's own name. ServiceOrderTextsModel reads one order by its code.
 * ActivityTextsModel reads texts either for one assignment or for every assignment that shares a
 * visit with it. Both public readers on ActivityTextsModel go through one private query builder,
 * and only its visit flag differs.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Declares no properties or queries of its own and adds nothing to Model.
    /// </summary>
    public class VisitTextsModel : Model
    {
        public VisitTextsModel()
        {
            
        }
    }

     public class ServiceOrderTextsModel : Model
    {
        /// <summary>
        /// The string key must match the selected column name so that rows from the query below
        /// fill this property.
        /// </summary>
        public  string ServiceOrderCode
        {
            get { return GetValue<string>("ServiceOrderCode"); }
            set { SetValue("ServiceOrderCode", value); }
        }
        public  string OrderText
        {
            get { return GetValue<string>("OrderText"); }
            set { SetValue("OrderText", value); }
        }

        /// <summary>
        /// Returns null when no order has the given code, because the read ends in FirstOrDefault.
        /// </summary>
        public static ServiceOrderTextsModel GetServiceOrderTextsModel(IDataConnection dataConnection, 
            string serviceOrderCode)
        {
            return ReadServiceOrderTextsModel(dataConnection, serviceOrderCode);
        }

        private static ServiceOrderTextsModel ReadServiceOrderTextsModel(IDataConnection dataConnection,
            string serviceOrderCode)
        {
            var query = "SELECT " +
                            " SOR.ServiceOrderCode, " +
                            " SOR.OrderText " +
                            " FROM ServiceOrder AS SOR WHERE SOR.ServiceOrderCode = ?1"; 
            // The code is bound to the ?1 positional placeholder, and a second matching row, if
            // any, is dropped.
            return dataConnection.Query<ServiceOrderTextsModel>(query, serviceOrderCode).FirstOrDefault();
        }
        
        public ServiceOrderTextsModel()
        {
            
        }
    }

    public class ActivityTextsModel : Model
    {
        public string ServiceOrderCode
        {
            get { return GetValue<string>("ServiceOrderCode"); }
            set { SetValue("ServiceOrderCode", value); }
        }

        /// <summary>
        /// Together with ServiceOrderCode and AssignmentLineNumber this identifies an assignment,
        /// the same triple the readers take as their key.
        /// </summary>
        public int ActivityLineNumber
        {
            get { return GetValue<int>("ActivityLineNumber"); }
            set { SetValue("ActivityLineNumber", value); }
        }

        /// <summary>
        /// AssignmentLineNumber is not among the columns selected by ReadActivityTextsModel, so
        /// that query does not fill it.
        /// </summary>
        public int AssignmentLineNumber
        {
            get { return GetValue<int>("AssignmentLineNumber"); }
            set { SetValue("AssignmentLineNumber", value); }
        }

        public string ActivityDescription
        {
            get { return GetValue<string>("ActivityDescription"); }
            set { SetValue("ActivityDescription", value); }
        }

        public string ActivityText
        {
            get { return GetValue<string>("ActivityText"); }
            set { SetValue("ActivityText", value); }
        }

        public string ProblemText
        {
            get { return GetValue<string>("ProblemText"); }
            set { SetValue("ProblemText", value); }
        }

        public string SolutionText
        {
            get { return GetValue<string>("SolutionText"); }
            set { SetValue("SolutionText", value); }
        }

        public string AssignmentText
        {
            get { return GetValue<string>("AssignmentText"); }
            set { SetValue("AssignmentText", value); }
        }

        /// <summary>
        /// Visit mode lists the texts of every assignment sharing a visit with the given one,
        /// including that assignment itself.
        /// </summary>
        public static List<ActivityTextsModel> GetActivityTextsModels(IDataConnection dataConnection,
            string serviceOrderCode, int activityLineNumber, int assignmentLineNumber)
        {
            return ReadActivityTextsModel(dataConnection, serviceOrderCode, activityLineNumber, assignmentLineNumber, true);
        }

        /// <summary>
        /// Despite the singular name this still returns a list, holding rows for the given
        /// assignment only.
        /// </summary>
        public static List<ActivityTextsModel> GetActivityTextsModel(IDataConnection dataConnection,
            string serviceOrderCode, int activityLineNumber, int assignmentLineNumber)
        {
            return ReadActivityTextsModel(dataConnection, serviceOrderCode, activityLineNumber,
                                          assignmentLineNumber, false);
        }

        /// <summary>
        /// VisitAssignment is joined twice on VisitId, so VTAV ranges over all assignments in the
        /// same visit as ASS. In visit mode VTAV is pinned to the target's Pk. For example, if the
        /// target X shares a visit with Y and Z, the rows are X, Y and Z. Otherwise VTAV must be
        /// ASS itself, and the key filter keeps only the target. Only rows for the current engineer
        /// with at least one non-empty text are kept. One row is produced per shared visit, so an
        /// assignment linked through several visits can repeat.
        /// </summary>
        private static List<ActivityTextsModel> ReadActivityTextsModel(IDataConnection dataConnection,
            string serviceOrderCode, int activityLineNumber, int assignmentLineNumber, bool visit = false)
        {
            var result = new List<ActivityTextsModel>();
            var query = "SELECT " +
                            " ASS.ServiceOrderCode, " +
                            " ASS.ActivityLineNumber, " +
                            " ASS.AssignmentText, " +
                            " ACT.Description AS ActivityDescription, " +
                            " ACT.ActivityText, " +
                            " ACT.ProblemText, " +
                            " ACT.SolutionText " +
                            " FROM Assignment AS ASS JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode AND " +
                            " ASS.ActivityLineNumber = ACT.ActivityLineNumber JOIN VisitAssignment AS VTA ON ASS.Pk = VTA.AssignmentPk" +
                            " JOIN VisitAssignment AS VTAV ON VTA.VisitId = VTAV.VisitId WHERE " +
                            " ASS.ServiceEngineerId = ?1 AND (COALESCE(ASS.AssignmentText, '') <> '' OR " +
                            " COALESCE(ACT.ActivityText, '') <> '' OR COALESCE(ACT.ProblemText, '') <> '' OR" +
                            " COALESCE(ACT.SolutionText, '') <> '') AND " +
                            (visit ? " VTAV.AssignmentPk = ?2" : " VTAV.AssignmentPk = ASS.Pk AND ASS.ServiceOrderCode = ?2 AND " +
                                                                 " ASS.ActivityLineNumber = ?3 AND " +
                                                                 " ASS.AssignmentLineNumber = ?4");
            // The number of bound arguments must match the placeholders of the chosen branch: ?1
            // and ?2 in visit mode, ?1 to ?4 otherwise.
            if (visit)
            {
                // The key triple is turned into the assignment's Pk here, because visit mode
                // filters on VisitAssignment.AssignmentPk rather than on the separate key columns.
                result =
                    dataConnection.Query<ActivityTextsModel>(query,
                    AppCore.CompanyPreferences.ServiceEngineerId,
                    Assignment.GetAssignmentPk(serviceOrderCode, activityLineNumber, assignmentLineNumber));
            }
            else
            {
                result = dataConnection.Query<ActivityTextsModel>(query,
                    AppCore.CompanyPreferences.ServiceEngineerId, serviceOrderCode, activityLineNumber,
                    assignmentLineNumber);
            }

            return result;
        }

     
        public ActivityTextsModel()
        {
            
        }
    }
}
