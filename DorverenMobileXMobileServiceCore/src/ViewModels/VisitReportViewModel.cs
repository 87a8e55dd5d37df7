/*
 * Drives the visit report screen: it loads a visit, its holding visit record and the assignments
 * it covers, checks signatures, and writes the visit as actual or finalized. Refresh, Insert,
 * Update and Finalize each queue a job whose Begin method does the work and whose completion hands
 * the outcome to an optional callback. The write paths rely on VisitOrder, ActualVisit and
 * Assignments, so a refresh must have loaded them first. Finalize converts the HTML report at
 * HTMLReportPath to PDF, then moves the resulting file into the visit reports folder before
 * saving. A SelectedServiceOrderSynced message triggers a rebuilding refresh.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyIoC;
using TinyMessenger;

#endregion

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class VisitReportViewModel : ListViewModel
    {
        // We use this WeakSubscription so we don't get multiple subscription when application is backgrounded
        private VisitModel _visitModel;

        /// <summary>
        /// Kept as a field so Dispose can end it; its handler reloads the visit whenever a
        /// SelectedServiceOrderSynced message arrives.
        /// </summary>
        private WeakSubscription<SelectedServiceOrderSynced> _selectedServiceOrderSyncedSubscription;

        public VisitReportViewModel(VisitModel visitModel)
        {
            _visitModel = visitModel;

            _selectedServiceOrderSyncedSubscription = new WeakSubscription<SelectedServiceOrderSynced>(x =>
            {
                // Passing true makes BeginRefresh reload from the constructor's model rather than
                // from the currently loaded VisitOrder.
                Refresh(null, true);
            });
        }

        public override void Dispose()
        {
            // Reads VisitOrder, so a refresh must have loaded a visit before disposal; temporary
            // data is removed per service order code.
            LNVisitModel.DeleteTempData(CommonAppCore.DataConnection, VisitOrder.ServiceOrderCode);

            if (_selectedServiceOrderSyncedSubscription != null)
            {
                _selectedServiceOrderSyncedSubscription.Dispose();
            }

            // The signatures are auto-properties outside the GetValue/SetValue storage, so they
            // are cleared here directly before the base class disposes.
            EngineerSignature = null;
            CustomerSignature = null;
            base.Dispose();
        }

        /// <summary>
        /// Queues BeginRefresh as a "RefreshVisitReport" job and calls callBack once the job
        /// completes; the job result itself is not passed on.
        /// </summary>
        public void Refresh(Action callBack = null, bool areVisitsRebuild = false)
        {
            CommonAppCore.JobQueue.AddJob(
                "RefreshVisitReport",
                s => BeginRefresh(s, areVisitsRebuild),
                r =>
                {
                    if (callBack != null)
                    {
                        callBack();
                    }
                },
                "Visit"
               );
        }

        /// <summary>
        /// Loads the visit, its holding visit record, the assignment list and the report language,
        /// then raises change notifications for the derived properties. Returns jobResult
        /// unchanged; when no visit is found it returns early and leaves the other properties as
        /// they were.
        /// </summary>
        public JobResult BeginRefresh(JobResult jobResult, bool areVisitsRebuild = false)
        {
            if (areVisitsRebuild) // Make sure we get the update visit
            {
                VisitOrder = VisitModel.GetVisitByAssignment(_visitModel);
            }
            else
            {
                // The first refresh starts from the constructor's model, as nothing is loaded yet.
                VisitOrder = VisitModel.GetVisitByAssignment(VisitOrder ?? _visitModel);
            }

            if (VisitOrder == null)
            {
                return jobResult;
            }

            ActualVisit = LNVisitModel.GetLNVisitHoldingAssignment(CommonAppCore.DataConnection, VisitOrder);

            // Assignments are reloaded only while the visit is not finalized, so a finalized visit
            // keeps the list loaded earlier, or null if none was.
            if (ActualVisit.Status != LNVisitStatus.Finalized)
            {
                Assignments = VisitReportListItemModel.GetAssignmentSelection(VisitOrder);
            }

            // The language is chosen once: later refreshes keep any value already present, whether
            // picked here or assigned elsewhere.
            if (String.IsNullOrEmpty(VisitReportLanguageCode))
            {
                SoldToBusinessPartner soldTobusinessPartner = SoldToBusinessPartner.Read(CommonAppCore.DataConnection, VisitOrder.SoldToBusinessPartner);
                // Falls back to the application language when the sold-to partner is missing or
                // has no language code.
                if (soldTobusinessPartner == null || String.IsNullOrEmpty(soldTobusinessPartner.LanguageCode))
                {
                    VisitReportLanguageCode = CommonAppCore.ApplicationLanguage;
                }
                else
                {
                    VisitReportLanguageCode = soldTobusinessPartner.LanguageCode;
                }
            }

            // Attaches a fresh status result built from the stored visit for this assignment.
            var visit = Visit.GetVisitByAssignment(VisitOrder.AssignmentPk);
            VisitOrder.VisitStatusResult = new VisitStatusResult(visit);
            RefreshDerivedBindings();
            return jobResult;
        }

        #region Properties

        public VisitModel VisitOrder
        {
            get { return GetValue<VisitModel>(); }
            set { SetValue(value); }
        }

        public LNVisitModel ActualVisit
        {
            get { return GetValue<LNVisitModel>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// True only for a loaded visit with a non-zero line number for which
        /// Model.IsLocallyCreated is false or whose status is Finalized; for example, a locally
        /// created visit in Actual status is not finalized.
        /// </summary>
        public bool IsFinalized
        {
            get { return ActualVisit != null && ActualVisit.VisitLineNumber != 0 && (!Model.IsLocallyCreated(ActualVisit.VisitLineNumber) || ActualVisit.Status == LNVisitStatus.Finalized); }
            set { } // Avoid masterview protection
        }

        /// <summary>
        /// An ActualVisit in Read state counts as stored, so Confirm and BeginFinalize update it
        /// instead of inserting.
        /// </summary>
        public bool IsExistingVisit
        {
            get { return ActualVisit != null && ActualVisit.EntityState == EntityState.Read; }
            set { } // Avoid masterview protection
        }

        public bool IsSignOffButtonVisible
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public string AssignmentStatus
        {
            get { return VisitOrder == null ? null : VisitOrder.AssignmentTranslatedStatus; }
            set { } // Avoid masterview protection
        }

        public List<VisitReportListItemModel> Assignments
        {
            get { return GetValue<List<VisitReportListItemModel>>(); }
            set { SetValue(value); }
        }

        public VisitReportAssignmentSelectionViewModel VisitReportAssignmentSelectionViewModel
        {
            get { return GetValue<VisitReportAssignmentSelectionViewModel>(); }
            set { SetValue(value); }
        }

        public string VisitReportLanguageCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string EngineerComment
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string EngineerSignature { get; set; }

        public string CustomerName
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string CustomerComment
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string CustomerSignature { get; set; }

        public bool FinalizeIsAllowed
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Must point to the generated HTML report before Finalize is called; its extension is
        /// replaced to form the PDF path.
        /// </summary>
        public string HTMLReportPath { get; set; }

        #endregion Properties

        #region Update Report Status

        /// <summary>
        /// Shows the sign-off button when the "Activities" handler, called with null, null and an
        /// empty string, returns any rows; this method never hides it. Whenever a container is
        /// given, FinalizeIsAllowed is recomputed from the current Assignments; a null container
        /// changes nothing.
        /// </summary>
        public void UpdateReportStatus(Dictionary<string, GetCostHandler> dataRetrievalContainer)
        {
            if (dataRetrievalContainer != null)
            {
                bool hasActivitesClosed = false;
                if (dataRetrievalContainer.Keys.Contains("Activities"))
                {
                    var activitiesDataCollection = dataRetrievalContainer["Activities"](null, null, "");
                    hasActivitesClosed = activitiesDataCollection.Count > 0;
                }

                if (hasActivitesClosed)
                {
                    IsSignOffButtonVisible = true;
                }

                FinalizeIsAllowed = DetermineFinalizeIsAllowed();
            }
        }

        #endregion Update Report Status

        #region Confirm Visit

        /// <summary>
        /// Marks the visit as actual, then queues an update for a stored visit or an insert for a
        /// new one, both with fromSelection set so the checked assignments may be used.
        /// </summary>
        public void Confirm(Action<WriteResult> callBack = null)
        {
            ActualVisit.Status = LNVisitStatus.Actual;
            if (IsExistingVisit)
            {
                Update(callBack, true);
            }
            else
            {
                Insert(callBack, true);
            }
        }

        #endregion Confirm Visit

        #region Finalize Report

        /// <summary>
        /// Validates signatures first; on failure the callback gets the validation result with no
        /// conversion or job. On success the visit is stamped with the location address and signing
        /// state before the PDF conversion starts.
        /// </summary>
        public void Finalize(Action<WriteResult> callBack = null)
        {
            var validationResult = Validate();
            if (validationResult.IsSuccessful)
            {
                ActualVisit.LocationAddressCode = VisitOrder.EffectiveActivityLocationAddressCode;
                ActualVisit.VisitReportSignedBy = GetVisitReportSignedBy();
                var filenameExtension = FileSystem.Current.GetFileExtension(HTMLReportPath);
                // Cuts as many trailing characters as the extension returned by GetFileExtension
                // has and appends "pdf"; for example, if it yields "html" for "a/report.html", the
                // path becomes "a/report.pdf".
                string pdfReportPath = HTMLReportPath.Substring(0, HTMLReportPath.Length - filenameExtension.Length) + "pdf";
                var htmlString = FileSystem.Current.ReadAllTextFromFile(HTMLReportPath);
                TinyIoCContainer.Current.Resolve<ICommonPlatform>().ConvertHtmlToPdf(htmlString, pdfReportPath, succes =>
                {
                    // The PDF is used only if conversion reported success and the HTML was not
                    // blank; otherwise the HTML file itself is moved and stored as the report.
                    var filename = succes && !string.IsNullOrWhiteSpace(htmlString) ? pdfReportPath : HTMLReportPath;
                    // Finalization is queued from inside the conversion callback, so it starts
                    // only after conversion has finished.
                    CommonAppCore.JobQueue.AddJob<WriteResult>(
                        "FinalizeReport",
                        s => BeginFinalize(s, filename),
                        r =>
                        {
                            if (callBack != null)
                            {
                                callBack(r.Value);
                            }
                        },
                        "LNVisit",
                        "LNVisitAssignment");
                });
            }
            else
            {
                callBack?.Invoke(validationResult);
            }
        }

        /// <summary>
        /// Clears earlier errors, then records one error per missing signature that the service
        /// department's preference marks as mandatory, keyed by the property name. The result is
        /// NotWritten when any error exists; otherwise its state stays as a new WriteResult has it.
        /// </summary>
        public WriteResult Validate()
        {
            ClearErrors("");
            var writeResult = new WriteResult();
            if (String.IsNullOrEmpty(EngineerSignature) && AppCore.CompanyPreferences.GetVisitReportSigningByEngineer(VisitOrder.ServiceDepartmentCode) == VisitReportSigning.Mandatory)
            {
                AddError("EngineerSignature", CommonAppCore.LabelDictionary["VisitReporNotSignedByYou"].LabelText);
            }

            if (String.IsNullOrEmpty(CustomerSignature) && AppCore.CompanyPreferences.GetVisitReportSigningByCustomer(VisitOrder.ServiceDepartmentCode) == VisitReportSigning.Mandatory)
            {
                AddError("CustomerSignature", CommonAppCore.LabelDictionary["VisitReporNotSignedByCustomer"].LabelText);
            }

            writeResult.WriteState = HasErrors ? WriteState.NotWritten : writeResult.WriteState;

            return writeResult;
        }

        /// <summary>
        /// Moves the report file into the VisitReports folder under the documents path, keeping its
        /// file name. Only when the move succeeds is the visit marked finalized and saved, and the
        /// selection and virtual tables refreshed; a failed move returns a NotWritten result and
        /// records and logs an error naming both paths.
        /// </summary>
        public JobResult<WriteResult> BeginFinalize(JobResult<WriteResult> jobResult, string filePath)
        {
            JobResult<WriteResult> r = jobResult;
            // Hidden before the move, so the button stays hidden even if the move fails.
            IsSignOffButtonVisible = false;
            string fileName = FileSystem.Current.GetFileName(filePath);
            var visitReportDirectory = Path.Combine(FileSystem.Current.DocumentsPath, "VisitReports");
            var pdfNewFilePath = Path.Combine(visitReportDirectory, fileName);
            if (FileSystem.Current.MoveFile(filePath, pdfNewFilePath, true))
            {
                ActualVisit.Status = LNVisitStatus.Finalized;
                // Stores just the file name, not the full path built above.
                ActualVisit.VisitReportLocation = fileName;

                if (IsExistingVisit)
                {
                    r = BeginUpdate(jobResult);
                }
                else
                {
                    r = BeginInsert(jobResult);
                }

                // The selected visit and virtual tables change only after a successful save.
                if (r.Value.IsSuccessful)
                {
                    SetSelectedVisit();
                    AppCore.RebuildVirtualTables();
                }
            }
            else
            {
                r.Value = new WriteResult();
                r.Value.WriteState = WriteState.NotWritten;
                var moveFailureMessage = new StringBuilder("Could not move PDF file from:")
                                .AppendLine()
                                .Append("'").Append(filePath).Append("'")
                                .AppendLine()
                                .Append("to:")
                                .AppendLine()
                                .Append("'").Append(pdfNewFilePath).Append("'.");
                var errorMessage = new StringBuilder();

                // The feature flag chooses between a localized headline and a fixed English one;
                // both are followed by the move details.
                if (FeatureActive.Instance.IsActive("NoConnectionMessageImprovement"))
                {
                    errorMessage.Append(CommonAppCore.MessageDictionary["CouldNotCreateVisitReport"]);
                }
                else
                {
                    errorMessage.Append("Could not create visit report.");
                }
                errorMessage.AppendLine().Append(moveFailureMessage);

                AddError(new ErrorMessage(errorMessage.ToString()), "");
                Logger.Error(errorMessage.ToString());
            }

            return r;
        }

        #endregion Finalize Report

        #region Visit Insertion

        /// <summary>
        /// Queues BeginInsert and reports its WriteResult to the callback when the job completes.
        /// </summary>
        public void Insert(Action<WriteResult> callBack = null, bool fromSelection = false)
        {
            CommonAppCore.JobQueue.AddJob<WriteResult>(
                "InsertReport",
                s => BeginInsert(s, fromSelection),
                r =>
                {
                    if (callBack != null)
                    {
                        callBack(r.Value);
                    }
                },
                "LNVisit",
                "LNVisitAssignment"
               );
        }

        /// <summary>
        /// Saves ActualVisit together with the chosen assignments and refreshes derived bindings on
        /// success; the result is returned in jobResult.Value either way.
        /// </summary>
        public JobResult<WriteResult> BeginInsert(JobResult<WriteResult> jobResult, bool fromSelection = false)
        {
            WriteResult rslt = LNVisitModel.Insert(CommonAppCore.DataConnection, ActualVisit, GetSelectedAssignments(fromSelection));
            if (rslt.IsSuccessful)
            {
                RefreshDerivedBindings();
            }

            jobResult.Value = rslt;
            return jobResult;
        }

        #endregion Visit Insertion

        #region Visit Edit

        public void Update(Action<WriteResult> callBack = null, bool fromSelection = false)
        {
            CommonAppCore.JobQueue.AddJob<WriteResult>(
                "UpdateReport",
                s => BeginUpdate(s, fromSelection),
                r =>
                {
                    if (callBack != null)
                    {
                        callBack(r.Value);
                    }
                },
                "LNVisit",
                "LNVisitAssignment"
               );
        }

        /// <summary>
        /// Saves through LNVisitModel.Insert like BeginInsert, and also publishes a "record not
        /// saved" message when the write ends in a conflict.
        /// </summary>
        private JobResult<WriteResult> BeginUpdate(JobResult<WriteResult> jobResult, bool fromSelection = false)
        {
            WriteResult rslt = LNVisitModel.Insert(CommonAppCore.DataConnection, ActualVisit, GetSelectedAssignments(fromSelection));
            if (rslt.IsSuccessful)
            {
                RefreshDerivedBindings();
            }
            else if (rslt.WriteState == WriteState.Conflict)
            {
                CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText));
            }

            jobResult.Value = rslt;
            return jobResult;
        }

        private List<VisitReportAssignmentSelectionItemModel> GetSelectedAssignments(bool fromSelection)
        {
            List<VisitReportAssignmentSelectionItemModel> selectedAssignments;

            // The checked items from the selection screen are used only when the profile shows
            // completed activities before the report and fromSelection is true;
            // VisitReportAssignmentSelectionViewModel must be set in that case.
            if (AppCore.ProfileEnvironmentSettings.ShowCompletedActivitiesBeforeReport == true && fromSelection)
            {
                selectedAssignments = VisitReportAssignmentSelectionViewModel.VisitReportAssignmentSelectionItems
                    .Where(x => x.IsActualVisitChecked)
                    .Select(x => x.AssignmentSelectionItemModel)
                    .ToList();
            }
            else
            {
                // Otherwise each loaded report row is matched to a selection item by service order
                // code, activity line and assignment line; the first match is taken and rows
                // without a match are left out. Assignments must have been loaded.
                selectedAssignments = new List<VisitReportAssignmentSelectionItemModel>();
                var allAssignmentSelectionItems = VisitReportAssignmentSelectionItemModel.GetReportAssignmentSelectionItems(VisitOrder);

                foreach (var assignment in Assignments)
                {
                    var assignmentSelectionItemModel =
                        allAssignmentSelectionItems.Where(x =>
                            x.ServiceOrderCode == assignment.ServiceOrderCode &&
                            x.ActivityLineNumber == assignment.ActivityLineNumber &&
                            x.AssignmentLineNumber == assignment.AssignmentLineNumber)
                            .FirstOrDefault();

                    if (assignmentSelectionItemModel != null)
                    {
                        selectedAssignments.Add(assignmentSelectionItemModel);
                    }
                }
            }
            return selectedAssignments;
        }

        #endregion Visit Edit

        /// <summary>
        /// AssignmentStatus, IsFinalized and IsExistingVisit are computed from VisitOrder and
        /// ActualVisit rather than stored, so they need explicit notifications after those change.
        /// </summary>
        public void RefreshDerivedBindings()
        {
            RaisePropertyChanged("AssignmentStatus");
            RaisePropertyChanged("IsFinalized");
            RaisePropertyChanged("IsExistingVisit");
        }

        /// <summary>
        /// Points the app's selected visit at the first report assignment's line number; does
        /// nothing when either is missing.
        /// </summary>
        private void SetSelectedVisit()
        {
            var assignment = Assignments?.FirstOrDefault();
            if (assignment != null && AppCore.SelectedVisit != null)
            {
                AppCore.SelectedVisit.AssignmentLineNumber = assignment.AssignmentLineNumber;
            }
        }

        /// <summary>
        /// False for a missing or empty list; otherwise each row is copied into a temporary
        /// Assignment with its order code, activity line and status and checked against the
        /// business rule, and the first rejected row makes the answer false.
        /// </summary>
        public bool DetermineFinalizeIsAllowed()
        {
            if (Assignments == null || Assignments.Count == 0)
            {
                return false;
            }

            foreach (VisitReportListItemModel assignment in Assignments)
            {
                var assignmentTmp = new Assignment();
                assignmentTmp.ServiceOrderCode = assignment.ServiceOrderCode;
                assignmentTmp.ActivityLineNumber = assignment.ActivityLineNumber;
                assignmentTmp.AssignmentStatus = assignment.AssignmentStatus;
                if (!AssignmentBusinessRules.CanAssignmentBeFinalized(assignment.ActivityStatus, assignmentTmp))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Whitespace-only signatures count as absent here, whereas Validate treats only null or
        /// empty as missing. For example, an engineer signature with a blank customer signature
        /// gives ServEngineer.
        /// </summary>
        private ReportSignedBy GetVisitReportSignedBy()
        {
            ReportSignedBy result;
            if (!string.IsNullOrWhiteSpace(EngineerSignature) && !string.IsNullOrWhiteSpace(CustomerSignature))
            {
                result = ReportSignedBy.Both;
            }
            else if (!string.IsNullOrWhiteSpace(EngineerSignature))
            {
                result = ReportSignedBy.ServEngineer;
            }
            else if (!string.IsNullOrWhiteSpace(CustomerSignature))
            {
                result = ReportSignedBy.Customer;
            }
            else
            {
                result = ReportSignedBy.None;
            }

            return result;
        }
    }
}
