/*
 * Carries the details of one material cost change to a physical breakdown, together with the
 * assignment it belongs to. One item view model is kept per change action in separate fields, so a
 * caller can store several of them and read back the one that matches the current ChangeAction.
 */
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;

namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    public class MaterialCostPhysicalBreakdownChangeArgs
    {
        public ChangeAction ChangeAction;
        public MaterialCostSourceGroup SourceGroup;
        public string ParentItem;
        public string ParentSerialNumber;
        public int Position;
        public bool AddTo;
        public string Item;
        public string SerialNumber;
        public ActivityMaterialCostItemViewModel InstallItemViewModel;
        public ActivityMaterialCostItemViewModel RemoveItemViewModel;
        public ActivityMaterialCostItemViewModel ReplaceItemViewModel;
        public AssignmentModel Assignment;

        /// <summary>
        /// Stores the view model in the field for the given action. A later call for the same
        /// action overwrites the earlier value. Any action other than Replace, Remove or Install is
        /// ignored without error.
        /// </summary>
        public void SetItemViewModel(ChangeAction changeAction, ActivityMaterialCostItemViewModel itemViewModel)
        {
            switch (changeAction)
            {
                case ChangeAction.Replace:
                    ReplaceItemViewModel = itemViewModel;
                    break;
                case ChangeAction.Remove:
                    RemoveItemViewModel = itemViewModel;
                    break;
                case ChangeAction.Install:
                    InstallItemViewModel = itemViewModel;
                    break;
            }
        }

        /// <summary>
        /// Reads the field chosen by the ChangeAction field, so ChangeAction must be set first to
        /// get a non-null result.
        /// </summary>
        public ActivityMaterialCostItemViewModel GetItemViewModel()
        {
            return GetItemViewModel(ChangeAction);
        }

        public ActivityMaterialCostItemViewModel GetItemViewModel(ChangeAction changeAction)
        {
            switch (changeAction)
            {
                case ChangeAction.Replace:
                    return ReplaceItemViewModel;
                case ChangeAction.Remove:
                    return RemoveItemViewModel;
                case ChangeAction.Install:
                    return InstallItemViewModel;
                default:
                    return null;
            }
        }
    }
}
