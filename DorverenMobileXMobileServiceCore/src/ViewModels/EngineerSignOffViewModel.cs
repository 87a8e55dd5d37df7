using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.MobileService.Core.App;
using System;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// A view model used to get the engineer sign off.
    /// </summary>
    public class EngineerSignOffViewModel : DetailViewModel
    {
        private VisitReportViewModel _parentViewModel;

        #region Public Variables

        #region EngineerName

        /// <summary>
        /// The engineer name.
        /// </summary>
        public string EngineerName
        {
            get { return GetValue<string>("EngineerName"); }
            set { SetValue<string>("EngineerName", value); }
        }

        #endregion

        #region EngineerComment

        /// <summary>
        /// The engineer comment.
        /// </summary>
        public string EngineerComment
        {
            get { return GetValue<string>("EngineerComment"); }
            set { SetValue<string>("EngineerComment", value); }
        }

        #endregion

        #region EngineerSignature

        /// <summary>
        /// The engineer signature.
        /// </summary>
        public string EngineerSignature { get; set; }

        #endregion

        #region IsEngineerSignatureVisible

        /// <summary>
        /// Whether the engineer signature section is visible.
        /// </summary>
        public bool IsEngineerSignatureVisible
        {
            // True for both Always and Optional; Initialize must be called before binding, since
            // the parent is read here.
            get { return AppCore.CompanyPreferences.GetVisitReportSigningByEngineer(_parentViewModel.VisitOrder.ServiceDepartmentCode) != VisitReportSigning.Never; }
            // ReSharper disable once ValueParameterNotUsed
            set { }
        }

        #endregion

        #endregion

        #region Public Methods


        #region Initialize

        /// <summary>
        /// Initializes the engineer signoff information with data from the parent.
        /// </summary>
        public void Initialize(VisitReportViewModel parentViewModel)
        {
            _parentViewModel = parentViewModel;
            // The engineer name is not copied from the parent but looked up from the visit's
            // service engineer, so it is never written back by Save.
            EngineerComment = parentViewModel.EngineerComment;
            EngineerSignature = parentViewModel.EngineerSignature;
            // The name lookup runs as a queued job; EngineerName stays empty until the job
            // completes and sets it from the result.
            CommonAppCore.JobQueue.AddJob("GetEmployeeName",
                             s => BeginGetEmployeeName(s, parentViewModel.VisitOrder.ServiceEngineerId),
                             delegate(JobResult<string> r)
                             {
                                 EngineerName = r.Value;
                             },
                             "Employee");
        }

        /// <summary>
        /// Gets the employee name for the employee code into the job result.
        /// </summary>
        public static JobResult<string> BeginGetEmployeeName(JobResult<string> jobResult, string employeeCode)
        {
            // Runs inside the job queue; the looked-up name, which may be null, travels back
            // through the job result.
            jobResult.Value = EmployeeModel.GetEmployeeName(employeeCode);
            return jobResult;
        }

        #endregion

        #region Save

        /// <summary>
        /// Save the engineer signoff information to the parent view model.
        /// </summary>
        public WriteResult Save()
        {
            // Values reach the parent only after validation succeeds, so a failed save changes
            // nothing there.
            var result = Validate();
            if (result.IsSuccessful)
            {
                _parentViewModel.EngineerComment = EngineerComment;
                _parentViewModel.EngineerSignature = EngineerSignature;
            }

            return result;
        }

        /// <summary>
        /// Validate the engineer signoff information.
        /// </summary>
        private WriteResult Validate()
        {
            ClearErrors("");

            var result = new WriteResult();

            // Only the Mandatory preference demands a signature; with Optional or Never an empty
            // signature passes.
            if (String.IsNullOrEmpty(EngineerSignature) && AppCore.CompanyPreferences.GetVisitReportSigningByEngineer(_parentViewModel.VisitOrder.ServiceDepartmentCode) == VisitReportSigning.Mandatory)
            {
                AddError("EngineerSignature", CommonAppCore.LabelDictionary["EnterYourSignature"].LabelText);
            }

            // Errors turn the result into nothing committed; otherwise the default write state is
            // kept.
            result.WriteState = HasErrors ? WriteState.NothingToWrite : result.WriteState;

            return result;
        }

        #endregion

        #endregion
    }
}
