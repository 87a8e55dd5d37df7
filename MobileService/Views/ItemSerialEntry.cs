using System;
using Dorveren.MobileX.Common;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The item and serial number fields that the inspection, the material cost and the item
    /// entry view models share by name (PagedItems, SerializedItems, PagedSerializedItems and
    /// their Is…Visible flags): the item picked or scanned, its serial picked, scanned or new,
    /// or a serial picked without an item; and the entries to their details. The view model's
    /// own methods come as the actions.
    /// </summary>
    internal static class ItemSerialEntry
    {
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
                    Choice<CodeDescriptionEntity>("Item", "PagedItems", item => itemChosen(item.Code), storedPath: itemPath, key: item => item.Code).EnabledWhen(itemEnabledPath),
                    Scan("ScanItem", scanItem).VisibleWhen("IsScanBarcodeItemVisible"),
                    Button("ItemDetails", itemDetails).VisibleWhen("IsItemHyperlinkActive"),
                    Value(serialPath),
                    Choice<CodeDescriptionEntity>("SerialNumber", "SerializedItems", serial => serialChosen(serial.Code), storedPath: serialPath, key: serial => serial.Code).EnabledWhen(serialEnabledPath),
                    Choice<CodeDescriptionEntity>("SerialNumber", "PagedSerializedItems", serialWithoutItemChosen).VisibleWhen("IsSerialNumberInputWithoutItemVisible"),
                    Scan("ScanSerialNumber", scanSerial).VisibleWhen("IsScanBarcodeSerialNumberVisible"),
                    Button("NewSerialNumber", newSerial).VisibleWhen("IsNewSerialButtonVisible").EnabledWhen("IsNewSerialNumberEnabled"),
                    Button("SerialNumberDetails", serialDetails).VisibleWhen("IsSerialNumberHyperlinkActive")
                }
            };
        }
    }
}
