/*
 * Keeps four view models in step. _orders drives the item and serial pickers and scans, and is the
 * page's binding context. _inspections receives the same selection after each choice, _container
 * holds the filters and refresh state used by Fetch, and _menu shows the item and location text.
 * Choices go through ItemChosen, SerialChosen or SerialFound, which let _orders handle the choice
 * first and then copy its selection. Fetch starts a down sync keyed on the filters; each
 * SyncFinished message clears the refresh flag and reloads both lists on the main thread.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using TinyMessenger;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A serial number's history (SerialHistoryContainerViewModel, SerialHistoryMenuViewModel,
    /// SerialHistoryListViewModel and SerialHistoryInspectionListViewModel): the item and serial
    /// number chosen or scanned (or a serial number without its item), their location, the
    /// history fetched from LN for the period, the past orders (a row opens the order's report)
    /// and the inspections.
    /// </summary>
    public class SerialHistoryPage : ContentPage
    {
        private readonly SerialHistoryContainerViewModel _container;
        private readonly SerialHistoryMenuViewModel _menu = new SerialHistoryMenuViewModel();
        private readonly SerialHistoryListViewModel _orders = new SerialHistoryListViewModel();
        private readonly SerialHistoryInspectionListViewModel _inspections = new SerialHistoryInspectionListViewModel();
        /// <summary>
        /// Its handler reacts to every SyncFinished message without checking which sync it was, so
        /// other syncs also reload the lists.
        /// </summary>
        private readonly WeakSubscription<SyncFinished> _syncFinishedSubscription;

        public SerialHistoryPage(string itemCode, string serialNumber)
        {
            // The side drawer opens the page with both codes null.
            _container = new SerialHistoryContainerViewModel(itemCode, serialNumber);
            _menu.Initialize();
            _menu.Refresh(itemCode, serialNumber);
            _orders.Initialize(itemCode, serialNumber);
            _inspections.Initialize(itemCode, serialNumber);
            Title = Text("SerialHistory");
            // The pickers, scans and order list bind to _orders; the refresh button, the
            // inspection list and the item and location block each get their own context below.
            BindingContext = _orders;

            // Its enabled state binds to the container's IsRefreshButtonEnabled, which is why its
            // context is set to _container next.
            var refresh = Button("Refresh", Fetch).EnabledWhen(nameof(SerialHistoryContainerViewModel.IsRefreshButtonEnabled));
            refresh.BindingContext = _container;
            // Tapping an inspection row does nothing.
            var inspections = List(nameof(SerialHistoryInspectionListViewModel.SerialHistoryInspectionList), null, x => { },
                nameof(SerialHistoryInspectionListItemViewModel.OrderTypeDisplayValue), nameof(SerialHistoryInspectionListItemViewModel.Description),
                nameof(SerialHistoryInspectionListItemViewModel.MeasurementTypeDisplayValue), nameof(SerialHistoryInspectionListItemViewModel.MeasurementDisplayValue),
                nameof(SerialHistoryInspectionListItemViewModel.MeasurementTimeDisplayValue));
            inspections.BindingContext = _inspections;

            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        CodePicker("Item", nameof(SerialHistoryListViewModel.PagedItems), nameof(SerialHistoryListViewModel.SelectedItemCode), x => ItemChosen()),
                        Scan("ScanItem", (barcode, told) => _orders.TrySetItemBarcode(barcode, (code, found) => Follow(ItemChosen, told, code, found)))
                            .VisibleWhen(nameof(SerialHistoryListViewModel.IsScanBarcodeItemVisible)),
                        CodePicker("SerialNumber", nameof(SerialHistoryListViewModel.SerializedItems), nameof(SerialHistoryListViewModel.SelectedSerialNumberCode), x => SerialChosen()),
                        Choice<CodeDescriptionEntity>("SerialNumber", nameof(SerialHistoryListViewModel.PagedSerializedItems), serial =>
                        {
                            // A serial picked without an item is handed to _orders first, so
                            // SerialFound can read the item it holds from there.
                            _orders.OnSerialWithoutItemSelected(serial);
                            SerialFound();
                        }).VisibleWhen(nameof(SerialHistoryListViewModel.IsSerialNumberInputWithoutItemVisible)),
                        Scan("ScanSerialNumber", (barcode, told) => _orders.TrySetSerializedItemBarcode(barcode, (code, found) => Follow(SerialFound, told, code, found)))
                            .VisibleWhen(nameof(SerialHistoryListViewModel.IsScanBarcodeSerialNumberVisible)),
                        new StackLayout { BindingContext = _menu, Children = { Value(nameof(SerialHistoryMenuViewModel.ItemDisplayText)), Value(nameof(SerialHistoryMenuViewModel.LocationDisplayText)) } },
                        new Label { Text = _container.PeriodDisplayValue },
                        refresh,
                        Caption("Orders"),
                        List(nameof(SerialHistoryListViewModel.SerialHistoryList), null, x => Navigation.PushAsync(new SerialHistoryOrderPage((SerialHistoryListItemViewModel)x)),
                            nameof(SerialHistoryListItemViewModel.OrderTypeDisplayValue), nameof(SerialHistoryListItemViewModel.OrderCode),
                            nameof(SerialHistoryListItemViewModel.OrderPlannedStartTimeDisplayValue), nameof(SerialHistoryListItemViewModel.SoldToBusinessPartnerNameDisplayValue)),
                        Caption("Inspections"),
                        inspections
                    }
                }
            };

            // The handler moves onto the main thread before touching the view models the UI binds
            // to.
            _syncFinishedSubscription = new WeakSubscription<SyncFinished>(m => OnMainThread(() =>
            {
                _container.IsRefreshing = false;
                _orders.Refresh();
                _inspections.Refresh();
            }));
        }

        private void ItemChosen()
        {
            _orders.OnItemSelected();
            // The chained assignment copies _orders' item code into the inspections and then into
            // the container's filter, after _orders has handled the choice.
            _container.ItemCodeFilter = _inspections.SelectedItemCode = _orders.SelectedItemCode;
            _inspections.OnItemSelected();
            // The menu gets both current codes, so its item and location text follow either
            // choice.
            _menu.Refresh(_orders.SelectedItemCode, _orders.SelectedSerialNumberCode);
        }

        private void SerialChosen()
        {
            _orders.OnSerialNumberSelected();
            // Same chain as for the item: _orders' serial code goes to the inspections and then to
            // the container's filter.
            _container.SerialNumberCodeFilter = _inspections.SelectedSerialNumberCode = _orders.SelectedSerialNumberCode;
            _inspections.OnSerialNumberSelected();
            _menu.Refresh(_orders.SelectedItemCode, _orders.SelectedSerialNumberCode);
        }

        /// <summary>A serial number found (scanned or picked without an item), with its item: the page follows both.</summary>
        private void SerialFound()
        {
            // The item is copied and handled before SerialChosen handles the serial, so the
            // inspections learn the item first.
            _container.ItemCodeFilter = _inspections.SelectedItemCode = _orders.SelectedItemCode;
            _inspections.OnItemSelected(false);
            SerialChosen();
        }

        /// <summary>A scanned barcode's outcome: the page follows what it found, then it is told.</summary>
        private static void Follow(Action chosen, Action<string, bool> told, string code, bool found)
        {
            // Only a found code moves the page's selection; told runs either way, after the page
            // has followed.
            if (found)
            {
                chosen();
            }

            told(code, found);
        }

        /// <summary>Fetches the serial number's history from LN.</summary>
        private void Fetch()
        {
            _container.IsRefreshing = true;
            // The sync key joins the item and serial filters with Entity.PKS: item "A" and serial
            // "S1" give "A", PKS, "S1". A null filter adds nothing to the string. IsRefreshing is
            // set before the sync starts; only the SyncFinished handler clears it.
            AppCore.SyncService.StartManualSyncAsync(SyncAction.DownSync, "SerialHistory", _container.ItemCodeFilter + Entity.PKS + _container.SerialNumberCodeFilter);
        }
    }
}
