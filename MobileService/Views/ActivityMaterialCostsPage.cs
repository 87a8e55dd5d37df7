/*
 * Builds the material cost screens of an activity. ActivityMaterialCostsPage shows the lines of
 * ActivityMaterialCostViewModel grouped by source group, under a header view model that holds the
 * activity description and does the submit. Tapping a row opens a menu whose actions report
 * through Changed or refresh the list, and the list is read again on every appearance.
 * ActivityNewMaterialCostPage edits one line. A header view model owns the source group choice,
 * while the line view model drives the item, warehouse, quantity and parent fields and saves by
 * Insert or Update. That line view model is a physical breakdown detail when a change is given.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Localization;
using Dorveren.MobileX.MobileService.Core;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The material costs of an activity (ActivityMaterialCostHeaderViewModel,
    /// ActivityMaterialCostViewModel, rows ActivityMaterialCostItemViewModel) by source group: a
    /// row is edited, gets its quantity, is confirmed (picked, returned, scrapped or ordered),
    /// undone or deleted; New adds one, Submit sends the confirmed ones.
    /// </summary>
    public class ActivityMaterialCostsPage : ContentPage
    {
        /// <summary>
        /// One list model serves the page's whole lifetime, and the header model is handed it at
        /// Initialize, so both work on the same lines.
        /// </summary>
        private readonly ActivityMaterialCostViewModel _viewModel = new ActivityMaterialCostViewModel();

        public ActivityMaterialCostsPage(AssignmentModel assignment)
        {
            var header = new ActivityMaterialCostHeaderViewModel();
            // The header takes the assignment and the list model before the list model's own
            // Initialize runs. The header stays a local, reached later only through its stack's
            // binding context and the Submit item.
            header.Initialize(assignment, _viewModel);
            _viewModel.Initialize(assignment);
            Title = Text("MaterialCosts");
            BindingContext = _viewModel;

            // Each row's menu is built from label, flag and action tuples for that row, and the
            // trailing names are the row properties shown, ending with the serial number. Two
            // entries share ConfirmButtonText. One confirms a pick line when confirm and undo are
            // shown and enabled, and the other confirms an order line that is not yet checked.
            // PhysicalBreakdown opens on the row's own item and serial when the row has a serial,
            // and on its parent item and parent serial otherwise.
            var list = Rows<ActivityMaterialCostItemViewModel>(nameof(ActivityMaterialCostViewModel.ActivityMaterialCostGroups), row => Menu(this, row.ItemDisplayText,
                    ("Edit", row.IsEnabled, () => Navigation.PushAsync(new ActivityNewMaterialCostPage(assignment, row))),
                    ("Quantity", row.IsQuantityEnabled && row.IsUsedQuantityValueVisible, async () =>
                    {
                        // The prompt starts from the current used quantity, or empty when that is
                        // null. Cancel, or text that does not parse as a double in the current
                        // culture, leaves the line untouched. Text such as 3.5 goes to
                        // QuantityChanged, and Changed handles its result before the list
                        // refreshes.
                        var quantity = await DisplayPromptAsync(Text("Quantity"), row.ItemDisplayText, Text("OK"), Text("Cancel"), initialValue: row.UsedQuantityValue?.ToString());
                        if (double.TryParse(quantity, out var changed))
                        {
                            row.QuantityChanged(changed, (result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh()));
                        }
                    }),
                    (row.ConfirmButtonText, row.IsConfirmAndUndoVisible && row.IsConfirmButtonEnabled,
                        () => row.ConfirmPick((result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh()))),
                    (row.ConfirmButtonText, row.IsOrderVisible && !row.IsChecked, () => row.ConfirmOrder((result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh()))),
                    ("Undo", row.IsOrderVisible && row.IsOrderUndoButtonEnabled, () => row.ConfirmOrder((result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh()))),
                    ("Undo", row.IsUndoApplicable, () => _viewModel.Undo(row.ModelInstance, result => _viewModel.Refresh())),
                    ("Delete", true, () => _viewModel.Delete(row.ModelInstance, result => _viewModel.Refresh())),
                    ("PhysicalBreakdown", row.IsPhysicalBreakdownApplicable, () => Navigation.PushAsync(row.HasSerial
                        ? new PhysicalBreakdownPage(row.ModelInstance.ItemCode, row.ModelInstance.SerialNumberCode, assignment)
                        : new PhysicalBreakdownPage(row.ModelInstance.ParentItem, row.ModelInstance.ParentSerialNumber, assignment)))),
                nameof(ActivityMaterialCostItemViewModel.ItemDisplayText), nameof(ActivityMaterialCostItemViewModel.SourceText),
                nameof(ActivityMaterialCostItemViewModel.WarehouseOrDeliveryTypeDisplayText), nameof(ActivityMaterialCostItemViewModel.TotalQuantityValueDisplayText),
                "ModelInstance.SerialNumberCode");
            // Grouping treats each element of ActivityMaterialCostGroups as a group of rows, and
            // each group header shows SourceGroupText resolved against that group.
            list.IsGroupingEnabled = true;
            list.GroupDisplayBinding = new Binding(nameof(ActivityMaterialCostItemViewModel.SourceGroupText));
            // The description stack sets the header as its own binding context, while the list
            // below inherits the page's list model.
            Content = new StackLayout
            {
                Children =
                {
                    new StackLayout { BindingContext = header, Children = { Value("ActivityMaterialCostModel.ActivityDescription") } },
                    list
                }
            };
            ToolbarItems.Add(new ToolbarItem(Text("New"), null, () =>
            {
                // Checked on each tap. A null line makes the detail page start a new line.
                if (_viewModel.IsNewMaterialCostAllowed)
                {
                    Navigation.PushAsync(new ActivityNewMaterialCostPage(assignment, null));
                }
            }));
            // Submit goes through the header model, which was initialized with the list model.
            ToolbarItems.Add(new ToolbarItem(Text("Submit"), null, header.SubmitMaterialCosts));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Reading the list again on every appearance brings in lines saved on
            // ActivityNewMaterialCostPage after navigating back.
            _viewModel.Refresh();
        }
    }

    /// <summary>
    /// A new or an existing material cost line (ActivityNewMaterialCostHeaderViewModel with
    /// ActivityNewMaterialCostViewModel): the source group and source, the item and serial number,
    /// the warehouse or delivery, the quantity and, where it applies, the parent item
    /// (ItemEntryViewModel). With a physical breakdown's change, the line is that change's
    /// (PhysicalBreakdownMaterialCostDetailViewModel): its group, parent, position and item preset,
    /// its quantity the total used change quantity.
    /// </summary>
    public class ActivityNewMaterialCostPage : ContentPage
    {
        public ActivityNewMaterialCostPage(AssignmentModel assignment, ActivityMaterialCostItemViewModel line, MaterialCostPhysicalBreakdownChangeArgs change = null)
        {
            var header = new ActivityNewMaterialCostHeaderViewModel();
            // The second argument tells the header whether an existing line is being edited.
            header.Initialize(assignment, line != null);
            ActivityNewMaterialCostViewModel viewModel;
            // With a physical breakdown change, the line model is a
            // PhysicalBreakdownMaterialCostDetailViewModel initialized with that change and used
            // through the base type from here on. Without a change, it is a plain line model.
            if (change == null)
            {
                viewModel = new ActivityNewMaterialCostViewModel();
                viewModel.Initialize(assignment);
            }
            else
            {
                var detail = new PhysicalBreakdownMaterialCostDetailViewModel();
                detail.Initialize(assignment, change);
                viewModel = detail;
            }

            if (line == null)
            {
                header.New();
                // The change's source group is set on the header after header.New and before the
                // line model's New, which reads the header's selected group. If it were set later,
                // the line would start in whatever group header.New left. When a line is edited,
                // that line's own group is used and a change's group is not applied.
                if (change != null)
                {
                    header.SelectedMaterialCostSourceGroup = change.SourceGroup;
                }

                viewModel.New(header.SelectedMaterialCostSourceGroup);
            }
            else
            {
                header.Edit(line);
                viewModel.Edit(line.ModelInstance);
            }

            Title = Text("MaterialCost");
            // The line model is the page's context, while the source group choice and the parent
            // entry are given their own sources below.
            BindingContext = viewModel;
            var order = assignment.ServiceOrderCode;
            var parentItem = viewModel.ParentItemEntry;
            // The parent item entry is built from the line model's own ItemEntryViewModel, with
            // the page's navigation and the service order.
            var parent = ItemSerialEntry.ForEntry(parentItem, Navigation, order);
            var group = Choice<EnumListItem<MaterialCostSourceGroup>>("SourceGroup", nameof(ActivityNewMaterialCostHeaderViewModel.MaterialCostSourceGroups), chosen =>
            {
                header.SelectedMaterialCostSourceGroup = chosen.EnumKey;
                viewModel.Refresh(chosen.EnumKey);
            }, "Label.LabelText", nameof(ActivityNewMaterialCostHeaderViewModel.SelectedMaterialCostSourceGroup), sourceGroup => sourceGroup.EnumKey);
            // The group choice binds to the header, not to the line model. A pick stores the group
            // there and then passes it to the line model's Refresh, so the line's lists follow the
            // new group. The choice shows only for a new line without a change, so an edited line
            // or a breakdown line keeps its group.
            group.BindingContext = header;
            group.IsVisible = line == null && change == null;
            // The explicit source ties the parent entry's visibility to the line model, whatever
            // binding context the entry itself carries.
            parent.SetBinding(IsVisibleProperty, new Binding(nameof(ActivityNewMaterialCostViewModel.AreParentDetailsVisible), source: viewModel));

            // The used quantity entry binds to the line's UsedQuantityValue for a plain line. For
            // a breakdown line it binds to TotalUsedChangeQuantity, which resolves because the
            // detail model is then the page's context.
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        group,
                        Value(nameof(ActivityNewMaterialCostViewModel.MaterialCostQuantitySourceGroupText)),
                        Choice<EnumListItem<MaterialCostSource>>("Source", nameof(ActivityNewMaterialCostViewModel.MaterialCostSources), source =>
                        {
                            // The source is written before SourceChanged runs, so the handler
                            // reads the new value. The item, serial, deliver-to and replacement
                            // callbacks keep the same order of writing first and then notifying.
                            viewModel.ModelInstance.Source = source.EnumKey;
                            viewModel.SourceChanged();
                        }, "Label.LabelText", "ModelInstance.Source", source => source.EnumKey).EnabledWhen(nameof(ActivityNewMaterialCostViewModel.IsSourceEnabled)),
                        ItemSerialEntry.Create("ModelInstance.ItemCode", "ModelInstance.SerialNumberCode",
                            nameof(ActivityNewMaterialCostViewModel.IsItemEnabled), nameof(ActivityNewMaterialCostViewModel.IsSerialNumberEnabled),
                            item =>
                            {
                                viewModel.ModelInstance.ItemCode = item;
                                viewModel.ItemChanged();
                            },
                            serial =>
                            {
                                viewModel.ModelInstance.SerialNumberCode = serial;
                                viewModel.SerialChanged();
                            },
                            viewModel.OnSerialWithoutItemSelected, viewModel.TrySetItemBarcode, viewModel.TrySetSerializedItemBarcode,
                            () => NewSerial(viewModel.ModelInstance.ItemCode, viewModel.GetAddSerialFields, viewModel.UseNewSerial),
                            () => Navigation.PushAsync(new ItemDetailPage(viewModel.ModelInstance.ItemCode, order)),
                            () => Navigation.PushAsync(new SerializedItemDetailPage(viewModel.ModelInstance.ItemCode, viewModel.ModelInstance.SerialNumberCode, order)))
                            .WhenLoaded("ModelInstance.ServiceOrderCode"),
                        Value("ModelInstance.WarehouseCode").VisibleWhen(nameof(ActivityNewMaterialCostViewModel.IsWarehouseListBoxVisible)),
                        Choice<CodeDescriptionEntity>("Warehouse", nameof(ActivityNewMaterialCostViewModel.Warehouses), warehouse => viewModel.ModelInstance.WarehouseCode = warehouse.Code,
                            storedPath: "ModelInstance.WarehouseCode", key: warehouse => warehouse.Code)
                            .VisibleWhen(nameof(ActivityNewMaterialCostViewModel.IsWarehouseListBoxVisible)).EnabledWhen(nameof(ActivityNewMaterialCostViewModel.IsWarehouseEnabled)),
                        Value(nameof(ActivityNewMaterialCostViewModel.WarehouseTextBoxText)).VisibleWhen(nameof(ActivityNewMaterialCostViewModel.IsWarehouseTextBoxVisible)),
                        Choice<EnumListItem<DeliverTo>>("DeliverTo", nameof(ActivityNewMaterialCostViewModel.DeliverTos), deliverTo =>
                        {
                            viewModel.ModelInstance.DeliverOrderedMaterialTo = deliverTo.EnumKey;
                            viewModel.DeliverToChanged();
                        }, "Label.LabelText").VisibleWhen(nameof(ActivityNewMaterialCostViewModel.IsDeliverToVisible)).EnabledWhen(nameof(ActivityNewMaterialCostViewModel.IsDeliverToEnabled)),
                        change == null
                            ? Entry(Text("Quantity"), "ModelInstance.UsedQuantityValue").VisibleWhen(nameof(ActivityNewMaterialCostViewModel.IsUsedQuantityVisible))
                            : Entry(Text("Quantity"), nameof(PhysicalBreakdownMaterialCostDetailViewModel.TotalUsedChangeQuantity))
                                .EnabledWhen(nameof(PhysicalBreakdownMaterialCostDetailViewModel.IsTotalUsedChangeQuantityEnabled)),
                        Entry(Text("Quantity"), "ModelInstance.ToBeDeliveredQuantityValue").VisibleWhen(nameof(ActivityNewMaterialCostViewModel.IsToBeDeliveredQuantityVisible)),
                        Choice<Lot>("Lot", nameof(ActivityNewMaterialCostViewModel.Lots), lot => viewModel.ModelInstance.LotCode = lot.LotCode, nameof(Lot.LotCode), "ModelInstance.LotCode", lot => lot.LotCode)
                            .VisibleWhen(nameof(ActivityNewMaterialCostViewModel.IsLotApplicable)).EnabledWhen(nameof(ActivityNewMaterialCostViewModel.IsLotEnabled)),
                        Choice<Reference>("Ownership", nameof(ActivityNewMaterialCostViewModel.Ownerships), ownership => viewModel.ModelInstance.OwnershipString = ownership.Key,
                            nameof(Reference.LabelText), "ModelInstance.OwnershipString", ownership => ownership.Key)
                            .VisibleWhen(nameof(ActivityNewMaterialCostViewModel.IsExternalOwnershipApplicable)).EnabledWhen(nameof(ActivityNewMaterialCostViewModel.IsOwnershipEnabled)),
                        Value(nameof(ActivityNewMaterialCostViewModel.PurchaseAmountMessage)).VisibleWhen(nameof(ActivityNewMaterialCostViewModel.IsPurchaseAmountVisible)),
                        Entry(Text("PurchaseAmount"), "ModelInstance.PurchaseAmountValue")
                            .VisibleWhen(nameof(ActivityNewMaterialCostViewModel.IsPurchaseAmountVisible)).EnabledWhen(nameof(ActivityNewMaterialCostViewModel.IsPurchaseAmountEnabled)),
                        Choice<CodeDescriptionEntity>("Carrier", nameof(ActivityNewMaterialCostViewModel.Carriers), carrier => viewModel.ModelInstance.Carrier = carrier.Code,
                            storedPath: "ModelInstance.Carrier", key: carrier => carrier.Code)
                            .VisibleWhen(nameof(ActivityNewMaterialCostViewModel.IsCarrierVisible)).EnabledWhen(nameof(ActivityNewMaterialCostViewModel.IsCarrierEnabled)),
                        Choice<ActivityMaterialCostReplacementForItemModel>("ReplacementFor", nameof(ActivityNewMaterialCostViewModel.ReplacementForLines), replaced =>
                        {
                            // ReplacementFor is a view-model property rather than a line field,
                            // and it is set before ReplacementForChanged runs.
                            viewModel.ReplacementFor = replaced.Value;
                            viewModel.ReplacementForChanged();
                        }, nameof(ActivityMaterialCostReplacementForItemModel.DisplayText), nameof(ActivityNewMaterialCostViewModel.ReplacementFor), replaced => replaced.Value)
                            .VisibleWhen(nameof(ActivityNewMaterialCostViewModel.IsReplacementForVisible)).EnabledWhen(nameof(ActivityNewMaterialCostViewModel.IsReplacementForEnabled)),
                        parent,
                        Choice<ActivityMaterialCostPositionItemModel>("Position", nameof(ActivityNewMaterialCostViewModel.PositionLines), position => viewModel.Position = position.Value,
                            nameof(ActivityMaterialCostPositionItemModel.DisplayText), nameof(ActivityNewMaterialCostViewModel.Position), position => position.Value)
                            .VisibleWhen(nameof(ActivityNewMaterialCostViewModel.AreParentDetailsVisible)).EnabledWhen(nameof(ActivityNewMaterialCostViewModel.IsPositionEnabled)),
                        Button("Save", () =>
                        {
                            // Edit mode picks Update for a stored line and Insert for a new one,
                            // and each reports to Saved with the line.
                            if (viewModel.IsInEditMode)
                            {
                                viewModel.Update(result => Saved(this, result, viewModel.ModelInstance));
                                // The list's row reads the saved line (queued after the save), so its
                                // actions act on it before the list is read again.
                                line.Refresh();
                            }
                            else
                            {
                                viewModel.Insert(result => Saved(this, result, viewModel.ModelInstance));
                            }
                        }).VisibleWhen(nameof(ActivityNewMaterialCostViewModel.IsSaveButtonVisible))
                    }
                }
            };
        }

        /// <summary>A new serial number of the item, for the owner and address the line hands on.</summary>
        private void NewSerial(string item, ItemEntryViewModel.GetAddSerialFieldsDelegate fields, Action<string> use)
        {
            // The line model fills five out parameters: the create time, the owner, the address,
            // and whether the owner and the address may be changed. All five go to
            // AddSerialNumberPage together with the use callback, which the caller gives as the
            // line model's UseNewSerial.
            fields(out var createTime, out var owner, out var address, out var allowOwner, out var allowAddress);
            Navigation.PushAsync(new AddSerialNumberPage(item, createTime, owner, address, allowOwner, allowAddress, use));
        }
    }
}
