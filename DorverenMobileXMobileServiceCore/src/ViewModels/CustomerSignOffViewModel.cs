/*
 * Edits the customer's sign-off for a visit report on a copy of the parent's data. Initialize
 * copies the name, comment and signature from the parent VisitReportViewModel, and Save writes
 * them back only when validation passes. Both the validation and the visibility flag read the
 * customer signing preference for the visit order's service department. Initialize must therefore
 * run before either of them, because _parentViewModel is null until then.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class CustomerSignOffViewModel : DetailViewModel
    {
        /// <summary>
        /// Set only by Initialize; the visibility getter and Validate both reach the visit order
        /// through it.
        /// </summary>
        private VisitReportViewModel _parentViewModel;

        public string CustomerName
        {
            get { return GetValue<string>("EngineerName"); }
            set { SetValue<string>("EngineerName", value); }
        }

        public string CustomerComment
        {
            get { return GetValue<string>("EngineerComment"); }
            set { SetValue<string>("EngineerComment", value); }
        }

        public string CustomerSignature { get; set; }

        /// <summary>
        /// True for any preference other than Never, so the section shows for both Mandatory and
        /// Optional; the setter ignores any value.
        /// </summary>
        public bool IsCustomerSignatureVisible
        {
            get { return AppCore.CompanyPreferences.GetVisitReportSigningByCustomer(_parentViewModel.VisitOrder.ServiceDepartmentCode) != VisitReportSigning.Never; }
            // ReSharper disable once ValueParameterNotUsed
            set {}
        }

        public void Initialize(VisitReportViewModel parentViewModel)
        {
            _parentViewModel = parentViewModel;
            CustomerName = parentViewModel.CustomerName;
            CustomerComment = parentViewModel.CustomerComment;
            CustomerSignature = parentViewModel.CustomerSignature;
        }

        /// <summary>
        /// When validation fails nothing is copied back, so the parent keeps its earlier values and
        /// the caller receives the result with the errors recorded.
        /// </summary>
        public WriteResult Save()
        {
            var result = Validate();
            if (result.IsSuccessful)
            {
                _parentViewModel.CustomerName = CustomerName;
                _parentViewModel.CustomerComment = CustomerComment;
                _parentViewModel.CustomerSignature = CustomerSignature;
            }
            return result;
        }

        private WriteResult Validate()
        {
            ClearErrors("");
            var result = new WriteResult();
            // Mandatory requires both a signature and a representative name for the service
            // department.
            if (AppCore.CompanyPreferences.GetVisitReportSigningByCustomer(_parentViewModel.VisitOrder.ServiceDepartmentCode) == VisitReportSigning.Mandatory)
            {
                if (string.IsNullOrEmpty(CustomerSignature))
                {
                    AddError("CustomerSignature", CommonAppCore.LabelDictionary["EnterYourSignature"].LabelText);
                }
                if (string.IsNullOrEmpty(CustomerName))
                {
                    AddError("CustomerName", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["CustomerRepresentative"].LabelText);
                }
            }
            // Under Optional, leaving everything blank passes, but a signature without a name
            // fails: a signature with an empty name adds an error on CustomerName, while a name
            // with no signature passes.
            if (AppCore.CompanyPreferences.GetVisitReportSigningByCustomer(_parentViewModel.VisitOrder.ServiceDepartmentCode) == VisitReportSigning.Optional && !string.IsNullOrEmpty(CustomerSignature) && string.IsNullOrEmpty(CustomerName))
            {
                AddError("CustomerName", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["CustomerRepresentative"].LabelText);
            }
            // Without errors the new WriteResult keeps its default state; any recorded error turns
            // it into NothingToWrite, and Save copies values only when IsSuccessful holds for this
            // result.
            result.WriteState = HasErrors ? WriteState.NothingToWrite : result.WriteState;
            return result;
        }
    }
}
