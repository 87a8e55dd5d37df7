/*
 * Builds a grouped list of queued up-sync changes from UpSyncErrorViewModel: each group is headed
 * by its object's label and identification, and each row shows its entity, transport and requeue
 * status, and either its error text or its error details, as the row's visibility flags say.
 * Tapping a row opens an action sheet of only the actions that row enables, and the chosen one
 * runs on that row. The page binds the list before the view model is initialized.
 */
using System;
using System.Linq;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The up-sync errors (OverlayView.UpSyncErrorView, UpSyncErrorViewModel): per object its
    /// queued changes (UpSyncErrorItemViewModel) with their status and LN's error; a row's menu
    /// requeues, deactivates or deletes it, or syncs its object again, as the row allows, or shows
    /// LN's error details in place of its error (and back).
    /// </summary>
    public class UpSyncErrorPage : ContentPage
    {
        public UpSyncErrorPage()
        {
            var viewModel = new UpSyncErrorViewModel(null);
            Title = Text("SyncErrors");
            BindingContext = viewModel;

            var list = new ListView
            {
                IsGroupingEnabled = true,
                GroupHeaderTemplate = new DataTemplate(typeof(TextCell)),
                ItemTemplate = new DataTemplate(() => new ViewCell
                {
                    View = new StackLayout
                    {
                        Children =
                        {
                            Value(nameof(UpSyncErrorItemViewModel.EntityLabelText)),
                            Value("UpSyncRecord.EntityIdentificationText"),
                            Value(nameof(UpSyncErrorItemViewModel.TransportStatusDisplayText)),
                            Value(nameof(UpSyncErrorItemViewModel.RequeueStatusDisplayText)),
                            Value("UpSyncRecord.ErrorText").VisibleWhen(nameof(UpSyncErrorItemViewModel.IsErrorTextVisible)),
                            Value("UpSyncRecord.ErrorDetails").VisibleWhen(nameof(UpSyncErrorItemViewModel.IsErrorDetailVisible))
                        }
                    }
                })
            };
            // These bindings go on the header template, so every header cell it makes binds them
            // against its own group.
            list.GroupHeaderTemplate.SetBinding(TextCell.TextProperty, nameof(UpSyncErrorItemViewModel.ObjectLabelText));
            list.GroupHeaderTemplate.SetBinding(TextCell.DetailProperty, "UpSyncRecord.ObjectIdentificationText");
            list.SetBinding(ListView.ItemsSourceProperty, nameof(UpSyncErrorViewModel.UpSyncErrorRecords));
            // Only row items reach this handler, so the cast targets the row view model and not a
            // group.
            list.ItemTapped += (sender, e) => ShowActions((UpSyncErrorItemViewModel)e.Item);
            Content = list;
            // Initialize runs last, once the list is already bound to UpSyncErrorRecords.
            viewModel.Initialize();
        }

        private async void ShowActions(UpSyncErrorItemViewModel item)
        {
            // Disabled actions are dropped before the sheet is shown. Details is offered only when
            // the record has error details, and flipping IsErrorTextExpanded swaps the row between
            // its error text and those details.
            var actions = new (string Key, bool Enabled, Action Act)[]
            {
                ("Requeue", item.IsRequeueButtonEnabled, () => item.SetResyncState(UpSyncRequeueStatus.Requeue)),
                ("Deactivate", item.IsDeactivateButtonEnabled, () => item.SetResyncState(UpSyncRequeueStatus.Deactivated)),
                ("Delete", item.IsDeleteButtonEnabled, () => item.SetResyncState(UpSyncRequeueStatus.MarkForDelete)),
                ("SyncButtonText", item.IsSyncButtonEnabled, item.ReSync),
                ("Details", !string.IsNullOrEmpty(item.UpSyncRecord?.ErrorDetails), () => item.IsErrorTextExpanded = !item.IsErrorTextExpanded)
            }.Where(x => x.Enabled).ToList();
            var answer = await DisplayActionSheet(item.EntityLabelText, Text("Cancel"), null, actions.Select(x => Text(x.Key)).ToArray());
            // Cancel or a dismissed sheet matches no key, so FirstOrDefault gives the default
            // tuple, whose null Act makes this call do nothing. Keys are compared by their label
            // texts, so if two share a text, the first one listed wins.
            actions.FirstOrDefault(x => Text(x.Key) == answer).Act?.Invoke();
        }
    }
}
