using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    ///     Used to create / update material cost header, cost source group dropdown.
    /// </summary>
    public class ActivityNewMaterialCostHeaderViewModel : DetailViewModel
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        public ActivityNewMaterialCostHeaderViewModel()
        {
        }

        private AssignmentModel _assignment;

        /// <summary>
        ///     Initialize page for new material cost create
        /// </summary>
        /// <param name="assignment"></param>
        /// <param name="editMode"></param>
        public void Initialize(AssignmentModel assignment, bool editMode)
        {
            _assignment = assignment;
            IsInEditMode = editMode;
            if (IsInEditMode)
            {
                MaterialCostSourceGroups =
                    Utils.GetEnumList<MaterialCostSourceGroup>(CommonAppCore.LabelDictionary, "edit", null);
            }
            else
            {
                MaterialCostSourceGroups = Utils.GetEnumList<MaterialCostSourceGroup>(CommonAppCore.LabelDictionary, "add", null);
                // Relies on EnumListItem equality by enum key, since a new instance is passed;
                // Rented is never offered when adding.
                MaterialCostSourceGroups.Remove(new Common.Localization.EnumListItem<MaterialCostSourceGroup>(MaterialCostSourceGroup.Rented));
                if(FeatureActive.Instance.IsActive("MaterialSourceAuthorization"))
                {
                    // Filtering runs after the Rented removal and replaces the list, so consumers
                    // see a new list instance and a property change.
                    MaterialCostSourceGroups = MaterialCostSourceGroups.Where(x => MaterialCostBusinessRules.IsMaterialSourceGroupAllowed(x.EnumKey)).ToList();
                }
            }
            SetIsChangingAllowed(AssignmentBusinessRules.CanAssignmentBeEdited(_assignment));
            // CanCreateMaterialLine is computed, so it is raised here after the permission it
            // reads from has been set.
            RaisePropertyChanged(nameof(CanCreateMaterialLine));
        }

        /// <summary>
        ///     Refreshes the derived properties of the page.
        /// </summary>
        public void Refresh()
        {
            RefreshDerivedProperties();
        }

        /// <summary>
        ///     Setup initial state for new material cost item.
        /// </summary>
        public void New()
        {
            IsInEditMode = false;
            if (MaterialCostSourceGroups.Count == 0)
            {
                // No group is allowed, so nothing is preselected.
                Refresh();
                return;
            }
            var userPreference = AppCore.ProfileEnvironmentSettings.NewMaterialCostSourceGroupDefault;
            if(string.IsNullOrWhiteSpace(userPreference))
            {
                // The list holds at least one entry here, so indexing [0] is safe.
                SelectedMaterialCostSourceGroup = MaterialCostSourceGroups[0].EnumKey;
            }
            else
            {
                // Matches the stored preference against each item's LnString, the same form the
                // setter writes with EnumToLnString; if the preference names a group not in the
                // filtered list, the first entry is used instead.
                SelectedMaterialCostSourceGroup = MaterialCostSourceGroups.FirstOrDefault(x => x.LnString == userPreference)?.EnumKey
                    ?? MaterialCostSourceGroups[0].EnumKey;
            }

            Refresh();
        }

        /// <summary>
        ///     Setup edit state for existing material cost item.
        /// </summary>
        public void Edit(ActivityMaterialCostItemViewModel materialCostItemViewModel)
        {
            IsInEditMode = true;
            // The item must be set before the selected group is assigned, because Refresh reads it
            // for the title.
            EditMaterialCostItem = materialCostItemViewModel.ModelInstance;
            SelectedMaterialCostSourceGroup = EditMaterialCostItem.SourceGroup;
            Refresh();
        }

        public void SubmitCheckedItems()
        {
            CommonAppCore.EventBus.Publish(new SubmitMaterialCostsCommand(this));
        }

        /// <summary>
        ///     Holds reference to item being edited
        /// </summary>
        public ActivityMaterialCostItemModel EditMaterialCostItem { get; set; }

        /// <summary>
        ///     Obtains state of new vs. edit for a material cost item. Returns yes if existing.
        /// </summary>
        public bool IsInEditMode
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        /// <summary>
        ///     Material cost source group list for 'Parts Used' list
        /// </summary>
        public List<EnumListItem<MaterialCostSourceGroup>> MaterialCostSourceGroups
        {
            get => GetValue<List<EnumListItem<MaterialCostSourceGroup>>>();
            set => SetValue(value);
        }

        /// <summary>
        ///     Return Material cost source group translated edit title for using the currently selected Material cost type. Translatable.
        /// </summary>
        public string MaterialCostEditSourceGroupText
        {
            get
            {
                var revText = "";
                // Returns an empty title until both Initialize and Edit have supplied data.
                if (MaterialCostSourceGroups == null || EditMaterialCostItem == null) return revText;

                var enumList =
                    MaterialCostSourceGroups.Where(x => x.EnumKey == EditMaterialCostItem.SourceGroup).FirstOrDefault();
                // Uses the group's own label only when it is translated; otherwise the generic
                // edit header label is shown.
                if (enumList != null && enumList.IsTranslated) revText = enumList.Label.LabelText;
                else
                {
                    revText = Labels["EditMaterialCostHeader"].LabelText;
                }
                return revText;
            }
            // The empty setter only allows binding; the value is always computed in the getter.
            set { }
        }

        /// <summary>
        ///     Get / Set for material cost source group
        /// </summary>
        public MaterialCostSourceGroup SelectedMaterialCostSourceGroup
        {
            get => GetValue<MaterialCostSourceGroup>();
            set
            {
                SetValue(value);
                // Every assignment, including the one made by Edit, overwrites the stored default,
                // so the group of the last item edited becomes the preselection for the next new
                // item.
                AppCore.ProfileEnvironmentSettings.NewMaterialCostSourceGroupDefault = Utils.EnumToLnString(value);
            }
        }

        /// <summary>
        ///     Displays if the new material line button should be available
        /// </summary>
        public bool CanCreateMaterialLine
        {
            get => IsChangingAllowed && AppCore.CompanyPreferences.CanCreateMaterialLine;
            // The empty setter only allows binding; the value is always computed in the getter.
            set { }
        }

        /// <summary>
        ///     release resources.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        ///     Update any derived properties (support computed data dynamically)
        /// </summary>
        private void RefreshDerivedProperties()
        {
            // Only the title is recomputed; CanCreateMaterialLine is raised by Initialize.
            RaisePropertyChanged(nameof(MaterialCostEditSourceGroupText));
        }
    }
}
