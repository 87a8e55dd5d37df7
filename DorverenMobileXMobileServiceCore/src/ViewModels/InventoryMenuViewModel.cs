/*
 * Shows the service engineer's department, service car and service car warehouse on the inventory
 * menu. Initialize and Refresh queue a job, and BeginRefresh loads the menu model for the engineer
 * id in the company preferences. It then raises change notices, because the display texts are
 * computed from ModelInstance and store nothing themselves.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class InventoryMenuViewModel : Common.DetailViewModel
    {
        public InventoryMenuModel ModelInstance
        {
            get { return GetValue<InventoryMenuModel>("ModelInstance"); }
            set { SetNewValue(value, "ModelInstance"); }
        }

        public string DepartmentDisplayCodeDescription
        {
            get
            {
                // Empty until a model is loaded; afterwards the Department type name, code and
                // description are combined.
                return ModelInstance == null
                    ? ""
                    : Model.ComposeReadableIdentifier(typeof(Entities.Department).Name, ModelInstance.DepartmentCode,
                        ModelInstance.DepartmentDescription);
            }
            set { }
        }

        public string ServiceCarDisplayCodeDescription
        {
            get
            {
                // Follows the same pattern with the ServiceCar type name, the car code and its
                // description.
                return ModelInstance == null
                    ? ""
                    : Model.ComposeReadableIdentifier(typeof(Entities.ServiceCar).Name, ModelInstance.ServiceCarCode,
                        ModelInstance.ServiceCarDescription);
            }
            set { }
        }

        public string ServiceCarWarehouseDisplayCodeDescription
        {
            get
            {
                // Combines the warehouse code and description under the ServiceCar entity type
                // name.
                return ModelInstance == null
                    ? ""
                    : Model.ComposeReadableIdentifier(typeof(Entities.ServiceCar).Name, ModelInstance.ServiceCarWarehouseCode, ModelInstance.ServiceCarWarehouseDescription);
            }
            set { }
        }

        public void Initialize()
        {
            Refresh();
        }

        public void Refresh()
        {
            // The job is given the Employee, Department and ServiceCar entity names; the load
            // itself runs in BeginRefresh.
            CommonAppCore.JobQueue.AddJob("RefreshInventoryMenu",
                delegate (JobResult s) { return BeginRefresh(s); },
                new[] { nameof(Common.Entities.Employee), nameof(Entities.Department), nameof(Entities.ServiceCar) });
        }

        public JobResult BeginRefresh(JobResult jobResult)
        {
            ModelInstance = InventoryMenuModel.GetInventoryMenuModel(AppCore.CompanyPreferences
                .ServiceEngineerId);
            // Must follow the model assignment, so the announced texts are read from the new
            // model.
            RefreshDerivedProperties();
            return jobResult;
        }

        private void RefreshDerivedProperties()
        {
            // Computed texts have no backing value, so each one is announced by name here for
            // bindings to re-read.
            RaisePropertyChanged("EmployeeImage");
            RaisePropertyChanged("DepartmentDisplayCodeDescription");
            RaisePropertyChanged("ServiceCarDisplayCodeDescription");
            RaisePropertyChanged("ServiceCarWarehouseDisplayCodeDescription");
        }
    }
}
