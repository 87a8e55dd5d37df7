/*
 * Represents one profile in a profile list, holding its model and the context menu shown for it.
 * Assigning a non-null model rebuilds the menu with three fixed entries in order: change active
 * environment, change profile password and delete, each labeled from Labels. No entry depends on
 * the model's state, so every profile gets the same menu.
 */
using System.Collections.ObjectModel;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ProfileListItemViewModel : ListItemViewModel
    {
        private ObservableCollection<ProfileContextualMenuItem> _ProfileContextualMenuItems;

        public ProfileListItemViewModel()
        {

        }
        public ProfileModel ModelInstance
        {
            get => GetValue<ProfileModel>();

            set
            {
                // The menu is rebuilt on every non-null assignment, and assigning null keeps the
                // previous menu.
                SetValue(value);
                if (value != null)
                {
                    SetContextualMenuItems();
                }
            }
        }

        public ObservableCollection<ProfileContextualMenuItem> ProfileContextualMenuItems
        {
            get => _ProfileContextualMenuItems;
            set
            {
                _ProfileContextualMenuItems = value;
                RaisePropertyChanged(nameof(ProfileContextualMenuItems));
            }
        }

        private void SetContextualMenuItems()
        {
            // A new collection on each rebuild, so entries from an earlier model never pile up.
            ProfileContextualMenuItems = new ObservableCollection<ProfileContextualMenuItem>();

            var changeActiveEnvironment = new ProfileContextualMenuItem
            {
                Value = ProfileContextualMenuItemValue.ChangeActiveEnvironment,
                DisplayValue = Labels["ChangeActiveEnvironment"].LabelText
            };
            ProfileContextualMenuItems.Add(changeActiveEnvironment);

            var changePassword = new ProfileContextualMenuItem
            {
                Value = ProfileContextualMenuItemValue.ChangePassword,
                DisplayValue = Labels["ChangeProfilePassword"].LabelText
            };
            ProfileContextualMenuItems.Add(changePassword);

            // Added with no condition, unlike the environment list item's delete entry.
            var delete = new ProfileContextualMenuItem
            {
                Value = ProfileContextualMenuItemValue.Delete,
                DisplayValue = Labels["Delete"].LabelText
            };

            ProfileContextualMenuItems.Add(delete);

            // A second notification after the entries are added, on top of the one raised by the
            // setter.
            RaisePropertyChanged(nameof(ProfileContextualMenuItems));
        }

    }
    /// <summary>
    /// Pairs a profile menu action value with its localized label.
    /// </summary>
    public class ProfileContextualMenuItem
    {
        public ProfileContextualMenuItemValue Value { get; set; }
        public string DisplayValue { get; set; }
    }
}
