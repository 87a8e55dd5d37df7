/*
 * Saves hours entries. Insert takes a new local line key, records StartTime as OriginalStartTime,
 * validates, and inserts. Update validates, re-reads the stored record, applies the model's dirty
 * values, and saves. Both return early on unchanged models unless forced or deleting. Both derive
 * RegistrationDate from StartTime first and set HasLock after a successful write. Delete hands off
 * to the entity's own delete.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using System;

namespace Dorveren.MobileX.MobileService.Core.Models
{
  public class HoursModel : Hours, IValidatableHoursModel
  {
    /// <summary>
    /// Set true after each successful insert or update here; nothing in this class sets it back to
    /// false.
    /// </summary>
    public bool HasLock { get { return GetValue<bool>("HasLock"); } set { SetValue("HasLock", value); } }

    public static WriteResult Insert(IDataConnection connection, IValidatableHoursModel validatableModel,
      UpdateAction updateAction = UpdateAction.None, bool forceWrite = false)
    {
      if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.Delete)
        return new WriteResult();

      AddCustomChanges(validatableModel, updateAction);

      // Issued before validation, so a failed insert still leaves the model holding the new line
      // number.
      validatableModel.HoursLineNumber = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(CommonAppCore.DataConnection);

      // Captures the start time as first inserted; Update never changes it.
      validatableModel.OriginalStartTime = validatableModel.StartTime;

      WriteResult writeResult = Validate(connection, validatableModel);
      if (writeResult.WriteState != WriteState.NotWritten)
      {
        writeResult = UpdatableEntity.New<Hours>(validatableModel)
          .Insert(connection);

        if (writeResult.IsSuccessful)
        {
          validatableModel.UpdateOriginalValues();
          validatableModel.HasLock = true;
        }
      }
      return writeResult;
    }

    public static WriteResult Update(IDataConnection connection, IValidatableHoursModel validatableModel,
      Hours originalEntityInstance = null, UpdateAction updateAction = UpdateAction.None, bool forceWrite = false)
    {
      if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.Delete)
        return new WriteResult();

      AddCustomChanges(validatableModel, updateAction);

      WriteResult writeResult = Validate(connection, validatableModel);
      if (writeResult.WriteState != WriteState.NotWritten)
      {
        // Reads the stored copy by primary key, and a missing record gives NoUpdatableRecordFound
        // instead of a write.
        Hours hours = connection.Read<Hours>(validatableModel.Pk);
        if (hours == null)
        {
          writeResult.WriteState = WriteState.NoUpdatableRecordFound;
        }
        else
        {
          hours.UpdateOnlyDirty(validatableModel);

          //Update Entity values
          writeResult = hours.Save(connection, WriteAction.Update);

          if (writeResult.IsSuccessful)
          {
            validatableModel.UpdateOriginalValues();
            validatableModel.HasLock = true;
          }

        }
      }
      return writeResult;
    }

    public static DeleteResult Delete(IDataConnection connection, HoursModel hoursModel)
    {
      DeleteResult deleteResult = new DeleteResult();

      // The result of Hours.Delete replaces the freshly created DeleteResult.
      deleteResult = Hours.Delete(connection, hoursModel);

      return deleteResult;
    }


    private static void AddCustomChanges(IValidatableHoursModel validatableModel, UpdateAction updateAction)
    {
      if(validatableModel.StartTime.HasValue)
      {
        // Passes a default DateTime, whose time of day is 00:00, as the time part when deriving
        // RegistrationDate from StartTime.
        validatableModel.RegistrationDate = DateTimeUtils.SetTimePart(validatableModel.StartTime.Value, new DateTime());
      }
    }

    private static WriteResult Validate(IDataConnection connection, IValidatableHoursModel validatableModel)
    {
      WriteResult writeResult = new WriteResult();
      validatableModel.ClearErrors("");

      // Each required field is checked only on new entries or when it changed, so an update that
      // leaves a missing value untouched passes. Task and labor codes fail only on null, not on an
      // empty string.
      if ((validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(nameof(validatableModel.GeneralTaskCode))))
      {
        if (validatableModel.GeneralTaskCode == null)
        {
          validatableModel.AddError(nameof(validatableModel.GeneralTaskCode), "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["GeneralTask"].LabelText);
        }
      }

      if ((validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(nameof(validatableModel.LaborTypeCode))))
      {
        if (validatableModel.LaborTypeCode == null)
        {
          validatableModel.AddError(nameof(validatableModel.LaborTypeCode), "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["LaborType"].LabelText);
        }
      }

      if ((validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(nameof(validatableModel.StartTime))))
      {
        if(!validatableModel.StartTime.HasValue)
        {
          validatableModel.AddError(nameof(validatableModel.StartTime), "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["WeekDay"].LabelText);
        }
      }

      if ((validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(nameof(validatableModel.Duration))))
      {
        var duration = validatableModel.Duration; //Hack to get it lazy loaded
        if (validatableModel.Duration == TimeSpan.Zero)
        {
          validatableModel.AddError(nameof(validatableModel.Duration), "ValidationFieldCannotBeZero", CommonAppCore.LabelDictionary["Duration"].LabelText);
        }
      }

      // Any error recorded above yields NotWritten, which stops Insert and Update from writing.
      writeResult.WriteState = validatableModel.HasErrors ? WriteState.NotWritten : writeResult.WriteState;
      return writeResult;
    }
  }
}
