/*
 * Represents one environment row in a profile's environment list, together with its context menu
 * entries. Assigning a non-null ModelInstance rebuilds the menu. Connection settings and
 * restart-with-this-environment are added on each rebuild. Delete is added only when the
 * environment is not the active one and IsLastEnvironment reports false for its profile. IsActive
 * compares the environment code with the current profile's CurrentEnvironmentCode each time it is
 * read.
 */
using System.Collections.ObjectModel;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ProfileEnvironmentListItemViewModel : ListItemViewModel
    {
        private ObservableCollection<EnvironmentContextualMenuItem> _EnvironmentContextualMenuItems;

        public ProfileEnvironmentListItemViewModel()
        {

        }

        public ProfileEnvironmentModel ModelInstance
        {
            get => GetValue<ProfileEnvironmentModel>();

            set
            {
                // The value is stored before the menu is built, because SetContextualMenuItems
                // reads ModelInstance through IsActive and for the profile code; assigning null
                // keeps the previous menu.
                SetValue(value);
                if (value != null)
                {
                    SetContextualMenuItems();
                }
            }
        }

        public bool IsActive
        {
            get
            {
                // Compares against the shared current profile, not against the profile code of
                // this item's model.
                string activeEnvironmentCode = CommonAppCore.Profile.CurrentEnvironmentCode;

                // A blank environment code is never active, even if the current code is blank too.
                if ((ModelInstance != null) &&
                    string.IsNullOrWhiteSpace(ModelInstance.EnvironmentCode) == false && 
                    ModelInstance.EnvironmentCode == activeEnvironmentCode)
                {
                    return true;
                }
                else return false;
            }
        }

        public ObservableCollection<EnvironmentContextualMenuItem> EnvironmentContextualMenuItems
        {
            get => _EnvironmentContextualMenuItems;
            set
            {
                _EnvironmentContextualMenuItems = value;
                RaisePropertyChanged();
            }
        }

        private void SetContextualMenuItems()
        {
            EnvironmentContextualMenuItems = new ObservableCollection<EnvironmentContextualMenuItem>();

            var connectionSettings = new EnvironmentContextualMenuItem
            {
                Value = EnvironmentContextualMenuItemValue.ConnectionSettings,
                DisplayValue = Labels["ConnectionSettings"].LabelText
            };
            EnvironmentContextualMenuItems.Add(connectionSettings);

            var restartWithThisEnvironment = new EnvironmentContextualMenuItem()
            {
                Value = EnvironmentContextualMenuItemValue.RestartWithThisEnvironment,
                DisplayValue = Labels["RestartWithThisEnvironment"].LabelText
            };
            EnvironmentContextualMenuItems.Add(restartWithThisEnvironment);

            // The active environment never gets a delete entry, and neither does any environment
            // for which IsLastEnvironment returns true.
            if (!IsActive && 
                !ProfileEnvironment.IsLastEnvironment(CommonAppCore.PreferencesDataConnection, ModelInstance.ProfileCode))
            {
                var delete = new EnvironmentContextualMenuItem
                {
                    Value = EnvironmentContextualMenuItemValue.Delete,
                    DisplayValue = Labels["Delete"].LabelText
                };

                EnvironmentContextualMenuItems.Add(delete);
            }

            // Raised again after all entries are in place; the setter already raised it once for
            // the empty collection.
            RaisePropertyChanged(nameof(EnvironmentContextualMenuItems));
        }

    }
    /// <summary>
    /// Pairs an environment menu action value with its localized label.
    /// </summary>
    public class EnvironmentContextualMenuItem
    {
        public EnvironmentContextualMenuItemValue Value { get; set; }
        public string DisplayValue { get; set; }
    }


}
