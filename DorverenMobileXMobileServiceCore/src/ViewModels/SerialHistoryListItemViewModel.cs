using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using System;
using System.Collections.Generic;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
	/// <summary>
	/// Row view model for one service order in a serial's history, holding its nested activity
	/// list.
	/// </summary>
	public class SerialHistoryListItemViewModel : ListItemViewModel
	{

		#region Constructor
		public SerialHistoryListItemViewModel()
		{
			// Starts with an empty list so HasRecords can count without a null check; setting the
			// property to null later would make HasRecords throw.
			SerialHistoryActivities = new List<SerialHistoryActivityItemViewModel>();
		}
		#endregion
		#region properties
		/// The activities associated with this history record.
		public List<SerialHistoryActivityItemViewModel> SerialHistoryActivities
		{
			get { return GetValue<List<SerialHistoryActivityItemViewModel>>(); }
			set { SetNewValue<List<SerialHistoryActivityItemViewModel>>(value); }
		}

		/// indicates if this row is expanded to show the nested list
		public bool IsExpanded
		{
			get { return GetValue<bool>(); }
			set { SetNewValue<bool>(value); }
		}

		/// indicates if this row has history records
		public bool HasRecords
		{
			get { return this.SerialHistoryActivities.Count != 0; }
			set { }
		}

		/// Gets/sets the Order Type for the row - SQLite persists the string form.
		[SQLite.Column("OrderType")] // This enum property is persisted as a local column.
		public string OrderTypeString
		{
			// This string is the persisted form; OrderType reads and writes through it.
			get { return GetValue<string>(nameof(OrderType)); }
			set { SetNewValue<string>(value, nameof(OrderType)); }
		}

		/// Gets/sets order type for the row
		[SQLite.Ignore] // This property with different name is not directly persisted into the db, persisted separately as OrderTypeString field
		public SerialHistoryOrderType OrderType
		{
			get { return GetEnum<SerialHistoryOrderType>(); }
			// Setting the enum also raises change for OrderTypeString, the column that holds its
			// stored value.
			set { SetEnum<SerialHistoryOrderType>(nameof(OrderType), value, new string[] { nameof(OrderTypeString) }); }
		}

		/// Order code which refers the history
		public string OrderCode
		{
			get { return GetValue<string>(); }
			set { SetNewValue<string>(value); }
		}

		/// Gets/sets the item code of the record
		public string OrderItemCode
		{
			get { return GetValue<string>(); }
			set { SetNewValue<string>(value); }
		}

		/// Gets/sets the serial number of the record
		public string OrderSerialNumberCode
		{
			get { return GetValue<string>(); }
			set { SetNewValue<string>(value); }
		}

		/// The NDL table's PK field that identifies this entity
		public String Pk
		{
			get { return GetValue<String>(); }
			set { SetNewValue<String>(value); }
		}

		/// Gets/sets the Sold to businesspartner code
		public string SoldToBusinessPartnerCode
		{
			get { return GetValue<string>(); }
			set { SetNewValue<string>(value); }
		}

		/// Gets/sets the Planned Start time of the record
		public DateTime? OrderPlannedStartTime
		{
			get { return GetValue<DateTime?>(); }
			set { SetNewValue<DateTime?>(value); }
		}

		/// Gets/sets the Service type code of the record
		public string ServiceTypeCode
		{
			get { return GetValue<string>(); }
			set { SetNewValue<string>(value); }
		}

		/// Gets/sets the Project code of the record
		public string ProjectCode
		{
			get { return GetValue<string>(); }
			set { SetNewValue<string>(value); }
		}
	
		/// Gets/sets the Activity's Planned Start time of the record
		public DateTime? ActivityPlannedStartTime
		{
			get { return GetValue<DateTime?>(); }
			set { SetNewValue<DateTime?>(value); }
		}

		/// Gets / sets the OrderPlannedStartTime as displayable string
		public string OrderPlannedStartTimeDisplayValue
		{
			// A null planned start time is passed through to the formatter as is.
			get { return DateTimeUtils.FormatDateTime(OrderPlannedStartTime, DateTimeUtils.DateTimeFormat.LongDateTime); }
			set { }
		}

		/// Gets / sets the OrderType as displayable string
		public string OrderTypeDisplayValue
		{
			// Looked up by the raw order type string with no label group, unlike the inspection
			// row, which adds the SerialHistoryOrderType group and a separate unrelated key.
			get { return Labels[this.OrderTypeString].LabelText; }
			set { }
		}

		/// Gets/sets the Sold to Businesspartner Name of the record
		public string SoldToBusinessPartnerName
		{
			get { return GetValue<string>(); }
			set { SetNewValue<string>(value); }
		}

		/// Gets / sets the SoldToBusinessPartnerNameDisplayValue as displayable string
		public string SoldToBusinessPartnerNameDisplayValue
		{
			// Combines code and name into one readable label; the other display values follow the
			// same pattern and are recomputed on each read.
			get { return Model.ComposeReadableIdentifier("BusinessPartner", SoldToBusinessPartnerCode, SoldToBusinessPartnerName); }
			set { }
		}

		/// Gets/sets the Service Type Description of the record
		public string ServiceTypeDescription
		{
			get { return GetValue<string>(); }
			set { SetNewValue<string>(value); }
		}

		/// Gets / sets the ServiceTypeName as displayable string
		public string ServiceTypeNameDisplayValue
		{
			get { return Model.ComposeReadableIdentifier("ServiceType", ServiceTypeCode, ServiceTypeDescription); }
			set { }
		}

		/// Gets/sets the item description
		public string OrderItemDescription
		{
			get { return GetValue<string>(); }
			set { SetNewValue<string>(value); }
		}

		/// Gets / sets the ItemDisplayValue as displayable string
		public string ItemDisplayValue
		{
			get { return Model.ComposeReadableIdentifier("Item", OrderItemCode, OrderItemDescription); }
			set { }
		}

		/// Gets/sets the serialized item description
		public string OrderSerializedItemDescription
		{
			get { return GetValue<string>(); }
			set { SetNewValue<string>(value); }
		}

		/// Gets / sets the OrderSerializedItemDisplayValue as displayable string
		public string SerializedItemDisplayValue
		{
			// The serial number, not a key, is the code shown for the serialized item.
			get { return Model.ComposeReadableIdentifier("SerializedItem", OrderSerialNumberCode, OrderSerializedItemDescription); }
			set { }
		}

		#endregion	
	}
}
