/*
 * Saves hours-accounting lines for a service order. Confirm sends a line whose number is still
 * zero to Insert and any other line to Update. Both paths skip a model with no changes unless
 * forced or deleting. They then fill in defaults through AddCustomChanges and run Validate, which
 * records errors on the model and returns NotWritten if any were added. The write happens only
 * after that check passes. A successful write resets the model's original values so it no longer
 * reads as dirty.
 */
using Dorveren.MobileX.MobileService.Core.Entities;
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Models
{
  /// <summary>
  /// Extends the stored hours-accounting entity with extra working values kept through
  /// GetValue/SetValue, keyed by the property name as a string.
  /// </summary>
  public class HoursAccountingModel : HoursAccounting, IValidatableHoursAccountingModel
  {
    public TimeSpan EstimatedDuration
    {
      get { return GetValue<TimeSpan>("EstimatedDuration"); }
      set { SetValue("EstimatedDuration", value); }
    }

    public TimeSpan ActualDuration
    {
      get { return GetValue<TimeSpan>("ActualDuration"); }
      set { SetValue("ActualDuration", value); }
    }

    /// <summary>
    /// Used by Insert as the start time of a Delete action when the model has none.
    /// </summary>
    public DateTime? DefaultStartTime
    {
      get { return GetValue<DateTime?>("DefaultStartTime"); }
      set { SetValue("DefaultStartTime", value); }
    }

    public bool IsHoursAccountingLine
    {
      get { return GetValue<bool>("IsHoursAccountingLine"); }
      set { SetValue("IsHoursAccountingLine", value); }
    }

    /// <summary>
    /// When true, a Labo line on a Delete action with zero duration takes EstimatedDuration, and a
    /// non-travel line skips the zero-duration check in Validate.
    /// </summary>
    public bool IsEstimated
    {
      get { return GetValue<bool>("IsEstimated"); }
      set { SetValue("IsEstimated", value); }
    }

    public static WriteResult Confirm(IDataConnection connection, IValidatableHoursAccountingModel validatableModel,
      HoursAccounting originalEntityInstance = null, UpdateAction updateAction = UpdateAction.None, bool forceWrite = false)
    {
      // Zero marks a line that has never been stored, since Insert always replaces it with a newly
      // issued local key.
      if (validatableModel.HoursAccountingLineNumber == 0)
      {
        return Insert(connection, validatableModel, updateAction, forceWrite);
      }

      return Update(connection, validatableModel, originalEntityInstance, updateAction, forceWrite);
    }

    public static WriteResult Insert(IDataConnection connection, IValidatableHoursAccountingModel validatableModel,
      UpdateAction updateAction = UpdateAction.None, bool forceWrite = false)
    {
      // An unchanged model returns a fresh WriteResult without touching the store, unless
      // forceWrite is set or the action is Delete.
      if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.Delete)
        return new WriteResult();

      WriteResult writeResult = new WriteResult();

      // The line is written only under an existing activity; otherwise the result is
      // NoUpdatableRecordFound, and no defaults or key are applied.
      if (Activity.ActivityExists(connection, validatableModel.ServiceOrderCode, validatableModel.ActivityLineNumber))
      {
        AddCustomChanges(validatableModel, updateAction);

        // The key is taken before validation, so a line that fails validation keeps a nonzero
        // number, and the next Confirm routes it to Update.
        validatableModel.HoursAccountingLineNumber = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(CommonAppCore.DataConnection);
        // Runs after AddCustomChanges, so a travel line already has a start time derived from its
        // duration, and DefaultStartTime fills only what is still empty.
        if (updateAction == UpdateAction.Delete)
        {
          if (!validatableModel.StartTime.HasValue)
            validatableModel.StartTime = validatableModel.DefaultStartTime;
        }

        writeResult = Validate(connection, validatableModel);
        // Validate sets NotWritten only when it recorded errors, so any other state lets the
        // insert go ahead.
        if (writeResult.WriteState != WriteState.NotWritten)
        {
          writeResult = UpdatableEntity.New<HoursAccounting>(validatableModel)
            .Insert(connection);

          if (writeResult.IsSuccessful)
          {
            validatableModel.UpdateOriginalValues();
          }
        }
      }
      else
      {
        writeResult.WriteState = WriteState.NoUpdatableRecordFound;
      }
      return writeResult;
    }

    public static WriteResult Update(IDataConnection connection, IValidatableHoursAccountingModel validatableModel,
      HoursAccounting originalEntityInstance = null, UpdateAction updateAction = UpdateAction.None, bool forceWrite = false)
    {
      if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.Delete)
        return new WriteResult();

      AddCustomChanges(validatableModel, updateAction);

      WriteResult writeResult = Validate(connection, validatableModel);
      if (writeResult.WriteState != WriteState.NotWritten)
      {
        // Re-reads the stored record by primary key, and the model's dirty values are applied onto
        // that fresh copy before saving.
        HoursAccounting hoursAccounting = connection.Read<HoursAccounting>(validatableModel.Pk);
        if (hoursAccounting == null)
        {
          writeResult.WriteState = WriteState.NoUpdatableRecordFound;
        }
        else
        {
          hoursAccounting.UpdateOnlyDirty(validatableModel);

          //Update Entity values
          writeResult = hoursAccounting.Save(connection, WriteAction.Update);

          if (writeResult.IsSuccessful)
          {
            validatableModel.UpdateOriginalValues();
          }
        }
      }
      return writeResult;
    }

    private static void AddCustomChanges(IValidatableHoursAccountingModel validatableModel, UpdateAction updateAction)
    {
      // For travel with no start time, the start is the current UTC time minus the duration; at
      // 14:00 UTC with 1:30 the start becomes 12:30. An empty task code or labor type takes the
      // department's defaults from company preferences.
      if (validatableModel.CostType == HoursAccountingCostType.Trav) //Travel
      {
        if(!validatableModel.StartTime.HasValue)
        {
          var Duration = validatableModel.Duration; //Hack to get it lazy loaded
          validatableModel.StartTime = DateTimeUtils.GetUtcNow().Subtract(validatableModel.Duration);
        }
        if (string.IsNullOrEmpty(validatableModel.ServiceTaskCode))
        {
          validatableModel.ServiceTaskCode = AppCore.CompanyPreferences.GetTravelTaskCode(validatableModel.DepartmentCode);
        }
        if (string.IsNullOrEmpty(validatableModel.LaborTypeCode))
        {
          validatableModel.LaborTypeCode = AppCore.CompanyPreferences.GetDefaultLaborType(validatableModel.DepartmentCode);
        }
      }
      else if (validatableModel.CostType == HoursAccountingCostType.Labo) //Hours
      {
        // Labo lines always take the current engineer. On Delete, a zero duration on an estimated
        // entry that is not yet an hours-accounting line is replaced by EstimatedDuration.
        validatableModel.ServiceEngineerId = AppCore.CompanyPreferences.ServiceEngineerId;
        if (updateAction == UpdateAction.Delete)
        {
          if (validatableModel.Duration.Ticks == 0 && validatableModel.IsEstimated && !validatableModel.IsHoursAccountingLine)
          {
            validatableModel.Duration = validatableModel.EstimatedDuration;
          }
        }
      }

      // These two values are overwritten for every cost type on each insert or update.
      validatableModel.HandledByCode = AppCore.CompanyPreferences.ServiceEngineerId;
      validatableModel.TimeZone = DateTimeUtils.GetLocalTimeZone();
    }

    private static WriteResult Validate(IDataConnection connection, IValidatableHoursAccountingModel validatableModel)
    {
      WriteResult writeResult = new WriteResult();
      // Clears errors from a previous run so that only this run's errors decide the result.
      validatableModel.ClearErrors("");

      if (validatableModel.CostType == HoursAccountingCostType.Trav) 
      {
        // With ZeroTravelTime active, a zero duration fails unless the line is estimated or a
        // travel start. Otherwise it fails for new entries and for entries that are not yet lines
        // and not travel starts, and also for read entries that are checked.
        if (FeatureActive.Instance.IsActive("ZeroTravelTime"))
        {
          var duration = validatableModel.Duration; //Hack to get it lazy loaded
          if (validatableModel.Duration == TimeSpan.Zero && !validatableModel.IsEstimated && !validatableModel.IsTravelStart)
          {
            validatableModel.AddError("Duration", "TravelTimeDurationCannotBeZero");
          }
        }
        else
        {
          //Add errors
          if ((validatableModel.EntityState == EntityState.New || !validatableModel.IsHoursAccountingLine) &&
                !validatableModel.IsTravelStart)
          {
            var duration = validatableModel.Duration; //Hack to get it lazy loaded
            if (validatableModel.Duration == TimeSpan.Zero)
            {
              validatableModel.AddError("Duration", "TravelTimeDurationCannotBeZero");
            }
          }
          else if (validatableModel.EntityState == EntityState.Read && validatableModel.IsChecked)
          {
            var duration = validatableModel.Duration; //Hack to get it lazy loaded
            if (validatableModel.Duration == TimeSpan.Zero)
            {
              validatableModel.AddError("Duration", "TravelTimeDurationCannotBeZero");
            }
          }
        }

        // A travel start is rejected outright while StartStopTravel is inactive.
        if (!FeatureActive.Instance.IsActive("StartStopTravel") && validatableModel.IsTravelStart)
        {
          //Add an error if this is an attempt to start travel and the feature is not active
          validatableModel.AddError(new ErrorMessage("Feature StartStopTravel not implemented."), "Validate");
        }

      } else if (!validatableModel.IsEstimated)//hrs
      {
        // Non-travel lines that are not estimated need a nonzero duration; estimated ones pass
        // with zero.
        var duration = validatableModel.Duration; //Hack to get it lazy loaded
        if (validatableModel.Duration == TimeSpan.Zero)
        {
          validatableModel.AddError("Duration", "ValidationFieldCannotBeZero", CommonAppCore.LabelDictionary["Duration"].LabelText);
        }
      }

      // The task code is checked only for new entries or when it changed. A travel start under
      // StartStopTravel gets a general message instead of a field error.
      if ((validatableModel.EntityState == EntityState.New || validatableModel.IsDirty("ServiceTaskCode")))
      {
        if (String.IsNullOrWhiteSpace(validatableModel.ServiceTaskCode))
        {
          if (FeatureActive.Instance.IsActive("StartStopTravel") &&
              validatableModel.IsTravelStart)
            validatableModel.AddError(new ErrorMessage(CommonAppCore.MessageDictionary["NoTaskCodeForTravelHoursDefined"]), "Validate");
          else
            validatableModel.AddError("ServiceTaskCode", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["Task"].LabelText);
        }
      }

      // Any error added above makes the result NotWritten, which stops the caller from writing.
      writeResult.WriteState = validatableModel.HasErrors ? WriteState.NotWritten : writeResult.WriteState;
      return writeResult;
    }
  }
}
