/*
 * Shows the signed-in engineer's details read-only from an EmployeeInformationViewModel that is
 * initialized when the page is built.
 */
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The engineer as LN knows them (EmployeeInformationViewModel): name, code, department,
    /// service car, telephone and e-mail.
    /// </summary>
    public class EmployeeInformationPage : ContentPage
    {
        public EmployeeInformationPage()
        {
            var viewModel = new EmployeeInformationViewModel();
            // Initialized before it is bound, so the first binding pass reads loaded values.
            viewModel.Initialize();
            Title = Text("EmployeeInformation");
            BindingContext = viewModel;
            // The name is shown bare, and each other value sits under a caption key.
            Content = new StackLayout
            {
                Children =
                {
                    Value("ModelInstance.Name"),
                    Field("Employee", "ModelInstance.EmployeeCode"),
                    Field("Department", nameof(EmployeeInformationViewModel.DepartmentDisplayCodeDescription)),
                    Field("ServiceCar", nameof(EmployeeInformationViewModel.ServiceCarDisplayCodeDescription)),
                    Field("Telephone", "ModelInstance.Telephone"),
                    Field("MobileTelephone", "ModelInstance.MobileTelephone"),
                    Field("Email", "ModelInstance.Email")
                }
            };
        }
    }
}
