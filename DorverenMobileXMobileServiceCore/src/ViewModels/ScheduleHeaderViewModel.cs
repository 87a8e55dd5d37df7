/*
 * Builds the status filter choices for a schedule header and keeps the selected filter and the
 * search text in the view model's value store. The list starts with an All entry and then follows
 * the VisitStatus values as Enum.GetValues returns them. It skips Unknown, and it skips Planned
 * unless the RentalAgreements feature is active.
 */
using System;
using System.Collections.ObjectModel;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ScheduleHeaderViewModel : ViewModel
    {
        public ScheduleHeaderViewModel()
        {
            ObservableCollection<OptionSetItem> list = new ObservableCollection<OptionSetItem>();

            list.Add(new OptionSetItem("All", CommonAppCore.LabelDictionary["AllStatus"].LabelText));

            foreach (VisitStatus item in Enum.GetValues(typeof(VisitStatus)))
            {
                // Unknown is not offered as a filter choice.
                if (item.Equals(VisitStatus.Unknown))
                {
                    continue;
                }

                if (item == VisitStatus.Planned)
                {
                    // Planned is offered only while the RentalAgreements feature is on. The list
                    // is built once here, so a later change of that feature does not update
                    // StatusFilters.
                    if (!FeatureActive.Instance.IsActive("RentalAgreements"))
                    {
                        continue;
                    }
                }

                // The option key is the enum member name, while the label is looked up under the
                // AssignmentStatus group with the key from Utils.EnumToLnString.
                string value = Enum.GetName(typeof(VisitStatus), item);
                string label = CommonAppCore.LabelDictionary[Utils.EnumToLnString(item), "AssignmentStatus"].LabelText;

                list.Add(new OptionSetItem(value, label));
            }
            
            StatusFilters = list;
        }

        public void Initialize()
        {
        }

        public override void Dispose()
        {
        }

        public ObservableCollection<OptionSetItem> StatusFilters
        {
            get
            {
                return GetValue<ObservableCollection<OptionSetItem>>("StatusFilters");
            }
            set { SetValue("StatusFilters", value); }
        }

        public string SelectedStatusFilter
        {
            get { return GetValue<string>("SelectedStatusFilter"); }
            set { SetValue("SelectedStatusFilter", value); }
        }

        public string SearchText
        {
            get { return GetValue<string>("SearchText"); }
            set { SetValue("SearchText", value); }
        }
    }
}
