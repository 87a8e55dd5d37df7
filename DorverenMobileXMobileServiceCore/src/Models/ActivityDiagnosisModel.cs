/*
 * Holds the diagnosis fields of one activity, meaning reported, expected and actual problem and
 * solution codes with their texts, together with the assignment text and service order text. It
 * writes edited values back to the Activity entity. GetDiagnosis loads the model by joining
 * Activity, ServiceOrder and Assignment on the assignment's key. Update is the write path: it
 * returns early for unchanged models, strips invalid XML characters from edited problem and
 * solution text, runs Validate, then reads the Activity by Pk, copies the dirty values onto it and
 * saves. GetProblem and GetSolution look up the entities behind the code fields through the shared
 * data connection.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.App;
using System.Collections.Generic;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Derives from Model, not UpdatableEntity, and has no table of its own. Writes go through the
    /// static Update method, which targets the Activity entity.
    /// </summary>
    public class ActivityDiagnosisModel : Model
    {
        /// <summary>
        /// Filled from the activity's Id column by GetDiagnosis; Update locates the record by Pk
        /// instead.
        /// </summary>
        public int Id
        {
            get { return GetValue<int>("Id"); }
            set { SetValue("Id", value); }
        }

        /// <summary>
        /// The activity's key, which Update passes to connection.Read&lt;Activity&gt;. It must name
        /// an existing activity for a save to happen; otherwise Update reports
        /// NoUpdatableRecordFound.
        /// </summary>
        public string Pk
        {
            get { return GetValue<string>("Pk"); }
            set { SetValue("Pk", value); }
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

        public string ServiceOrderCode
        {
            get { return GetValue<string>("ServiceOrderCode"); }
            set { SetValue("ServiceOrderCode", value); }
        }

        /// <summary>
        /// An integer, as on the activity the diagnosis is copied onto.
        /// </summary>
        public int ActivityLineNumber
        {
            get { return GetValue<int>("ActivityLineNumber"); }
            set { SetValue("ActivityLineNumber", value); }
        }

        public string AssignmentText
        {
            get { return GetValue<string>("AssignmentText"); }
            set { SetValue("AssignmentText", value); }
        }

        public string ReportedProblemCode
        {
            get { return GetValue<string>("ReportedProblemCode"); }
            set { SetValue("ReportedProblemCode", value); }
        }

        /// <summary>
        /// A plain auto-property kept outside the value store that GetValue and SetValue use. The
        /// GetDiagnosis query selects no display text, so it stays null until a caller sets it. The
        /// same holds for ExpectedProblemDisplayText and ExpectedSolutionDisplayText.
        /// </summary>
        public string ReportedProblemDisplayText { get; set; }

        public string ExpectedProblemCode
        {
            get { return GetValue<string>("ExpectedProblemCode"); }
            set { SetValue("ExpectedProblemCode", value); }
        }

        public string ExpectedProblemDisplayText { get; set; }

        public string ExpectedSolutionCode
        {
            get { return GetValue<string>("ExpectedSolutionCode"); }
            set { SetValue("ExpectedSolutionCode", value); }
        }

        public string ExpectedSolutionDisplayText { get; set; }

        /// <summary>
        /// ActualProblemCode and ActualSolutionCode have no display-text properties here.
        /// GetProblem and GetSolution resolve any of the problem or solution codes to their
        /// entities.
        /// </summary>
        public string ActualProblemCode
        {
            get { return GetValue<string>("ActualProblemCode"); }
            set { SetValue("ActualProblemCode", value); }
        }

        public string ActualSolutionCode
        {
            get { return GetValue<string>("ActualSolutionCode"); }
            set { SetValue("ActualSolutionCode", value); }
        }

        /// <summary>
        /// ProblemText and SolutionText are passed through XmlCleaning.RemoveInvalidXmlChars by
        /// AddCustomChanges when they are new or edited, before each save.
        /// </summary>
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

        /// <summary>
        /// Loaded from the activity's Call column, which the query renames to this property's name.
        /// </summary>
        public string ActivityCall
        {
            get { return GetValue<string>("ActivityCall"); }
            set { SetValue("ActivityCall", value); }
        }

        /// <summary>
        /// Comes from the ServiceOrder row, so all activities of one service order share the same
        /// OrderText.
        /// </summary>
        public string OrderText
        {
            get { return GetValue<string>("OrderText"); }
            set { SetValue("OrderText", value); }
        }



        /// <summary>
        /// Load activity, service order and assignment for parameter
        /// </summary>
        /// <param name="assignment"></param>
        /// <returns></returns>
        internal static ActivityDiagnosisModel GetDiagnosis(AssignmentModel assignment)
        {
            // The inner joins mean no row comes back when the service order or any assignment is
            // missing for the activity. The assignment line is filtered too, so the row holds this
            // assignment's text.
            string query = @"
                            SELECT  ACT.Id        AS Id, 
                                    ACT.Pk        AS Pk,
                                    ACT.ServiceOrderCode AS ServiceOrderCode, 
                                    ACT.ActivityLineNumber AS ActivityLineNumber, 
                                    ACT.Description AS ActivityDescription,
                                    ACT.ReportedProblemCode AS ReportedProblemCode,
                                    ACT.ExpectedProblemCode AS ExpectedProblemCode,
                                    ACT.ExpectedSolutionCode AS ExpectedSolutionCode, 
                                    ACT.ActualProblemCode AS ActualProblemCode, 
                                    ACT.ActualSolutionCode AS ActualSolutionCode,
                                    ACT.ProblemText AS ProblemText,
                                    ACT.SolutionText AS SolutionText,
                                    ACT.ActivityText AS ActivityText,
                                    ACT.Call as ActivityCall,
                                    ASS.AssignmentText AS AssignmentText, 
                                    SOR.OrderText AS OrderText                                                                        
                            FROM Activity AS ACT
                            JOIN ServiceOrder AS SOR ON SOR.ServiceOrderCode = ACT.ServiceOrderCode
                            JOIN Assignment AS ASS ON ASS.ServiceOrderCode = ACT.ServiceOrderCode
                                                    AND ASS.ActivityLineNumber = ACT.ActivityLineNumber
                            WHERE ACT.ServiceOrderCode = ?
                            AND ACT.ActivityLineNumber = ?
                            AND ASS.AssignmentLineNumber = ?
                            ";

            // The three arguments fill the ? placeholders in order, and a null assignment throws
            // here. The method returns the first row, or null when the joins match nothing.
            List<ActivityDiagnosisModel> resultList = CommonAppCore.DataConnection.Query<ActivityDiagnosisModel>(query, assignment.ServiceOrderCode, assignment.ActivityLineNumber, assignment.AssignmentLineNumber);
            if (resultList.Count > 0)
                return resultList[0];
            else
                return null;
        }

        /// <summary>
        /// Resolves a problem code, such as ReportedProblemCode or ActualProblemCode, through
        /// CommonAppCore.DataConnection rather than through a connection passed in by the caller.
        /// </summary>
        internal static MobileService.Core.Entities.Problem GetProblem(string problemCode)
        {
            return MobileService.Core.Entities.Problem.GetProblem(CommonAppCore.DataConnection, problemCode);
        }

        internal static MobileService.Core.Entities.Solution GetSolution(string solutionCode)
        {
            return MobileService.Core.Entities.Solution.GetSolution(CommonAppCore.DataConnection, solutionCode);
        }


        /// <summary>
        /// Writes the model back onto its Activity record and reports the outcome in a WriteResult.
        /// An unchanged model returns an empty WriteResult without touching the database, unless
        /// forceWrite is set or updateAction is Delete.
        /// </summary>
        public static WriteResult Update(IDataConnection connection, ActivityDiagnosisModel validatableModel, MobileService.Core.Entities.Activity originalEntityInstance = null, UpdateAction updateAction = UpdateAction.UpdateOnlyDirty, bool forceWrite = false)
        {
            //No need to update server side, just return                            
            if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.Delete)
                return new WriteResult();

            // Runs before Validate and before the values are copied onto the entity, so the
            // cleaned text is what gets saved.
            AddCustomChanges(validatableModel);

            // Validate performs no checks and returns a fresh WriteResult, so whether the write
            // goes ahead depends on that result's initial WriteState.
            WriteResult result = Validate(connection, validatableModel);

            if (result.WriteState != Common.WriteState.NotValid)
            {
                // The model's Pk locates the stored activity. If no record is found, the update
                // ends with NoUpdatableRecordFound and nothing is written.
                Activity entityInstance = connection.Read<Activity>(validatableModel.Pk);
                if (entityInstance == null)
                {
                    result.WriteState = WriteState.NoUpdatableRecordFound;
                }
                else
                {
                    // Only the values marked dirty on the model are copied, so unchanged fields of
                    // the stored activity keep their values. The Save result then replaces the
                    // validation result.
                    entityInstance.UpdateOnlyDirty(validatableModel);
                    result = entityInstance.Save(connection);

                    // The original values are refreshed only after a successful save. After a
                    // failed save they are left as they were.
                    if (result.IsSuccessful)
                        validatableModel.UpdateOriginalValues();
                }
            }

            return result;
        }

        /// <summary>
        /// Each text is cleaned only when it is non-empty and either the model is new or that field
        /// changed, so untouched stored text is not rewritten. Writing back the cleaned value goes
        /// through the property setter like any other edit.
        /// </summary>
        private static void AddCustomChanges(ActivityDiagnosisModel validatableModel)
        {
            if (!string.IsNullOrEmpty(validatableModel.ProblemText))
                if (validatableModel.EntityState == EntityState.New
                    || validatableModel.IsDirty("ProblemText"))
                    validatableModel.ProblemText = XmlCleaning.RemoveInvalidXmlChars(validatableModel.ProblemText);

            if (!string.IsNullOrEmpty(validatableModel.SolutionText))
                if (validatableModel.EntityState == EntityState.New
                    || validatableModel.IsDirty("SolutionText"))
                    validatableModel.SolutionText = XmlCleaning.RemoveInvalidXmlChars(validatableModel.SolutionText);
        }

        /// <summary>
        /// Performs no checks and always returns a new WriteResult.
        /// </summary>
        private static WriteResult Validate(IDataConnection connection, ActivityDiagnosisModel validatableModel)
        {
            return new WriteResult();
        }        
    }
}
