using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.ComplexTypes;
using SQLite;
using System.Xml.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
	/// <summary>
	/// Represents a service order activity
	/// </summary>
	public class Activity : SubmittableEntity, Activity.IPrimaryKeys
	{
		#region  Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		public Activity() { }

		#endregion  // Constructors

		#region  Properties

		/// <summary>
		/// Overriding Id property as Readonly.
		/// This table does not have an Id property in the WSA thus we must value it with null as it is an alias of ServiceOrderLine
		/// </summary>
		public override Int32? Id
		{
			// This always returns null and ignores any value set, so rows are identified only by
			// Pk and by the unique ServiceOrderCode plus ActivityLineNumber index.
			get { return null; }
			set {  }
		}

		/// <summary>
		/// Overriding Pk property as required pk for local DB.
		/// </summary>
		[MaxLength(255), PrimaryKey]
		public override string Pk
		{
			get
			{
				// A stored Pk wins. When none is stored, the key is built from the logical key, so
				// an unsaved activity still has a Pk.
				return GetValue<string>() ?? GetActivityPk(ServiceOrderCode, ActivityLineNumber);
			}
			set { SetValue<string, ServiceOrder>(nameof(Pk), value); }
		}

		/// <summary>
		/// Service Order Code
		/// </summary>
		[Indexed(Name = "Activity_LogicalKey", Order = 1, Unique = true), MaxLength(9)]
		public string ServiceOrderCode
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Activity Line Number 
		/// </summary>
		[Indexed(Name = "Activity_LogicalKey", Order = 2, Unique = true)]
		public int ActivityLineNumber
		{
			get { return GetValue<int>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Description Label and value
		/// </summary>
		[MaxLength(50)]
		public string Description
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Status String Label and value
		/// </summary>
		[Column("ActivityStatus"), MaxLength(10)]
		public string ActivityStatusString
		{
			get { return GetValue<string>("ActivityStatus"); }
			set { SetValue<string>("ActivityStatus", value); }
		}
		
		/// <summary>
		/// Status Label and value
		/// </summary>
		[Ignore]
		public Status ActivityStatus
		{
			get { return GetEnum<Status>("ActivityStatus"); }
			// The enum and ActivityStatusString share the "ActivityStatus" slot, so setting either
			// one changes the stored column.
			set { SetEnum("ActivityStatus", value, false); }
		}

		/// <summary>
		/// Reference Activity
		/// </summary>
		[MaxLength(16)]
		public string ReferenceActivity
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// SU Code
		/// </summary>
		public string ServiceTypeCode
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Service Car Label and value
		/// </summary>
		[MaxLength(10)]
		public string ServiceCar
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Activity Location Code
		/// </summary>
		[MaxLength(9)]
		public string ActivityLocationAddressCode
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Installation Group
		/// </summary>
		[MaxLength(9)]
		public string InstallationGroup
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Top Item Number Label and value
		/// </summary>
		[MaxLength(47)]
		public string TopItem
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Top Serial Code Label and value
		/// </summary>
		[MaxLength(30)]
		public string TopSerialNumber
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}
				
		/// <summary>
		/// Top Item Number Description Label and value
		/// </summary>
		[MaxLength(60)]
		public string TopItemDescription
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Item Number Label and value
		/// </summary>
		[MaxLength(47)]
		public string Item
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Serial Code Label and value
		/// </summary>
		[MaxLength(30)]
		public string SerialNumber
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Item Description Label and value
		/// </summary>
		[MaxLength(100)]
		public string ItemDescription
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Planned Start Time Label and value
		/// </summary>
		public DateTime? ActivityPlannedStartTime
		{
			get { return GetValue<DateTime?>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Planned Finish Time Label and value
		/// </summary>
		public DateTime? ActivityPlannedFinishTime
		{
			get { return GetValue<DateTime?>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Earliest Start Time Label and value
		/// </summary>
		public DateTime? EarliestStartTime
		{
			get { return GetValue<DateTime?>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Latest Finish Time Label and value
		/// </summary>
		public DateTime? LatestFinishTime
		{
			get { return GetValue<DateTime?>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Duration Label and value
		/// </summary>
		public TimeSpan ActivityDuration
		{
			get { return GetValue<TimeSpan>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Tavel Distance
		/// </summary>
		public Double? TravelDistanceValue
		{
			// Each setter rebuilds the LnDistance from the current one, changing only the one part
			// given. The first assignment to any part creates the object.
			get { return (TravelDistance != null)? TravelDistance.Value : default(Double?); }
			set
			{
				TravelDistance = new LnDistance(TravelDistance, value);
				RaisePropertyChanged();
			}
		}

		/// <summary>
		/// Tavel Distance
		/// </summary>
		[MaxLength(3)]
		public string TravelDistanceUnit
		{
			get { return (TravelDistance != null) ? TravelDistance.Unit : null; }
			set
			{
				TravelDistance = new LnDistance(TravelDistance, unit: value);
				RaisePropertyChanged();
			}
		}

		/// <summary>
		/// Tavel Distance
		/// </summary>
		[MaxLength(20)]
		public string TravelDistanceDisplayFormat
		{
			get { return (TravelDistance != null) ? TravelDistance.DisplayFormat : null; }
			set
			{
				TravelDistance = new LnDistance(TravelDistance, displayFormat: value);
				RaisePropertyChanged();
			}
		}

		/// <summary>
		/// Pricing Method Code Label and Value
		/// </summary>
		[Column("PricingMethod"), MaxLength(20)]
		public string PricingMethodString
		{
			get { return GetValue<string>("PricingMethod"); }
			set { SetValue<string>("PricingMethod", value); }
		}

		/// <summary>
		/// Pricing Method Code Label and Value
		/// </summary>
		[Ignore]
		public PricingMethod PricingMethod
		{
			get { return GetEnum<PricingMethod>(); }
			// The string column is also notified by name, so bindings on PricingMethodString
			// refresh when the enum changes.
			set { SetEnum<PricingMethod>("PricingMethod", value, nameof(PricingMethodString)); }
		}

		/// <summary>
		/// Fix Price Amount
		/// </summary>
		public Double? FixedPriceAmountValue
		{
			get { return (FixedPriceAmount != null) ? FixedPriceAmount.Value : default(Double?); }
			set
			{
				//Only set on value read!!
				if (value != null || FixedPriceAmount != null)
				{
					FixedPriceAmount = new LnAmount(FixedPriceAmount, value);
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// Fix Price Amount
		/// </summary>
		[MaxLength(3)]
		public string FixedPriceAmountCurrencyCode
		{
			get { return (FixedPriceAmount != null) ? FixedPriceAmount.Currency : null; }
			set
			{
				//Only set on value read!!
				if (value != null || FixedPriceAmount != null)
				{
					FixedPriceAmount = new LnAmount(FixedPriceAmount, currency: value);
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// Fix Price Amount
		/// </summary>
		[MaxLength(20)]
		public string FixedPriceAmountDisplayFormat
		{
			get { return (FixedPriceAmount != null) ? FixedPriceAmount.DisplayFormat : null; }
			set
			{
				//Only set on value read!!
				if (value != null || FixedPriceAmount != null)
				{
					FixedPriceAmount = new LnAmount(FixedPriceAmount, displayFormat: value);
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// Tax Amount Label and Value
		/// </summary>
		public Double? TaxAmountValue
		{
			get { return (TaxAmount != null) ? TaxAmount.Value : default(Double?); }
			set
			{
				//Only set on value read!!
				if (value != null || TaxAmount != null)
				{
					TaxAmount = new LnAmount(TaxAmount, value);
					RaisePropertyChanged();
				}
			}
		}
		
		/// <summary>
		/// Tax Amount Label and Value
		/// </summary>
		[MaxLength(3)]
		public string TaxAmountCurrencyCode
		{
			get { return (TaxAmount != null) ? TaxAmount.Currency : null; }
			set
			{
				//Only set on value read!!
				if (value != null || TaxAmount != null)
				{
					TaxAmount = new LnAmount(TaxAmount, currency: value);
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// Tax Amount Label and Value
		/// </summary>
		[MaxLength(20)]
		public string TaxAmountDisplayFormat
		{
			get { return (TaxAmount != null) ? TaxAmount.DisplayFormat : null; }
			set
			{
				//Only set on value read!!
				if (value != null || TaxAmount != null)
				{
					TaxAmount = new LnAmount(TaxAmount, displayFormat: value);
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// Problem priority
		/// </summary>
		public Int32? ProblemPriorityValue
		{
			get { return GetValue<Int32?>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Customer priority value used for CRM - not used internally in this backend
		/// </summary>
		public Int32? CustomerPriorityValue
		{
			get { return GetValue<Int32?>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Item priority value used for CRM - not used internally in this backend
		/// </summary>
		public Int32? SerializedItemPriorityValue
		{
			get { return GetValue<Int32?>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Reported Problem Code
		/// </summary>
		[MaxLength(10)]
		public string ReportedProblemCode
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Expected Fault Code Label and value
		/// </summary>
		[MaxLength(10)]
		public string ExpectedProblemCode
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Expected Solution Code
		/// </summary>
		[MaxLength(10)]
		public string ExpectedSolutionCode
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Actual Problem Code Label and value
		/// </summary>
		[MaxLength(10)]
		public string ActualProblemCode
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Actaul Solution Code
		/// </summary>
		[MaxLength(10)]
		public string ActualSolutionCode
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Activity Text
		/// </summary>
		public string ActivityText
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Problem Text
		/// </summary>
		public string ProblemText
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Solution Text
		/// </summary>
		public string SolutionText
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Call Code
		/// </summary>
		[MaxLength(9)]
		public string Call
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Coverage Type Code
		/// </summary>
		[MaxLength(3)]
		public string CoverageTypeCode
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Ship To Contact
		/// </summary>
		[MaxLength(9)]
		public string ShipToContact
		{
			get { return GetValue<string>(); }
			// SetNewValue is used here instead of SetValue, unlike most of the other properties.
			// Keep this difference when editing these setters.
			set { SetNewValue(value); }
		}

		/// <summary>
		/// Contract Code
		/// </summary>
		[MaxLength(9)]
		public string ContractCode
		{
			get { return GetValue<string>(); }
			set { SetNewValue(value); }
		}

		/// <summary>
		/// Warranty Claim Label and value
		/// </summary>
		[Column("WarrantyType"), MaxLength(15)]
		public string WarrantyTypeString
		{
			get { return GetValue<string>("WarrantyType"); }
			set { SetValue<string>("WarrantyType", value); }
		}

		/// <summary>
		/// Warranty Claim Label and value
		/// </summary>
		[Ignore]
		public WarrantyType WarrantyType
		{
			get { return GetEnum<WarrantyType>("WarrantyType"); }
			set { SetEnum<WarrantyType>("WarrantyType", value, nameof(WarrantyTypeString)); }
		}

		/// <summary>
		/// Warranty Claim Code
		/// </summary>
		[MaxLength(16)]
		public string WarrantyCode
		{
			get { return GetValue<string>(); }
			set { SetNewValue(value); }
		}

		/// <summary>
		/// Appointment?
		/// </summary>
		public Boolean Appointment
		{
			get { return GetValue<Boolean>(); }
			set { SetNewValue(value); }
		}

		/// <summary>
		/// Is Rental Option
		/// </summary>
		public Boolean IsRental
		{
			get { return GetValue<Boolean>(); }
			set { SetValue(value); }
		}
		#endregion  // Properties
		
		#region  Lightweight Properties
		/// <summary>
		/// Travel Distance
		/// </summary>
		[Ignore]
		public LnDistance TravelDistance
		{
			get { return GetValue<LnDistance>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Fix Price Amount
		/// </summary>
		[Ignore]
		public LnAmount FixedPriceAmount
		{
			get { return GetValue<LnAmount>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Tax Amount
		/// </summary>
		[Ignore]
		public LnAmount TaxAmount
		{
			get { return GetValue<LnAmount>(); }
			set { SetValue(value); }
		}

		#endregion

		#region  Methods
		/// <summary>
		/// Given the context, compose a PK that we can use to help identify the Activity.
		/// </summary>
		/// <param name="serviceOrderCode"></param>
		/// <param name="activityLineNumber"></param>
		/// <returns></returns>
		public static string GetActivityPk(string serviceOrderCode, int activityLineNumber)
		{
			// The key is the order code, then Entity.PKS, then the line number. For example "SO1"
			// with line 10 becomes "SO1" + PKS + "10".
			return string.Format("{0}{1}{2}", serviceOrderCode, Entity.PKS, activityLineNumber);
		}

		/// <summary>
		/// Gets this entity type
		/// </summary>
		/// <returns></returns>
		public override string GetObjectType() { return typeof(ServiceOrder).Name; }

		/// <summary>
		/// Gets the parent ServiceOrder for this Activity entity
		/// </summary>
		/// <returns></returns>
		public override string GetObjectPk()
		{
			// The object key is the parent order code, which pairs with the ServiceOrder object
			// type above.
			return ServiceOrderCode;
		}

		/// <summary>
		/// Gets the identifier for this entity at table level.
		/// </summary>
		/// <returns>Activity Line Number for this entity.</returns>
		public override string GetEntityKey()
		{
			return ActivityLineNumber.ToString();
		}

		/// <summary>
		/// Read an entity
		/// </summary>
		/// <param name="connection">The database connection to read</param>
		/// <param name="id">The record id to read</param>
		/// <returns></returns>
		public static Activity Read(IDataConnection connection, int id)
		{
			return connection.Read<Activity>(id);
		}

        /// <summary>
        /// Inserts this record into the transactional data base.
        /// Insert done when creating a new SO at transaction level.
        /// </summary>
        public WriteResult Insert(IDataConnection connection, Boolean isAutoLogicalKeyUsed = true, bool mustWriteLock = true)
		{
			// The state is forced to New so that Submit later sends this record as a create,
			// unless it has already been queued.
			State = UpdatableEntityState.New;

			// The parent order's readable label is looked up before the insert, so history and
			// notifications can show it.
			String propValue = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
			return connection.Insert<Activity, Activity.History>(this, propValue, isAutoLogicalKeyUsed: isAutoLogicalKeyUsed, mustWriteLock: mustWriteLock);
		}

		/// <summary>
		/// Save(insert or update) this entity
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="updateUpSyncQueue"> if true updates upSyncQueue entry for this entity. Should be true only for the main transaction entity or for independently submittable entities: new payments, signatures, etc.</param>
		/// <returns></returns>
		public WriteResult Save(IDataConnection connection, bool updateUpSyncQueue)
		{
			//Some stuff needed to display Notifications and History implications  regardless of the reason for this "Save"
			//This just too often before things are saved or the resulting info is not available in the UI.
			var childEntityRef = GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber);
			var propValue = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);

			return connection.Write<Activity, Activity.History>(this, propValue, null, childEntityRef, updateUpSyncQueue);
		}

		/// <summary>
		/// Gets the next available activity line number for a given service order
		/// </summary>
		/// <param name="serviceOrderCode">The service order code</param>
		/// <returns>New activity line number that is not taken by any other activity in the service order.</returns>
		public static int GetNewActivityLineNumber(string serviceOrderCode)
		{
			// Step between consecutive locally created line numbers, added to the larger of the
			// current maximum and 900000.
			int increment = 10;
			const string sqlQuery = "SELECT MAX(ACT.ActivityLineNumber) AS ActivityLineNumber FROM Activity AS ACT WHERE ACT.ServiceOrderCode = ?";

			// MAX over an empty set still returns one row with a NULL column, so First() does not
			// throw and ActivityLineNumber reads as 0 when the service order has no activities
			// yet.
			int topActivityNumber = CommonAppCore.DataConnection.Query<Activity>(sqlQuery, serviceOrderCode).First().ActivityLineNumber;

			// Locally created activities are numbered from 900010 upward, e.g. a max of 30 gives
			// 900010 and a max of 900020 gives 900030. This keeps them in a range of their own,
			// away from lower line numbers.
			return (((topActivityNumber < CommonAppCore.LOCAL_KEY_OFFSET) ? CommonAppCore.LOCAL_KEY_OFFSET : topActivityNumber) + increment);
		}

		/// <summary>
		/// Generates readable identifier for a specific current Activity entity.
		/// For a non-null subEntity generates identifier for a subEntity of an Activity, e.g. Diagnoses and Solutions
		/// </summary>
		/// <param name="dataConnection"></param>
		/// <param name="serviceOrderCode"></param>
		/// <param name="activityLineNumber"></param>
		/// <param name="subEntity"></param>
		/// <param name="layout"></param>
		/// <param name="customIdentifierSeparator"></param>
		/// <returns></returns>
		public static string GetReadableIdentifier(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber, string subEntity = null, ReadableIdentifierType layout = ReadableIdentifierType.Code, String customIdentifierSeparator = null)
        {
			var returnValue = string.Empty;

			// GetActivity never returns null, because it builds a placeholder when no row exists.
			// The null check below therefore never fails, and a missing activity is labelled with
			// a null description.
			var activity = ActivityReadableIdentifier.GetActivity(dataConnection, serviceOrderCode, activityLineNumber);

			if (activity != null)
				returnValue = string.IsNullOrEmpty(subEntity) ? Model.ComposeEntityReadableIdentifierLine("Activity", activity.Description) : CommonAppCore.LabelDictionary["Diagnosis"].LabelText;

			return returnValue;
		}

		/// <summary>
		/// Checks if the Activity entity exists
		/// </summary>
		/// <param name="dataConnection"></param>
		/// <param name="serviceOrderCode"></param>
		/// <param name="activityLineNumber"></param>
		/// <returns></returns>
		public static bool ActivityExists(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber)
        {
			var returnValue = false;

			const string sqlQuery = "SELECT ServiceOrderCode, ActivityLineNumber FROM Activity WHERE ServiceOrderCode = ? AND ActivityLineNumber = ?";

			if (dataConnection.Query<Activity>(sqlQuery, serviceOrderCode, activityLineNumber).FirstOrDefault() != null)
				returnValue = true;

			return returnValue;
		}

		/// <summary>
		/// Gets the Activity entity from database
		/// </summary>
		/// <param name="dataConnection"></param>
		/// <param name="serviceOrderCode"></param>
		/// <param name="activityLineNumber"></param>
		/// <returns></returns>
		public static Activity GetActivity(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber)
		{
			const string sqlQuery = "SELECT * FROM Activity WHERE ServiceOrderCode = ?1 AND ActivityLineNumber = ?2";

			// When no row is found, an unsaved Activity carrying only the two key values is
			// returned instead of null, so callers cannot use null to test for existence.
			// ActivityExists does that.
			var myEntity = dataConnection.Query<Activity>(sqlQuery, serviceOrderCode, activityLineNumber).FirstOrDefault();
			if (myEntity == null)
                myEntity = new Activity { ServiceOrderCode = serviceOrderCode, ActivityLineNumber = activityLineNumber };

            return myEntity;
		}

		#region Local DB management methods

		internal WriteResult Save(IDataConnection connection, string subEntity = null, WriteAction writeAction = default(WriteAction), Boolean updateUpSyncQueue = false,
			Int32? parentUpSyncQueueId = null, Boolean autoUpdateLocalChangeTime = true, Boolean clearDirtyFields = false, bool mustWriteLock = true,
			Func<IDataConnection, Activity, XmlParseJobTemplate, XDocument> customXmlDocumentProcessor = null)
		{
			// The timestamp is set before writing because SubmitQuery compares LocalChangeTime
			// against the queue entry's time to decide what still needs uploading.
			if (autoUpdateLocalChangeTime)
				LocalChangeTime = DateTimeUtils.GetUtcNow();

			var propValue = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);

			var childEntityRef = GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber);

			String subChildEntityRef = null;
			if (updateUpSyncQueue)
			{
				// For both fields increment in child entity count and translation, we need them to be passed along the Updated change for a Diagnosis
				var dirtyFields = (DirtyFields ?? "").Split(';');
				// A change to any of these diagnosis fields forces subEntity to "Diagnoses",
				// replacing whatever the caller passed. This way the queued change also carries
				// the diagnosis sub-entity reference.
				if (dirtyFields.Contains("ProblemText") || dirtyFields.Contains("SolutionText") || 
					dirtyFields.Contains("ActualProblemCode") || dirtyFields.Contains("ActualSolutionCode"))
					subEntity = "Diagnoses";

				if (!String.IsNullOrEmpty(subEntity))
					subChildEntityRef = GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber, subEntity);
			}

			return connection.Write<Activity, Activity.History>(this, propValue, childEntityRef, subChildEntityRef, writeAction, updateUpSyncQueue, parentUpSyncQueueId, 
				autoUpdateLocalChangeTime: autoUpdateLocalChangeTime, clearDirtyFields: clearDirtyFields, mustWriteLock: mustWriteLock, customXmlDocumentProcessor: customXmlDocumentProcessor);
		}

		/// <summary>
		/// Gets the readable identifier for this entity
		/// </summary>
		/// <param name="connection">The connection to determine if it is editable from</param>
		/// <returns></returns>
		public override string GetReadableIdentifier(IDataConnection connection)
		{
			return GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber);
		}

		/// <summary>
		/// Submits the record in to UpSync Queue if it has been changed since last time submitted or have not been submitted ever.
		/// </summary>
		/// <param name="connection"></param>
		/// ///  <param name="entity"> if not null, the single entity to submit</param>
		public static void Submit(IDataConnection connection, object entity = null)
		{
			var result = SubmitQuery(connection, entity);

			foreach (var activity in result)
			{
				// Only a row that is still in New state and has never been queued is sent as a
				// create. Anything already queued goes as an update, even if its state is still
				// New.
				var writeAction = (!(activity.State == UpdatableEntityState.New) || activity.UpSyncQueueId != null)
					? (WriteAction.Update) : (WriteAction.Insert);
				
				// if this is a detected change on the backend that has been somehow automated then pass the XML rule so it's used for generating the real change request.
				// Use NewActivityCustomXmlProcessor ONLY for the top record new Activity that it is submitted with New state
				if (writeAction == WriteAction.Insert)
                {
					// The create path gets the custom XML processor so the activity's assignments
					// travel in the same request. autoUpdateLocalChangeTime is false so that
					// submitting does not stamp a new local change, which would make the row
					// selectable for submission again.
					activity.Save(connection, writeAction: WriteAction.Insert, updateUpSyncQueue: true, autoUpdateLocalChangeTime: false, clearDirtyFields: true, customXmlDocumentProcessor: NewActivityCustomXmlProcessor);
				}
				else
				{
					// write updated entity ONLY
					activity.Save(connection, writeAction: writeAction, updateUpSyncQueue: true, autoUpdateLocalChangeTime: false, clearDirtyFields: true);
				}
			}

			// Because we want technicians to be able to submit even if they are currently offline, this is ok to do
			if (result.Count > 0)
				CommonAppCore.EventBus.PublishAsync(new EntitySubmitted(typeof(Activity).Name));
		}

		/// <summary>
		/// Executes the submittables query and returns the result as boolean
		/// </summary>
		/// <param name="connection"></param>
		/// <returns></returns>
		public static bool SubmitExists(IDataConnection connection)
		{
			var result = SubmitQuery(connection, oneRecord: true);

			// LIMIT 1 keeps this existence check from loading every pending row.
			return result.FirstOrDefault() != null;
		}

		/// <summary>
		/// adds teh entity submission part of the where SQL statement
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="entity">if not null just get the changes for this entity</param>
		/// <param name="oneRecord"> if true limit the query to one records</param>
		/// <returns></returns>
		private static List<Activity> SubmitQuery(IDataConnection connection, object entity = null, bool oneRecord = false)
		{
			String paramPk = null;
			if (entity is Activity activity)
				paramPk = activity.Pk;

			const string searchSQL = "SELECT ACT.* FROM Activity AS ACT LEFT JOIN UpSyncQueue AS USQ ON ACT.UpSyncQueueId = USQ.Id WHERE " +
				"ACT.LocalChangeTime IS NOT NULL AND (ACT.UpSyncQueueId IS NULL OR (USQ.Id IS NOT NULL AND USQ.LocalChangeTime < ACT.LocalChangeTime)) AND " +
				"(ACT.Pk = ?1 OR ?1 IS NULL) " +
				"AND ACT.ActivityLineNumber <> -1"; //Work 5 No Sync. Do 21 Nov 2017 Activity is '-1 not created at all for App Service.

			String sql = oneRecord ? searchSQL + " LIMIT 1 " : searchSQL;

			return connection.Query<Activity>(sql, paramPk);
		}

		/// <summary>
		/// Removes the Activity that is being erased from local DB (not marked for deletion).
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="objectKey">The PK which belongs to </param>
		/// <returns></returns>
		public static DeleteResult Delete(IDataConnection connection, IPrimaryKey objectKey)
		{
			DeleteResult deleteResult = null;

			var activity = (from theActivity in ActivityDeleteModel.GetLocalDeletionList(connection, objectKey.Pk) select theActivity).FirstOrDefault();

			// Main procedure on when Activity Childs are going to be deleted.
			if (activity != null && !activity.HasBeenSynced)
				deleteResult = connection.Delete<Activity, Activity.History>(typeof(Activity).Name, activity.Pk, typeof(ServiceOrder).Name, activity.ServiceOrderCode);
					   
			return deleteResult;
		}

		/// <summary>
		/// Deletes the Activity entity child entities from local database.
		/// </summary>
		/// <param name="dataConnection">Data connection object</param>
		/// <param name="serviceOrderCode">service orders code</param>
		/// <param name="activityLineNumber">activities line number</param>
		/// <returns></returns>
		public static DeleteResult DeleteAllActivityChildEntities(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber)
		{
			// The child tables are cleared in this fixed order. The returned DeleteResult is a
			// new, empty object and does not reflect what was deleted.
			DeleteResult deleteResult = new DeleteResult();
			DeleteAllActivityChilds<HoursAccounting, HoursAccounting.History>(dataConnection, serviceOrderCode, activityLineNumber);
			DeleteAllActivityChilds<Inspection, Inspection.History>(dataConnection, serviceOrderCode, activityLineNumber);
			DeleteAllActivityChilds<MaterialCost, MaterialCost.History>(dataConnection, serviceOrderCode, activityLineNumber);
			DeleteAllActivityChilds<OtherCost, OtherCost.History>(dataConnection, serviceOrderCode, activityLineNumber);
			DeleteAllActivityChilds<ActivityNote, ActivityNote.History>(dataConnection, serviceOrderCode, activityLineNumber);

			return deleteResult;
		}

		/// <summary>
		/// Returns if all of the activities child entities has activity children.
		/// </summary>
		/// <param name="dataConnection">Data connection object</param>
		/// <param name="serviceOrderCode">service orders code</param>
		/// <param name="activityLineNumber">activities line number</param>
		/// <returns></returns>
		public static bool HasActivityChildren(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber)
		{
			bool hasActivityChildren = false;

			// The check stops at the first child table that has rows. Later tables are not
			// queried.
			if (HasActivityChildEntities<HoursAccounting>(dataConnection, serviceOrderCode, activityLineNumber))
				return true;

			if (HasActivityChildEntities<Inspection>(dataConnection, serviceOrderCode, activityLineNumber))
				return true;

			if (HasActivityChildEntities<MaterialCost>(dataConnection, serviceOrderCode, activityLineNumber))
				return true;

			if (HasActivityChildEntities<OtherCost>(dataConnection, serviceOrderCode, activityLineNumber))
				return true;

			if (HasActivityChildEntities<ActivityNote>(dataConnection, serviceOrderCode, activityLineNumber))
				return true;

			return hasActivityChildren;
		}

		/// <summary>
		/// Deletes the Activity type child entities from local database.
		/// </summary>
		/// <param name="dataConnection">Data connection object.</param>
		/// <param name="serviceOrderCode">service orders code.</param>
		/// <param name="activityLineNumber">activities line number.</param>
		/// <returns></returns>
		public static DeleteResult DeleteAllActivityChilds<T,H>(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber)
                        where T : TransactionalEntity, new()
                        where H : UpdatableEntity, IHistory, new()
		{
			DeleteResult deleteResult = new DeleteResult();

			var entityCollection = GetChildEntitiesQuery<T>(dataConnection, serviceOrderCode, activityLineNumber);

			foreach (var entity in entityCollection)
			{
				// Each child is deleted as part of its service order, and its own Pk is used as
				// the key. The DeleteResult from each call is not collected, so the returned
				// result always stays empty.
				dataConnection.Delete<T, H>(typeof(T).Name, entity.Pk, typeof(ServiceOrder).Name, serviceOrderCode);
			}

			return deleteResult;
		}

		public static bool HasActivityChildEntities<T>(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber) where T : TransactionalEntity, new()
		{
			bool _hasActivityChildEntities = false;

			// Counting loads every matching row into memory instead of asking the database for a
			// count.
			var entityCount = GetChildEntitiesQuery<T>(dataConnection, serviceOrderCode, activityLineNumber)?.Count ?? 0;

			if (entityCount > 0)
				_hasActivityChildEntities = true;

			return _hasActivityChildEntities;
		}

		private static List<T> GetChildEntitiesQuery<T>(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber) where T : TransactionalEntity, new()
		{
			// The table name is taken from the type name, so every T must map to a table that has
			// ServiceOrderCode and ActivityLineNumber columns.
			string activitiesQuery = string.Format("SELECT * FROM {0} AS ENT WHERE ENT.ServiceOrderCode = ?1 AND ENT.ActivityLineNumber = ?2", typeof(T).Name);

			return dataConnection.Query<T>(activitiesQuery, serviceOrderCode, activityLineNumber);
		}

		/// <summary>
		/// Provides custom XML for services being added by Backend
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="changedData"></param>
		/// <param name="xmlParseJobTemplate"></param>
		/// <returns>null is if no custom XML needed and the computed XMLDocument if it is the case.</returns>
		public static XDocument NewActivityCustomXmlProcessor(IDataConnection connection, Activity changedData, XmlParseJobTemplate xmlParseJobTemplate)
		{
			XDocument xmlDocument = new XDocument();

			// The empty document created above is always replaced here, so its value is never
			// used.
			xmlDocument = changedData.Xml(xmlParseJobTemplate);

			// now fetch the associate to the Activity, the Assignment so we can finalize link the Technicians to the new Activity
			XmlParseJobTemplate assignmentXmlTemplateRule = CommonAppCore.TableTemplateDictionary[typeof(Assignment).Name];

			// If there is no Assignment template, only the activity XML is sent, with no
			// technician links.
			if (assignmentXmlTemplateRule == null)
				return xmlDocument;

			var relatedAssignment =
				"SELECT * FROM Assignment AS ASS WHERE ASS.ServiceOrderCode = ?1 AND ASS.ActivityLineNumber = ?2";

			var assignmentCollection = connection.Query<Assignment>(relatedAssignment, changedData.ServiceOrderCode, changedData.ActivityLineNumber);

			// Assignments are appended only when the activity XML was produced, because a null
			// document cannot be added to.
			if (xmlDocument != null)
			{
				foreach (var assignment in assignmentCollection)
				{
					// We need to tell the UpSync process that this child entity is dirty to see it in the request.
					assignment.PropertyBag.SetDirty((assignment.DirtyFields ?? "").Split(';').ToList());

					assignment.EntityState = Common.EntityState.New;
					xmlDocument = assignment.DirtyXmlAddNode(xmlDocument, typeof(Activity).Name, assignmentXmlTemplateRule);
				}
			}

			return xmlDocument;
		}

        public static int CleanHistory(IDataConnection connection, string objectPk)
        {
            // History rows are matched on the service order code alone, so every activity of that
            // order loses its history.
            var sql = "DELETE FROM Activity_History WHERE ServiceOrderCode = @serviceOrderCode";

            var dataCommand = new DataCommand(connection, sql);
            dataCommand.Bind("@serviceOrderCode", objectPk);

            dataCommand.ExecuteNonQuery();

            // The return value is the number of rows left in the history table across all service
            // orders, not the number deleted.
            return RecordCount.GetRecordCount(connection, "Activity_History");
        }

        /// <summary>
        /// Performs table maintenance on upsync and downsync tables
        /// </summary>
        public static void TableMaintenance(IDataConnection connection, bool recreateTables)
        {
            // When recreateTables is true, the maintenance call is asked to rebuild both Activity
            // and Activity_History.
            connection.MaintainEditableTable<Activity, History>(recreateTables);
        }

		#endregion //Local DB management methods

		#endregion  // Methods

		#region Nested Classes

		/// <summary>
		/// Interface that declares the columns in the database table that hold values used, alone or together, as  Prmary Keys.
		/// </summary>
		public interface IPrimaryKeys
        {
            String ServiceOrderCode { get; set; }
            Int32 ActivityLineNumber { get; set; }
        }

        /// <summary>
        /// Defines a view that can be used to retrieve the multiple values to compose a readable identifier for this
        /// Activity entity.
        /// </summary>
        private class ActivityReadableIdentifier : Model
        {
            #region Properties

            public String ServiceOrderCode { get; set; }
            public Int32 ActivityLineNumber { get; set; }
            public String Description { get; set; }

            #endregion

            #region Methods

            /// <summary>
            /// Returns the necessary properties to produce a readable identifier based on the passed parameters..
            /// </summary>
            /// <param name="dataConnection"></param>
            /// <param name="serviceOrderCode"></param>
            /// <returns></returns>
            public static ActivityReadableIdentifier GetActivity(IDataConnection dataConnection, String serviceOrderCode, int activityLineNumber)
			{
				const string sqlQuery = "SELECT ServiceOrderCode, ActivityLineNumber, Description " +
                                        "FROM Activity WHERE ServiceOrderCode = ? AND ActivityLineNumber = ?";

				var myEntity = dataConnection.Query<ActivityReadableIdentifier>(sqlQuery, serviceOrderCode, activityLineNumber).FirstOrDefault();
				if (myEntity == null)
					myEntity = new ActivityReadableIdentifier { ServiceOrderCode = serviceOrderCode, ActivityLineNumber = activityLineNumber };

				return myEntity;
			}
            #endregion
        }

        /// <summary>
        /// A delete capable Activity entity acts like a regular Activity
        /// </summary>
        public class ActivityDeleteModel : Activity
        {
            #region Properties
            public bool HasBeenSynced
            {
                get { return GetValue<bool>(); }
				set { SetValue(value); }
			}
            #endregion //Properties

            #region method
            public static List<ActivityDeleteModel> GetLocalDeletionList(IDataConnection connection, string activityPk)
            {
				//Collect all Activities that are still pending being synced in order to be able to delete them from local DB and UpSync Queue.
				const string sql = "SELECT DISTINCT ACT.* , " +
					"MAX(USQ.TransportStatus IS NOT NULL AND (USQ.TransportStatus = ?2 OR USQ.TransportStatus = ?3)) AS HasBeenSynced " +
					"FROM Activity AS ACT LEFT JOIN UpSyncQueue AS USQ ON USQ.EntityPk = ACT.Pk WHERE ACT.Pk = ?1 GROUP BY ACT.Pk";

				// The two status parameters are passed as the backend string form of the enum,
				// matching the text stored in TransportStatus. An entry still queued has not been
				// sent, as for assignments.
				return connection.Query<ActivityDeleteModel>(sql, activityPk, Utils.EnumToLnString(UpSyncTransportStatus.Sent), Utils.EnumToLnString(UpSyncTransportStatus.Success)).ToList();
			}
			#endregion
		}

		#region  Inner classes

		/// <summary>
		/// The Activity History entity
		/// </summary>
		[Table("Activity_History")]
		internal class History
			: Activity, IHistory
		{
			public History()
			{
				// The timestamp is taken in UTC when the history object is constructed, not when
				// it is written.
				TimeStamp = DateTimeUtils.GetUtcNow();
				// New history rows default to the Delete action. Writers that record other actions
				// must overwrite it.
				Action = HistoryAction.Delete;
			}

			#region Properties
			/// <summary>
			/// History Identifier
			/// </summary>
			[PrimaryKey, AutoIncrement]
			public int HistoryId
			{
				get { return GetValue<int>(); }
				set { SetValue(value); }
			}

			/// <summary>
			/// TimeStamp at time of write in history
			/// </summary>
			public DateTime? TimeStamp
			{
				get { return GetValue<DateTime?>(); }
				set { SetValue(value); }
			}

			/// <summary>
			/// History action 
			/// </summary>
			[Column("Action"), MaxLength(10)]
			public string ActionString
			{
				get { return GetValue<string>("Action"); }
				set { SetValue<string>("Action", value); }
			}

			/// <summary>
			/// History action 
			/// </summary>
			[Ignore]
			public HistoryAction Action
			{
				get { return GetEnum<HistoryAction>("Action"); }
				set { SetEnum("Action", value, false); }
			}
			#endregion

			#region Hide Unused
			public override System.Nullable<int> Id
			{
				get { return base.Id; }
				set { base.Id = value; }
			}

			public override string Pk
			{
				get { return base.Pk; }
				set { base.Pk = value; }
			}
			#endregion
		}
		#endregion  // Inner classes

		#endregion  // Nested Classes

		#region Lists and Enums

		/// <summary>
		/// Defines the activity statuses
		/// </summary>
		public enum Status
        {
            Unknown,
            Free,
            Planned,
            Released,
            Completed,
            Costed,
            Closed,
            Canceled
        }
		#endregion
	}

}
