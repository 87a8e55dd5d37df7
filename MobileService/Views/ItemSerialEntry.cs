using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The item and serial number fields that the inspection, the material cost and the item
    /// entry view models share by name (PagedItems, SerializedItems, PagedSerializedItems and
    /// their Is…Visible flags): the item picked or scanned, its serial picked, scanned or new,
    /// or a serial picked without an item; and the entries to their details. The view model's
    /// own methods come as the actions; a page with no action for an entry leaves it out, with no
    /// item enabled path the item is always enabled.
    /// </summary>
    internal static class ItemSerialEntry
    {
        /// <summary>An ItemEntryViewModel's item and serial number (a call's, a material line's
        /// parent): picked, scanned, without an item or new, and their details on the order's pages.</summary>
        public static StackLayout ForEntry(ItemEntryViewModel entry, INavigation navigation, string order)
        {
            var itemSerial = Create(nameof(ItemEntryViewModel.ItemCode), nameof(ItemEntryViewModel.SerialNumberCode),
                nameof(ItemEntryViewModel.IsItemEditable), nameof(ItemEntryViewModel.IsSerialNumberEditable),
                item =>
                {
                    entry.ItemCode = item;
                    entry.ItemSelected();
                },
                serial =>
                {
                    entry.SerialNumberCode = serial;
                    entry.SerialSelected();
                },
                entry.SerialWithoutItemSelected, entry.TrySetItemBarcode, entry.TrySetSerializedItemBarcode,
                () =>
                {
                    entry.AddSerialFields(out var createTime, out var owner, out var address, out var allowOwner, out var allowAddress);
                    navigation.PushAsync(new AddSerialNumberPage(entry.ItemCode, createTime, owner, address, allowOwner, allowAddress, entry.UseNewSerial));
                },
                () => navigation.PushAsync(new ItemDetailPage(entry.ItemCode, order)),
                () => navigation.PushAsync(new SerializedItemDetailPage(entry.ItemCode, entry.SerialNumberCode, order)));
            itemSerial.BindingContext = entry;
            return itemSerial;
        }

        public static StackLayout Create(string itemPath, string serialPath, string itemEnabledPath, string serialEnabledPath,
            Action<string> itemChosen, Action<string> serialChosen, Action<CodeDescriptionEntity> serialWithoutItemChosen,
            Action<string, Action<string, bool>> scanItem, Action<string, Action<string, bool>> scanSerial,
            Action newSerial, Action itemDetails, Action serialDetails)
        {
            return new StackLayout
            {
                Children =
                {
                    Value(itemPath),
                    Enabled(Choice<CodeDescriptionEntity>("Item", "PagedItems", item => itemChosen(item.Code), storedPath: itemPath, key: item => item.Code), itemEnabledPath),
                    Scan("ScanItem", scanItem).VisibleWhen("IsScanBarcodeItemVisible"),
                    Offered("ItemDetails", itemDetails, "IsItemHyperlinkActive"),
                    Value(serialPath),
                    Choice<CodeDescriptionEntity>("SerialNumber", "SerializedItems", serial => serialChosen(serial.Code), storedPath: serialPath, key: serial => serial.Code).EnabledWhen(serialEnabledPath),
                    Choice<CodeDescriptionEntity>("SerialNumber", "PagedSerializedItems", serialWithoutItemChosen).VisibleWhen("IsSerialNumberInputWithoutItemVisible"),
                    Scan("ScanSerialNumber", scanSerial).VisibleWhen("IsScanBarcodeSerialNumberVisible"),
                    Offered("NewSerialNumber", newSerial, "IsNewSerialButtonVisible").EnabledWhen("IsNewSerialNumberEnabled"),
                    Offered("SerialNumberDetails", serialDetails, "IsSerialNumberHyperlinkActive")
                }
            };
        }

        private static View Enabled(View view, string path) => path == null ? view : view.EnabledWhen(path);

        private static Button Offered(string key, Action clicked, string visiblePath)
            => clicked == null ? new Button { IsVisible = false } : Button(key, clicked).VisibleWhen(visiblePath);
    }
}
