/*
 * Two list-item view models for a serial's service history: an activity row that holds a list of
 * sub-item groups, and a group built for one sub-item type, whose display text comes from a label
 * lookup on that type. Values are kept in the base class store under property names through
 * GetValue and SetValue. The activity row derives HasRecords from its group count and its display
 * strings from ModelInstance, so the list and the model must be in place before those are read.
 */
using System.Runtime.Serialization;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.Models;
using System.Collections.Generic;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    #region SerialHistoryActivityItemViewModels
    /// <summary>
    /// One service-history activity row, with its sub-entries grouped by kind.
    /// </summary>
    public class SerialHistoryActivityItemViewModel : ListItemViewModel
    {


        public SerialHistoryActivityItemViewModel()
        {
            // Starts empty so HasRecords can count it before any groups are added.
            this.SerialHistoryActivitySubItemGroupList = new List<SerialHistoryActivitySubItemGroupViewModel>();
        }

        /// <summary>
        /// HasRecords calls Count on this list, so assigning null here makes HasRecords throw.
        /// </summary>
        public List<SerialHistoryActivitySubItemGroupViewModel> SerialHistoryActivitySubItemGroupList
        {
            get { return GetValue<List<SerialHistoryActivitySubItemGroupViewModel>>(); }
            set { SetValue(value); }
        }
        /// <summary>
        /// The read-only display properties below pull their codes, descriptions and start time
        /// from this model rather than from the row's own properties.
        /// </summary>
        public SerialHistoryActivityItemModel ModelInstance
        {
            get { return GetValue<SerialHistoryActivityItemModel>(); }
            set { SetNewValue(value); }
        }
        public bool IsExpanded
        {
            get { return GetValue<bool>(); }
            set { SetNewValue(value); }
        }
        /// <summary>
        /// With two groups in the list this is true, and with an empty list it is false.
        /// </summary>
        public bool HasRecords
        {
            // Computed from the group count. The setter discards its value.
            get { return this.SerialHistoryActivitySubItemGroupList.Count == 0 ? false : true; }
            set { }
        }
        public string Pk
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }
        public string OrderPk
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }
        public string ActivityPk
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }
        public string Description
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }
        /// <summary>
        /// Formatted as a short date and time. The empty setter ignores anything written to it.
        /// </summary>
        public string ActivityPlannedStartTimeDisplayValue
        {
            // The display values read ModelInstance directly, so it must be set before they are
            // read.
            get { return ModelInstance.ActivityPlannedStartTime.FormatDateTime(DateTimeUtils.DateTimeFormat.ShortDateTime); }
            set { }

        }
        public string ItemDisplayValue
        {
            // Joins the item entity name, the activity's item code and its description into one
            // readable identifier.
            get { return Model.ComposeReadableIdentifier(Item.EntityName, ModelInstance.ActivityItemCode, ModelInstance.ActivityItemDescription); }
            set { }
        }
        public string SerializedItemDisplayValue
        {
            // Same pattern as ItemDisplayValue, using the serialized-item entity name and the
            // activity's serial number code and description.
            get { return Model.ComposeReadableIdentifier(SerializedItem.EntityName, ModelInstance.ActivitySerialNumberCode, ModelInstance.ActivitySerializedItemDescription); }
            set { }
        }

    }
    #endregion
    #region Sub items
    /// <summary>
    /// One group under an activity row, holding the sub-items of a single SerialHistorySubItemType.
    /// </summary>
    public class SerialHistoryActivitySubItemGroupViewModel : ListItemViewModel
    {

        /// <summary>
        /// The typed constructor chains here, so every group starts with an empty sub-item list.
        /// </summary>
        public SerialHistoryActivitySubItemGroupViewModel()
        {
            this.SerialHistoryActivitySubItemList = new List<SerialHistoryActivitySubItemViewModel>();
        }
        /// <summary>
        /// The type is set first because the label lookup uses its string form as the key.
        /// </summary>
        public SerialHistoryActivitySubItemGroupViewModel(SerialHistorySubItemType serialHistorySubItemType) : this()
        {
            this.SerialHistorySubItemType = serialHistorySubItemType;
            // The label is looked up by the type's string form within the SerialHistorySubItemType
            // category, and its text is stored once, so later changes to the type do not update
            // it.
            this.SubItemGroupDisplayValue = this.Labels[this.SerialHistorySubItemTypeString, nameof(SerialHistorySubItemType)].LabelText;
        }

        public List<SerialHistoryActivitySubItemViewModel> SerialHistoryActivitySubItemList
        {
            get { return GetValue<List<SerialHistoryActivitySubItemViewModel>>(); }
            set { SetValue(value); }
        }
        /// <summary>
        /// Shares the stored value of SerialHistorySubItemType under the same key, so writing
        /// either property changes both.
        /// </summary>
        public string SerialHistorySubItemTypeString
        {
            get { return GetValue<string>(nameof(SerialHistorySubItemType)); }
            set { SetValue(nameof(SerialHistorySubItemType), value); }
        }
        public SerialHistorySubItemType SerialHistorySubItemType
        {
            get { return GetEnum<SerialHistorySubItemType>(); }
            // Stores under the same key that SerialHistorySubItemTypeString reads, and also names
            // that string property.
            set { SetEnum<SerialHistorySubItemType>(nameof(SerialHistorySubItemType), value, nameof(SerialHistorySubItemTypeString)); }
        }
        public string SubItemGroupDisplayValue
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }
        public string Description
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }
    }
    #endregion
}
