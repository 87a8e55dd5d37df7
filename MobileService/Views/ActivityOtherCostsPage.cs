/*
 * Builds the other cost screens of an activity. ActivityOtherCostsPage lists the lines of
 * ActivityOtherCostViewModel and opens a row menu whose quantity and frequency actions prompt for
 * a number. It also offers a type menu for new lines. Each action's result goes through Changed or
 * a refresh, and the list reloads on every appearance. ActivityNewOtherCostPage receives an
 * already created typed view model, tests its type to initialize it and add that type's fields,
 * and hands Insert's result to Saved.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The other costs of an activity (ActivityOtherCostViewModel, rows
    /// ActivityOtherCostItemViewModel): a row gets its quantity or frequency, is edited on its
    /// type's page, is confirmed (or opened again) or deleted; New asks for the type of the new line (other, rental, tooling,
    /// travel distance, call-out charge, as allowed), Submit sends the confirmed ones.
    /// </summary>
    public class ActivityOtherCostsPage : ContentPage
    {
        private readonly ActivityOtherCostViewModel _viewModel = new ActivityOtherCostViewModel();

        public ActivityOtherCostsPage(AssignmentModel assignment)
        {
            _viewModel.Initialize(assignment);
            Title = Text("OtherCosts");
            BindingContext = _viewModel;
            // Confirm and Continue both call Confirm, and the row's flags decide which label is
            // enabled. Quantity and Frequency need the row enabled and that value's field visible.
            // They pass the parsed number to the row, and Changed reports the row's result before
            // the list refreshes.
            Content = Rows<ActivityOtherCostItemViewModel>(nameof(ActivityOtherCostViewModel.ActivityOtherCostItems), row => Menu(this, row.Description,
                    ("Edit", row.IsEnabled, () => Edit(assignment, row)),
                    ("Quantity", row.IsEnabled && row.IsActualQuantityVisible, () => Ask("Quantity", row.ActualQuantityValue, value => row.QuantityChanged(value, (result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh())))),
                    ("Frequency", row.IsEnabled && row.IsActualFrequencyVisible, () => Ask("Frequency", row.ActualFrequency, value => row.FrequencyChanged(value, (result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh())))),
                    ("Confirm", row.IsCompleteEnabled, () => row.Confirm((result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh()))),
                    ("Continue", row.IsContinueEnabled, () => row.Confirm((result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh()))),
                    ("Delete", true, () => _viewModel.Delete(row.ModelInstance, result => _viewModel.Refresh()))),
                nameof(ActivityOtherCostItemViewModel.OtherCostTypeTranslated), nameof(ActivityOtherCostItemViewModel.Description),
                nameof(ActivityOtherCostItemViewModel.ActualQuantityValue), nameof(ActivityOtherCostItemViewModel.ActualFrequency),
                nameof(ActivityOtherCostItemViewModel.TranslatedStatus));
            // Each type's entry has its own allowance flag, and Rental also needs the
            // RentalAgreements feature to be active. Both travel entries use the travel view model
            // and differ only in the travel type passed, mileage or call-out charge.
            ToolbarItems.Add(new ToolbarItem(Text("New"), null, () => Menu(this, Text("CostType"),
                ("Other", _viewModel.IsNewOtherCostOtherAllowed, () => New(assignment, new ActivityNewOtherCostOtherViewModel())),
                ("Rental", _viewModel.IsNewOtherCostOtherAllowed && FeatureActive.Instance.IsActive("RentalAgreements"), () => New(assignment, new ActivityNewOtherCostRentalViewModel())),
                ("Tooling", _viewModel.IsNewOtherCostOtherAllowed, () => New(assignment, new ActivityNewOtherCostToolingViewModel())),
                ("TravelDistance", _viewModel.IsNewTravelDistanceAllowed, () => New(assignment, new ActivityNewOtherCostTravelViewModel(), OtherCost.TravelType.Mileage)),
                ("TravelCalloutCharge", _viewModel.IsNewCalloutChargeAllowed, () => New(assignment, new ActivityNewOtherCostTravelViewModel(), OtherCost.TravelType.CoutCharge)))).WhenLoaded(nameof(ActivityOtherCostViewModel.IsNewOtherCostAllowed)));
            ToolbarItems.Add(new ToolbarItem(Text("Submit"), null, _viewModel.SubmitOtherCosts));
        }

        private void New(AssignmentModel assignment, ActivityNewOtherCostViewModel viewModel, OtherCost.TravelType travelType = OtherCost.TravelType.NotApp)
        {
            // The general allowance is checked again when a type is picked, and nothing opens when
            // it is false. Types other than travel get the NotApp default travel type.
            if (_viewModel.IsNewOtherCostAllowed)
            {
                Navigation.PushAsync(new ActivityNewOtherCostPage(assignment, viewModel, travelType));
            }
        }

        /// <summary>The row's stored line (the selection the row makes for its edit) on its type's page.</summary>
        private void Edit(AssignmentModel assignment, ActivityOtherCostItemViewModel row)
        {
            // StartEditOtherCosts returns the selection whose stored line is edited. That line's
            // cost type picks the view model, and any type other than tool, travel or rental gets
            // the plain other view model.
            var line = row.StartEditOtherCosts(row).otherCostItemViewModel.ModelInstance;
            var viewModel = line.OtherCostType == OtherCost.CostType.Tool ? new ActivityNewOtherCostToolingViewModel()
                : line.OtherCostType == OtherCost.CostType.Travel ? new ActivityNewOtherCostTravelViewModel()
                : line.OtherCostType == OtherCost.CostType.Rental ? new ActivityNewOtherCostRentalViewModel()
                : (ActivityNewOtherCostViewModel)new ActivityNewOtherCostOtherViewModel();
            // The key is set before the page's constructor calls Initialize on the view model, and
            // the line's own travel type is handed on.
            viewModel.EditedOtherCostPk = line.Pk;
            Navigation.PushAsync(new ActivityNewOtherCostPage(assignment, viewModel, line.OtherCostTravelType));
        }

        private async void Ask(string key, double? current, Action<double?> changed)
        {
            // The current value fills the prompt, or nothing when it is null. Cancel gives no text
            // and a non-number fails TryParse, so in both cases changed is not called. Text such
            // as 12 gives 12 in the current culture.
            var value = await DisplayPromptAsync(Text(key), null, Text("OK"), Text("Cancel"), initialValue: current?.ToString());
            if (double.TryParse(value, out var number))
            {
                changed(number);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Reloading on every appearance shows lines saved on the detail page after returning.
            _viewModel.Refresh();
        }
    }

    /// <summary>
    /// A new (or an edited, stored) other cost line of one type: other or rental (ActivityNewOtherCostOtherViewModel,
    /// ActivityNewOtherCostRentalViewModel: item, quantity, unit, unit cost), tooling
    /// (ActivityNewOtherCostToolingViewModel: tool, serial number, quantity, unit, frequency) or
    /// travel (ActivityNewOtherCostTravelViewModel: distance and unit, or the call-out frequency).
    /// </summary>
    public class ActivityNewOtherCostPage : ContentPage
    {
        public ActivityNewOtherCostPage(AssignmentModel assignment, ActivityNewOtherCostViewModel viewModel, OtherCost.TravelType travelType)
        {
            // Every type gets the description entry first, and it is enabled only while changes
            // are allowed.
            var fields = new StackLayout { Children = { Entry(Text("Description"), "ModelInstance.Description").EnabledWhen(nameof(ActivityNewOtherCostViewModel.IsChangingAllowed)) } };
            // The type tests run in this order, and the first match initializes the model and adds
            // its fields; travel's Initialize also takes the travel type. A model that matches
            // none of them is not initialized here and gets only the description and Save.
            if (viewModel is ActivityNewOtherCostOtherViewModel other)
            {
                other.Initialize(assignment);
                fields.Children.Add(Value("ModelInstance.ItemCode"));
                fields.Children.Add(Choice<CodeDescriptionEntity>("Item", nameof(ActivityNewOtherCostOtherViewModel.PagedItems), item =>
                {
                    other.ModelInstance.ItemCode = item.Code;
                    other.ItemChanged();
                }));
                fields.Children.Add(Button("ItemDetails", () => Navigation.PushAsync(new ItemDetailPage(other.ModelInstance.ItemCode, assignment.ServiceOrderCode)))
                    .VisibleWhen(nameof(ActivityNewOtherCostOtherViewModel.IsItemHyperlinkActive)));
                fields.Children.Add(Entry(Text("Quantity"), "ModelInstance.ActualQuantityValue"));
                fields.Children.Add(Value("ModelInstance.ActualQuantityUnitCode"));
                // The other type's unit goes through the view model's UnitCode, while tooling
                // writes its unit straight into the line.
                fields.Children.Add(Choice<CodeDescriptionEntity>("Unit", nameof(ActivityNewOtherCostViewModel.Units), unit => other.UnitCode = unit.Code));
                fields.Children.Add(Entry(Text("UnitCost"), "ModelInstance.UnitCostPriceValue").VisibleWhen(nameof(ActivityNewOtherCostOtherViewModel.IsUnitCostEditable)));
            }
            else if (viewModel is ActivityNewOtherCostToolingViewModel tooling)
            {
                tooling.Initialize(assignment);
                fields.Children.Add(Value("ModelInstance.ItemCode"));
                fields.Children.Add(Choice<CodeDescriptionEntity>("Tool", nameof(ActivityNewOtherCostToolingViewModel.ToolItems), tool =>
                {
                    tooling.ModelInstance.ItemCode = tool.Code;
                    tooling.ItemChanged();
                }));
                fields.Children.Add(Choice<CodeDescriptionEntity>("SerialNumber", nameof(ActivityNewOtherCostViewModel.SerializedItems), serial => tooling.ModelInstance.SerialNumberCode = serial.Code));
                fields.Children.Add(Entry(Text("Quantity"), "ModelInstance.ActualQuantityValue"));
                fields.Children.Add(Value("ModelInstance.ActualQuantityUnitCode"));
                fields.Children.Add(Choice<CodeDescriptionEntity>("Unit", nameof(ActivityNewOtherCostViewModel.Units), unit => tooling.ModelInstance.ActualQuantityUnitCode = unit.Code));
                fields.Children.Add(Entry(Text("Frequency"), "ModelInstance.ActualFrequency"));
            }
            else if (viewModel is ActivityNewOtherCostTravelViewModel travel)
            {
                travel.Initialize(assignment, travelType);
                // Travel binds the distance and the unit to view-model properties rather than to
                // the line, and shows each only where it applies.
                fields.Children.Add(Entry(Text("Distance"), nameof(ActivityNewOtherCostTravelViewModel.ActualQuantityValue)).VisibleWhen(nameof(ActivityNewOtherCostTravelViewModel.IsQuantityApplicable)));
                fields.Children.Add(Value(nameof(ActivityNewOtherCostTravelViewModel.ActualQuantityUnitCode)));
                fields.Children.Add(Choice<CodeDescriptionEntity>("Unit", nameof(ActivityNewOtherCostViewModel.Units), unit => travel.ActualQuantityUnitCode = unit.Code)
                    .VisibleWhen(nameof(ActivityNewOtherCostTravelViewModel.IsQuantityUnitCodeApplicable)));
                fields.Children.Add(Entry(Text("Frequency"), "ModelInstance.ActualFrequency"));
            }

            Title = Text("OtherCost");
            BindingContext = viewModel;
            // Save is added after the type fields so that it comes last, and it hands Insert's
            // result, together with the line, to Saved.
            fields.Children.Add(Button("Save", () => viewModel.Insert(result => Saved(this, result, viewModel.ModelInstance))).WhenLoaded(nameof(ActivityNewOtherCostViewModel.IsChangingAllowed)));
            Content = new ScrollView { Content = fields };
        }
    }
}
