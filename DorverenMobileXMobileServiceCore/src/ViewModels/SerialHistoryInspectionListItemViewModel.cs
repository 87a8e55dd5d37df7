/*
 * Presents one inspection (measurement) record of a serialized item as a list row. Key fields are
 * stored through the base class's GetValue/SetNewValue. Each display property is instead computed
 * on every read from ModelInstance, so ModelInstance must be assigned before any display value is
 * read, or the getter throws a NullReferenceException. The display setters are empty, so
 * assignments from bindings are ignored.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using System;
using System.Linq;
using SQLite;
using DateTimeUtils = Dorveren.MobileX.Common.DateTimeUtils;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class SerialHistoryInspectionListItemViewModel : ListItemViewModel
    {

		#region Constructor

		public SerialHistoryInspectionListItemViewModel()
		{
            _sourceGroups = Common.Utils.GetEnumDictionary<MaterialCostSourceGroup>(CommonAppCore.LabelDictionary);
		}
		#endregion

		Common.Localization.EnumDictionary<MaterialCostSourceGroup> _sourceGroups;

		#region Properties

		/// The NDL table's PK field that identifies this entity
        public String Pk
        {
            get { return GetValue<String>(); }
            set { SetNewValue<String>(value); }
        }

        public SerialHistorySubItemType SubItemType
        {
            get { return GetValue<SerialHistorySubItemType>(); }
            set { SetNewValue<SerialHistorySubItemType>(value); }
        }

        /// Gets/sets the FK to the table's PK.
        public string ActivityPk
        {
            get { return GetValue<string>(); }
            set { SetNewValue<string>(value); }
        }

        /// the model instance from which this item was retrieved.
        public SerialHistoryInspectionModel ModelInstance
        {
            get { return GetValue<SerialHistoryInspectionModel>(); }
            set { SetNewValue<SerialHistoryInspectionModel>(value); }
        }

        public string Description
        {
            get { return GetValue<string>(); }
            set { SetNewValue<string>(value); }
        }

        public string MeasurementTypeDisplayValue
        {
            get
            {
                // ComposeReadableIdentifier joins the code and description under the given label
                // key. The same pattern is used for position and item.
                return Model.ComposeReadableIdentifier("MeasurementType", ModelInstance.MeasurementCode, ModelInstance.MeasurementTypeDescription);
            }
            // The value is derived from ModelInstance on each read, so there is nothing to store.
            set { }
        }

        public string MeasurementPositionDisplayValue
        {
            get
            {
                return Model.ComposeReadableIdentifier("MeasurementPosition", ModelInstance.PositionCode, ModelInstance.MeasurementPositionDescription);
            }
            set { }
        }

        public string MeasurementTimeDisplayValue
        {
            get
            {
                // Uses the short date-time format, so the time of day is kept alongside the date.
                return DateTimeUtils.FormatDateTime(ModelInstance.MeasuredTime, DateTimeUtils.DateTimeFormat.ShortDateTime);
            }
            set { }
        }

        public string MeasurementDisplayValue
        {
            get
            {
                // Alphanumeric measurements show their stored description text. Every other value
                // type shows the numeric value through ToString, which follows the current
                // culture.
                string measurementValueDescription = ModelInstance.MeasurementValueType == Entities.MeasuredValueType.Alphanumeric ? ModelInstance.MeasurementValueDescription : ModelInstance.MeasuredValueNumeric.ToString();
                // The unit is appended after a space only when one exists. For example, 12.5 with
                // unit "bar" gives "12.5 bar", while 12.5 with no unit stays "12.5".
                if (!string.IsNullOrEmpty(ModelInstance.MeasurementTypeUnitCode))
                {
                    measurementValueDescription += " " + ModelInstance.MeasurementTypeUnitCode;
                }
                return measurementValueDescription;
            }
            set { }
        }

        public string OrderTypeDisplayValue
        {
            get
            {
                string measurementValueDescription = "";
                // Unrelated orders use the fixed label key "unrelated". Other order types look up
                // their string form in the same "SerialHistoryOrderType" label group.
                if (ModelInstance.OrderType == SerialHistoryOrderType.Unrelated)
                    measurementValueDescription = Labels["unrelated", "SerialHistoryOrderType"].LabelText;
                else
                    measurementValueDescription = Labels[ModelInstance.OrderTypeString, "SerialHistoryOrderType"].LabelText;

                return measurementValueDescription;
            }
            set { }
        }

        public string ItemDisplayValue
        {
            get
            {
                return Model.ComposeReadableIdentifier("Item", ModelInstance.ItemCode, ModelInstance.ItemDescription);
            }
            set { }
        }


        #endregion
    }
}
