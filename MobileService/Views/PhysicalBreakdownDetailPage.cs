/*
 * Edits one breakdown component. The constructor either reads the stored component at the given
 * position or creates a new one under the parent. The page itself is the binding context, so the
 * controls bind through ModelInstance paths and the Items property. Choosing an item refreshes the
 * serial flag and unit. Save runs as a queued job that updates or inserts depending on whether a
 * position was given, and the job's result goes to Saved with the model.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A component of a serialized item's physical breakdown (PhysicalBreakdownDetailModel): a new
    /// one under its parent, or the one at its position. The fields its rules name: the item (its
    /// serial where the item is serialized), the quantity, the reference designator and the
    /// description; (Save) inserts or updates it (PhysicalBreakdownModel), which refuses what the
    /// rules refuse.
    /// </summary>
    public class PhysicalBreakdownDetailPage : ContentPage
    {
        public PhysicalBreakdownDetailPage(string parentItem, string parentSerialNumber, int? position)
        {
            // A null position means a new component. existing is captured here and used again by
            // Save to choose Update over Insert.
            var existing = position != null;
            if (existing)
            {
                ModelInstance = PhysicalBreakdownDetailModel.ReadPhysicalBreakdown(CommonAppCore.DataConnection, parentItem, parentSerialNumber, position.Value);
                // The serial flag is looked up from the item rather than taken from the read. If
                // no item is found, ?. yields null and == true turns that into false.
                ModelInstance.IsSerialized = Item.GetItemByCode(ModelInstance.Item)?.IsSerialized == true;
            }
            else
            {
                ModelInstance = Model.New<PhysicalBreakdownDetailModel>();
                ModelInstance.Initialize(parentItem, parentSerialNumber);
            }

            // This is set after both branches, so it holds for new and existing components alike.
            ModelInstance.IsParentSerialized = true;
            Title = Text("PhysicalBreakdown");
            // The page, not the model, is the context, which is why the paths start with
            // ModelInstance and the item choice can bind to Items.
            BindingContext = this;
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        Value("ModelInstance.ParentItem"),
                        Value("ModelInstance.ParentSerialNumber"),
                        Value("ModelInstance.Item"),
                        Choice<CodeDescriptionEntity>("Item", nameof(Items), ItemChosen, storedPath: "ModelInstance.Item", key: item => item.Code),
                        Entry(Text("SerialNumber"), "ModelInstance.SerialNumber"),
                        Entry(Text("Quantity"), "ModelInstance.QuantityValue"),
                        Value("ModelInstance.QuantityUnitCode"),
                        Entry(Text("ReferenceDesignator"), "ModelInstance.ReferenceDesignator"),
                        Entry(Text("Description"), "ModelInstance.Description"),
                        Button("Save", () => CommonAppCore.JobQueue.AddJob<WriteResult>("SavePhysicalBreakdown", s =>
                        {
                            // This runs inside the queued job. existing, fixed in the constructor,
                            // picks between Update and Insert.
                            s.Value = existing ? PhysicalBreakdownModel.Update(CommonAppCore.DataConnection, ModelInstance)
                                : PhysicalBreakdownModel.Insert(CommonAppCore.DataConnection, ModelInstance);
                            // The write result travels back in s, and the completion callback
                            // reads it as r.Value.
                            return s;
                        }, r => Saved(this, r.Value, ModelInstance), PhysicalBreakdown.EntityName))
                    }
                }
            };
        }

        /// <summary>
        /// This is get-only and assigned only in the constructor, so the bindings, ItemChosen and
        /// Save all use the same instance.
        /// </summary>
        public PhysicalBreakdownDetailModel ModelInstance { get; }

        /// <summary>
        /// This is filled by Item.GetPagedList when the page is created, before the constructor
        /// body runs.
        /// </summary>
        public PagedList<CodeDescriptionEntity> Items { get; } = Item.GetPagedList();

        /// <summary>The chosen item's serial control and unit.</summary>
        private void ItemChosen(CodeDescriptionEntity chosen)
        {
            // The chosen entry only supplies the code here; the item's record supplies the serial
            // flag and inventory unit.
            var item = Item.GetItemByCode(chosen.Code);
            ModelInstance.Item = item.Code;
            ModelInstance.IsSerialized = item.IsSerialized;
            // The quantity is kept in the item's inventory unit, which is what the
            // QuantityUnitCode value on the form shows.
            ModelInstance.QuantityUnitCode = item.InventoryUnitCode;
        }
    }
}
