/*
 * Loads, validates and writes service orders, and keeps a placeholder activity and assignment
 * (line number -1) in step with each order. Insert and Update follow the same path: return early
 * when nothing changed, apply AddCustomChanges, run Validate, write the entity, then reset the
 * model's original values and create or refresh the placeholder rows.
 * HandleActivityAssignmentPlaceHolder deletes the placeholder once a real activity exists and
 * recreates it when neither exists. HandleUpdateServiceOrderTimesOnActivityDelete restores the
 * planned times after the last real activity is gone. The explicit IValidatableModel members
 * forward to the base entity's implementations.
 */
using System;
using System.Linq;
using System.Dynamic;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.Models
{
	/// <summary>
	/// Service order entity with the model's own ItemSignalCode value and the static helpers that
	/// the model layer calls to read, validate and write orders.
	/// </summary>
	class ServiceOrderModelBase : ServiceOrder, IValidatableServiceOrderModel, IValidatableModel
	{
		/// <summary>
		/// Stored through the base class GetValue/SetValue accessors rather than a backing field.
		/// </summary>
		public String ItemSignalCode
		{
			get { return GetValue<String>(); }
			set { SetValue<String>(value); }
		}

		/// <summary>
		/// Returns the first row whose ServiceOrderCode matches, or null when no row matches
		/// (FirstOrDefault).
		/// </summary>
		public static ServiceOrderModelBase GetServiceOrder(IDataConnection connection, String serviceOrderCode)
		{
		  string sql = "SELECT SOR.* FROM ServiceOrder AS SOR WHERE SOR.ServiceOrderCode = ?";
		  return connection.Query<ServiceOrderModelBase>(sql, serviceOrderCode).FirstOrDefault();
		}

		public static WriteResult Insert(IDataConnection connection, IValidatableServiceOrderModel validatableModel, bool forceWrite = false)
		{
      // An unchanged model is written only when forceWrite is set; otherwise an empty WriteResult
      // comes back and nothing is stored.
      if (!validatableModel.IsDirty() && !forceWrite)
      {
        return new WriteResult();
      }

			// Any code the caller set is replaced by a new local key before validation, so the
			// order and its placeholder rows share that key.
			validatableModel.ServiceOrderCode = AutoLogicalKeyTranslation.GetNewLocalCodeKey(connection);

			AddCustomChanges(validatableModel, UpdateAction.CreatePlaceHolders);

			// Validate only ever sets NotValid; when it passes, the result that is returned comes
			// from entity.Insert instead.
			WriteResult writeResult = Validate(connection, validatableModel);
			if (writeResult.WriteState != WriteState.NotValid)
			{
				ServiceOrder entity = UpdatableEntity.New<ServiceOrder>(validatableModel);
				writeResult = entity.Insert(connection);

				if (writeResult.IsSuccessful)
				{
					// Original values are reset only after a successful insert, so a failed insert
					// leaves the model dirty. The placeholder rows are built from the stored
					// entity, which already carries the new code.
					validatableModel.UpdateOriginalValues();
					InsertActivityAssignmentPlaceHolder(connection, entity);
				}
			}
			return writeResult;
		}

		public static WriteResult Update(IDataConnection connection, IValidatableServiceOrderModel validatableModel,
      Activity originalEntityInstance = null, UpdateAction updateAction = UpdateAction.None, bool forceWrite = false, int? transactionId = null)
		{
      // Unlike Insert, Update also goes ahead for an unchanged model when updateAction is
      // CreatePlaceHolders.
      if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.CreatePlaceHolders)
      {
        return new WriteResult();
      }

			AddCustomChanges(validatableModel, UpdateAction.None);

			WriteResult writeResult = Validate(connection, validatableModel);
			if (writeResult.WriteState != WriteState.NotValid)
			{
				// The stored row is re-read by primary key; if it is missing, the result is
				// PrimaryKeyConstraintFailed and nothing is written.
				ServiceOrder entity = connection.Read<ServiceOrder>(validatableModel.Pk);

			  if (entity == null)
			  {
          writeResult.WriteState = WriteState.PrimaryKeyConstraintFailed;
        }
        else
        {
          // Only fields that are dirty on the model are copied onto the stored entity, so other
          // stored values are kept.
          entity.UpdateOnlyDirty(validatableModel);

          if (entity.State == UpdatableEntityState.New)
          {
            writeResult = entity.Save(connection); // Completely overwrite changes if still created but not synced
          }
          else
          {
            // Rows that are no longer New are saved through the overload with WriteAction.Default
            // and explicit flag arguments; the New branch above uses the plain overload.
            writeResult = entity.Save(connection, WriteAction.Default, false, true, false, null);
          }

          if (writeResult.IsSuccessful)
          {
            validatableModel.UpdateOriginalValues();
            // The placeholder rows are refreshed with the saved values, so their times and service
            // type follow the order.
            UpdateActivityAssignmentPlaceHolder(connection, entity);
          }
        }
			}

      return writeResult;
		}

		/// <summary>
		/// Clears earlier errors, then checks each rule only when one of its fields is dirty or the
		/// entity is new, so untouched stored values raise no errors on update. Returns NotValid
		/// when any error was added, otherwise the default state of a new WriteResult.
		/// </summary>
		static WriteResult Validate(IDataConnection connection, IValidatableServiceOrderModel validatableModel)
		{
			WriteResult writeResult = new WriteResult();

			validatableModel.ClearErrors();

			if (validatableModel.IsDirty("ServiceTypeCode") || validatableModel.EntityState == EntityState.New)
			{
				if (String.IsNullOrWhiteSpace(validatableModel.ServiceTypeCode))
				{
					validatableModel.AddError("ServiceTypeCode", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["ServiceType"].LabelText);
				}
			}

			if (validatableModel.IsDirty("SalesCurrencyCode") || validatableModel.EntityState == EntityState.New)
			{
				if (String.IsNullOrWhiteSpace(validatableModel.SalesCurrencyCode))
				{
					validatableModel.AddError("SalesCurrencyCode", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["Currency"].LabelText);
				}
			}

			if (validatableModel.IsDirty("SalesCurrencyDisplayFormat") || validatableModel.EntityState == EntityState.New)
			{
				if (String.IsNullOrWhiteSpace(validatableModel.SalesCurrencyDisplayFormat))
				{
					validatableModel.AddError("SalesCurrencyDisplayFormat", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["CurrencyDisplayFormat"].LabelText);
				}
			}

			if (validatableModel.IsDirty("PlannedStartTime") || validatableModel.EntityState == EntityState.New)
			{
				// A null time and DateTime.MinValue both count as empty.
				if (!validatableModel.PlannedStartTime.HasValue ||
					validatableModel.PlannedStartTime == DateTime.MinValue)
				{
					validatableModel.AddError("PlannedStartTime", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["PlannedStartDateTime"].LabelText);
				}
			}

			if (validatableModel.IsDirty("PlannedFinishTime") || validatableModel.EntityState == EntityState.New)
			{
				if (!validatableModel.PlannedFinishTime.HasValue ||
					validatableModel.PlannedFinishTime == DateTime.MinValue)
				{
					validatableModel.AddError("PlannedFinishTime", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["PlannedFinishDateTime"].LabelText);
				}
			}

			// Equal times pass because DateTime.Compare returns 0. With a start of 10:00 and a
			// finish of 09:00, Compare is greater than 0 and the error goes on PlannedFinishTime.
			// The check is skipped when either time is null, since the rules above already report
			// that.
			if (validatableModel.IsDirty("PlannedStartTime") || validatableModel.IsDirty("PlannedFinishTime") || validatableModel.EntityState == EntityState.New)
			{
				if (validatableModel.PlannedStartTime.HasValue && validatableModel.PlannedFinishTime.HasValue)
				{
					if (DateTime.Compare(validatableModel.PlannedStartTime.Value, validatableModel.PlannedFinishTime.Value) > 0)
					{
						validatableModel.AddError("PlannedFinishTime", "ValidationFieldMustBeLaterThanOrEqualToOtherField",
						  CommonAppCore.LabelDictionary["PlannedFinishDateTime"].LabelText, CommonAppCore.LabelDictionary["PlannedStartDateTime"].LabelText);
					}
				}
			}

			// AddCustomChanges runs before Validate and sets CustomerOrder to null when
			// SoldToBusinessPartner is blank, so this rule sees the cleared value.
			if (validatableModel.IsDirty("SoldToBusinessPartner") || validatableModel.IsDirty("CustomerOrder") || validatableModel.EntityState == EntityState.New)
			{
				if (String.IsNullOrWhiteSpace(validatableModel.SoldToBusinessPartner) && !String.IsNullOrWhiteSpace(validatableModel.CustomerOrder))
				{
					validatableModel.AddError("CustomerOrder", "ValidationFieldCannotBeChanged", CommonAppCore.LabelDictionary["OrderReference"].LabelText);
				}
			}

			// Carrier is not cleared by AddCustomChanges, so a carrier without a sold-to business
			// partner makes the order invalid.
			if (validatableModel.IsDirty("SoldToBusinessPartner") || validatableModel.IsDirty("Carrier") || validatableModel.EntityState == EntityState.New)
			{
				if (String.IsNullOrWhiteSpace(validatableModel.SoldToBusinessPartner) && !String.IsNullOrWhiteSpace(validatableModel.Carrier))
				{
					validatableModel.AddError("Carrier", "ValidationFieldCannotBeChanged", CommonAppCore.LabelDictionary["Carrier"].LabelText);
				}
			}

			// Any error recorded on the model marks the whole write as NotValid.
			writeResult.WriteState = validatableModel.HasErrors ? WriteState.NotValid : writeResult.WriteState;

			return writeResult;
		}

		/// <summary>
		/// Add custom changes here to apply extra validation or updates.
		/// </summary>
		static void AddCustomChanges(IValidatableServiceOrderModel validatableModel, UpdateAction updateAction)
		{
			// Clear the PO number if there is no customer
			if (String.IsNullOrWhiteSpace(validatableModel.SoldToBusinessPartner))
			{
				// The updateAction argument does not change what this method does; both Insert and
				// Update get the same clearing.
				validatableModel.CustomerOrder = null;
			}
		}

		/// <summary>
		/// Check if the service order has any activities
		/// </summary>
		public static bool ActivitiesExist(IDataConnection connection, String serviceOrderCode)
		{
			// Counts real activities only: the -1 placeholder row is excluded, and LIMIT 1 stops
			// after the first match.
			string activitiesExistSql = "SELECT ACT.ActivityLineNumber FROM Activity AS ACT JOIN ServiceOrder AS SOR ON " +
							 "ACT.ServiceOrderCode = SOR.ServiceOrderCode WHERE SOR.ServiceOrderCode = ?1 AND " +
							 "ACT.ActivityLineNumber <> -1 LIMIT 1";

			// The query runs on CommonAppCore.DataConnection, not on the connection argument.
			return (CommonAppCore.DataConnection.Query<Activity>(activitiesExistSql, serviceOrderCode).Count() > 0);
		}

		/// <summary>
		/// Check the number of activities
		/// </summary>
		public static Int32 GetNumberOfActivities(IDataConnection connection, String serviceOrderCode)
		{
			// Same filter as ActivitiesExist but without LIMIT, so every non-placeholder activity
			// row is fetched and counted.
			string activitiesExistSql = "SELECT ACT.ActivityLineNumber FROM Activity AS ACT JOIN ServiceOrder AS SOR ON " +
							 "ACT.ServiceOrderCode = SOR.ServiceOrderCode WHERE SOR.ServiceOrderCode = ?1 AND " +
							 "ACT.ActivityLineNumber <> -1";

			return CommonAppCore.DataConnection.Query<Activity>(activitiesExistSql, serviceOrderCode).Count();
		}

		/// <summary>
		/// For each ServiceOrder, Activity, Assignment where these have not been created it can be created based on ServiceOrder. 
		/// This is required becuase the ServiceOrderSchedule or ActivitySchedule needs a valid activity or assignment.
		/// </summary>
		public static void InsertActivityAssignmentPlaceHolder(IDataConnection connection, ServiceOrder serviceOrder)
		{
			// Create a default activity with ActivityLineNumber -1
			Activity activity = UpdatableEntity.New<Activity>();
			// The placeholder activity is keyed by the order code and line number -1 and copies
			// the order's service type.
			activity.ServiceOrderCode = serviceOrder.ServiceOrderCode;
			activity.ActivityLineNumber = -1;
			activity.ActivityStatus = Activity.Status.Released;
			activity.ServiceTypeCode = serviceOrder.ServiceTypeCode;
			activity.Insert(connection);

			// Create a default assignment with AssignmentLineNumber and ActivityLineNumber -1
			Assignment assignment = UpdatableEntity.New<Assignment>();
			assignment.ServiceOrderCode = serviceOrder.ServiceOrderCode;
			assignment.ActivityLineNumber = -1;
			assignment.AssignmentLineNumber = -1;
			// The engineer comes from the company preferences. Both travel times are set to the
			// order's planned start, so the travel span is zero, while the assignment times match
			// the order's start and finish.
			assignment.ServiceEngineerId = AppCore.CompanyPreferences.ServiceEngineerId;
			assignment.AssignmentStatus = Assignment.Status.Accepted;
			assignment.PlannedTravelStartTime = serviceOrder.PlannedStartTime;
			assignment.PlannedTravelFinishTime = serviceOrder.PlannedStartTime;
			assignment.AssignmentPlannedStartTime = serviceOrder.PlannedStartTime;
			assignment.AssignmentPlannedFinishTime = serviceOrder.PlannedFinishTime;
			assignment.Insert(connection);
		}

		/// <summary>
		/// After changes to the ServiceOrder we need to update the default Activity/Assignments accordingly.
		/// </summary>
		public static void UpdateActivityAssignmentPlaceHolder(IDataConnection connection, ServiceOrder serviceOrder)
		{
			// The activity key is the order's Pk, Entity.PKS and -1; the assignment key below adds
			// a second Entity.PKS and -1. Each placeholder is refreshed only when it is found, and
			// a missing one is not recreated here.
			Activity activity = connection.Read<Activity>(serviceOrder.Pk + Entity.PKS + -1);

			if (activity != null)
			{
				activity.ServiceOrderCode = serviceOrder.ServiceOrderCode;
				activity.ActivityLineNumber = -1;
				activity.ActivityStatus = Activity.Status.Released;
				activity.ServiceTypeCode = serviceOrder.ServiceTypeCode;
				activity.Save(connection);
			}

			Assignment assignment = connection.Read<Assignment>(serviceOrder.Pk + Entity.PKS + -1 + Entity.PKS + -1);

			if (assignment != null)
			{
				assignment.ServiceOrderCode = serviceOrder.ServiceOrderCode;
				assignment.ActivityLineNumber = -1;
				assignment.AssignmentLineNumber = -1;
				assignment.ServiceEngineerId = AppCore.CompanyPreferences.ServiceEngineerId;
				assignment.AssignmentStatus = Assignment.Status.Accepted;
				assignment.PlannedTravelStartTime = serviceOrder.PlannedStartTime;
				assignment.PlannedTravelFinishTime = serviceOrder.PlannedStartTime;
				assignment.AssignmentPlannedStartTime = serviceOrder.PlannedStartTime;
				assignment.AssignmentPlannedFinishTime = serviceOrder.PlannedFinishTime;
				assignment.Save(connection);
			}
		}

		/// <summary>
		/// Removes the Activity and Assignments (line Nr -1)
		/// </summary>
		public static void DeleteActivityAssignmentPlaceHolder(IDataConnection connection, String serviceOrderCode)
		{
			// Only the key fields are set, because Delete identifies the row by ServiceOrderCode
			// and line numbers.
			Activity activity = new Activity
			{
				ServiceOrderCode = serviceOrderCode,
				ActivityLineNumber = -1,
			};
			Activity.Delete(connection, activity);

			Assignment assignment = new Assignment
			{
				ServiceOrderCode = serviceOrderCode,
				ActivityLineNumber = -1,
				AssignmentLineNumber = -1
			};
			Assignment.Delete(connection, assignment);
		}

		/// <summary>
		/// Check if the service order has an activity placeholder or not
		/// </summary>
		public static bool ActivitiesPlaceHolderExist(IDataConnection connection, String serviceOrderCode)
		{
			// Same query as ActivitiesExist but matching only the -1 placeholder row.
			string activitiesExistSql = "SELECT ACT.ActivityLineNumber FROM Activity AS ACT JOIN ServiceOrder AS SOR ON " +
							 "ACT.ServiceOrderCode = SOR.ServiceOrderCode WHERE SOR.ServiceOrderCode = ?1 AND " +
							 "ACT.ActivityLineNumber = -1 LIMIT 1";

			return (CommonAppCore.DataConnection.Query<Activity>(activitiesExistSql, serviceOrderCode).Count() > 0);
		}

		/// <summary>
		/// After adding an activity, we need to check and remove the activity placeholder
		/// </summary>
    public static void HandleActivityAssignmentPlaceHolder(IDataConnection connection, String serviceOrderCode)
		{
			// Of the four combinations, only two act: activities together with a placeholder leads
			// to a delete, and neither of them leads to a new placeholder. An activity without a
			// placeholder, or a placeholder without an activity, is left as it is.
			bool acitivitiesExist = ActivitiesExist(connection, serviceOrderCode);
			bool placeHolderExists = ActivitiesPlaceHolderExist(connection, serviceOrderCode);

			// Has activities and a the placeholder -- remove placeholder
			if (acitivitiesExist && placeHolderExists)
			{
				DeleteActivityAssignmentPlaceHolder(connection, serviceOrderCode);
			}

			// Does not have activities and does not have a placeholder -- add placeholder
			// This is a re-do on a case where the activity creation was unsuccessful or cancelled.
			if (!acitivitiesExist && !placeHolderExists)
			{
				// The order is read with its code used as the primary key before its placeholder
				// rows are rebuilt.
				ServiceOrder serviceOrder = connection.Read<ServiceOrder>(serviceOrderCode);
				InsertActivityAssignmentPlaceHolder(connection, serviceOrder);
			}
		}

		/// <summary>
		/// A service order with activity data requires planned start and finish times derived from the activity.
		/// When an activity is deleted we need to update the service order with the original, or null
		/// </summary>
		public static void HandleUpdateServiceOrderTimesOnActivityDelete(IDataConnection connection, String serviceOrderCode, DateTime? visitPlannedStartTime, DateTime? visitPlannedFinishTime)
		{
			// Runs only when no real activity remains. The times are replaced only when both
			// values are given; otherwise the stored times stay. Because Update is called with its
			// defaults, an order whose times did not change is not dirty and is not written.
			if (!ActivitiesExist(connection, serviceOrderCode))
			{
				var serviceOrderModel = GetServiceOrder(CommonAppCore.DataConnection, serviceOrderCode);
				if (visitPlannedStartTime.HasValue && visitPlannedFinishTime.HasValue)
				{
					serviceOrderModel.PlannedStartTime = visitPlannedStartTime;
					serviceOrderModel.PlannedFinishTime = visitPlannedFinishTime;
				}
				Update(CommonAppCore.DataConnection, serviceOrderModel);
			}
		}

		/// <summary>
		/// Each explicit IValidatableModel member passes straight through to the base entity, so
		/// the model and the entity share the same original values, change time and error list.
		/// </summary>
		void IValidatableModel.UpdateOriginalValues()
		{
			base.UpdateOriginalValues();
		}

		DateTime? IValidatableModel.LocalChangeTime
		{
			get { return base.LocalChangeTime; }
			set { base.LocalChangeTime = value; }
		}

		void IValidatableModel.AddError(string propertyName, string errorMessageName)
		{
			base.AddError(propertyName, errorMessageName);
		}

		void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1)
		{
			base.AddError(propertyName, errorMessageName, replacement1);
		}

		void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1, object replacement2)
		{
			base.AddError(propertyName, errorMessageName, replacement1, replacement2);
		}

		void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1, object replacement2, object replacement3)
		{
			base.AddError(propertyName, errorMessageName, replacement1, replacement2, replacement3);
		}

		void IValidatableModel.NotifyErrorsChanged(string propertyName)
		{
			base.NotifyErrorsChanged(propertyName);
		}
	}
}
