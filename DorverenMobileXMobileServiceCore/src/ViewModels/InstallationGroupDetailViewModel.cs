/*
 * Loads one installation group's detail record through the shared job queue and exposes it, plus
 * formatted display strings, as bindable properties. Initialize stores the group key and starts
 * Refresh, which queues BeginRefresh as background work. When the job completes, a change
 * notification for every property is raised. The display properties are computed from
 * ModelInstance on each read and return null until a record has been loaded.
 */
using System;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    using Interfaces;
    using Models;
    using Common;
    using Common.Lib;
    using Entities;

    public class InstallationGroupDetailViewModel : DetailViewModel
    {
        // ==========================================================================================
        // Fields
        // ==========================================================================================
        private IInstallationGroupKey _installationGroup;
        
        // ==========================================================================================
        // Initialization
        // ==========================================================================================
        public void Initialize(IInstallationGroupKey installationGroup)
        {
            // The key must be stored before Refresh is called, because the queued BeginRefresh
            // reads it.
            _installationGroup = installationGroup;
            Refresh();
        }

        public void Refresh()
        {
            // BeginRefresh is the job's work. The delegate runs when the job completes. The array
            // tags the job with "InstallationGroup".
            CommonAppCore.JobQueue.AddJob("RefreshInstallationGroup", s => BeginRefresh(s), delegate(JobResult r)
            {
                // An empty property name notifies all bindings at once. The display values are
                // computed and not stored, so they only re-read through this notification.
                RaisePropertyChanged(string.Empty);
            }, new[] {"InstallationGroup"});
        }
        
        public JobResult BeginRefresh(JobResult jobResult)
        {
            // If no key was given, the null-conditional passes a null code to the lookup instead
            // of throwing.
            InstallationGroupDetailModel retVal = InstallationGroupDetailModel.GetInstallationGroup(CommonAppCore.DataConnection, _installationGroup?.InstallationGroupCode);
            // When the lookup returns null, the previously loaded model stays in place rather than
            // being cleared.
            if (retVal != null)
            {
                ModelInstance = retVal;
            }

            // The incoming job result is returned unchanged.
            return jobResult;
        }

        // ==========================================================================================
        // Bound Properties
        // ==========================================================================================
        public InstallationGroupDetailModel ModelInstance
        {
            get => GetValue<InstallationGroupDetailModel>();
            set => SetValue<InstallationGroupDetailModel>(value);
        }

        public String OwnerDisplayValue
        {
            // Each display value pairs a code with its name or description through
            // ComposeReadableIdentifier.
            get => (ModelInstance == null) ? null : Model.ComposeReadableIdentifier("InstallationGroup", ModelInstance.Owner, ModelInstance.OwnerName, ReadableIdentifierType.Undefined);
            set { }
        }

        public String InUseByBusinessPartnerDisplayValue
        {
            get => (ModelInstance == null) ? null : Model.ComposeReadableIdentifier("InstallationGroup", ModelInstance.InUseByBusinessPartner, ModelInstance.InUseByBusinessPartnerName, ReadableIdentifierType.Undefined);
            set { }
        }

        public String InstallationGroupDisplayValue
        {
            get => (ModelInstance == null) ? null : Model.ComposeReadableIdentifier("InstallationGroup", ModelInstance.Code, ModelInstance.Description, ReadableIdentifierType.Undefined);
            set { }
        }

        public String DepartmentDisplayValue
        {
            get => (ModelInstance == null) ? null : Model.ComposeReadableIdentifier("Department", ModelInstance.Department, ModelInstance.DepartmentDescription, ReadableIdentifierType.Undefined);
            set { }
        }

        public String ServiceAreaDisplayValue
        {
            get => (ModelInstance == null) ? null : Model.ComposeReadableIdentifier("ServiceArea", ModelInstance.ServiceArea, ModelInstance.ServiceAreaDescription, ReadableIdentifierType.Undefined);
            set { }
        }
        
        public String PreferredEngineerName
        {
            get => (ModelInstance == null) ? null : ModelInstance.PreferredEngineerName;
            set { }
        }

        public String LocationAddressLines
        {
            // Address.GetFormattedAddressLines formats the location address.
            get => (ModelInstance == null) ? null : Address.GetFormattedAddressLines(ModelInstance.LocationAddress);
            set { }
        }

        public bool IsInEditMode
        {
            // IsInEditMode is stored through GetValue/SetValue, like ModelInstance, rather than
            // derived from the model.
            get => GetValue<bool>();
            set => SetValue<bool>(value);
        }
    }
}
