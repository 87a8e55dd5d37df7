using System;
using Dorveren.MobileX.Common;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A sign-off of the visit report (CustomerSignOffViewModel, EngineerSignOffViewModel): its
    /// fields, among them the signature, typed; saved onto the report when its checks pass.
    /// </summary>
    public class SignOffPage : ContentPage
    {
        public SignOffPage(string titleKey, DetailViewModel viewModel, Func<WriteResult> save, params View[] fields)
        {
            Title = Text(titleKey);
            BindingContext = viewModel;
            var form = new StackLayout();
            foreach (var field in fields)
            {
                form.Children.Add(field);
            }

            form.Children.Add(Button("Save", () =>
            {
                if (save().IsSuccessful)
                {
                    Navigation.PopAsync();
                }
                else
                {
                    ShowErrors(this, viewModel);
                }
            }));
            Content = form;
        }
    }
}
