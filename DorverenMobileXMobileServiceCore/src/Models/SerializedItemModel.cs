/*
 * Validates and saves serialized items, each an item code paired with a serial number. Insert and
 * Update share one path: return early for a clean, unforced write, trim the serial number,
 * validate, then write. On success they refresh the original values and set HasLock. Validate
 * collects every error: a duplicate item and serial for new records, a missing item code, serial
 * number or description, and a serial number above the length limit.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
  public class SerializedItemModel : SerializedItem, IValidatableSerializedItemModel
  {
    public bool HasLock
    {
      get { return GetValue<bool>("HasLock"); }
      set { SetValue<bool>("HasLock", value); }
    }

    #region CRUD Methods

    public static WriteResult Insert(IDataConnection connection, IValidatableSerializedItemModel validatableModel, UpdateAction updateAction = UpdateAction.New, Boolean forceWrite = false)
    {
      // With the default New action, this early return never happens unless the caller passes
      // another action for a clean, unforced model.
      if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.New)
      {
        return new WriteResult();
      }

      AddCustomChanges(validatableModel, updateAction);
      WriteResult result = Validate(connection, validatableModel);
      if (result.WriteState != WriteState.NotValid)
      {
        result = UpdatableEntity.New<SerializedItem>(validatableModel).Insert(connection);
        if (result.IsSuccessful)
        {
          validatableModel.UpdateOriginalValues();
          validatableModel.HasLock = true;
        }
      }

      return result;
    }

    public static WriteResult Update(IDataConnection connection, IValidatableSerializedItemModel validatableModel, UpdateAction updateAction = UpdateAction.Change, Boolean forceWrite = false)
    {
      if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.New)
      {
        return new WriteResult();
      }

      AddCustomChanges(validatableModel, updateAction);
      WriteResult result = Validate(connection, validatableModel);
      if (result.WriteState != WriteState.NotValid)
      {
        // The stored record is reread by key, and only the model's dirty fields are copied onto
        // it; if it is missing, the result is NoUpdatableRecordFound and nothing is inserted.
        SerializedItem serializedItem = connection.Read<SerializedItem>(validatableModel.Pk);
        if (serializedItem == null)
        {
          result.WriteState = WriteState.NoUpdatableRecordFound;
          return result;
        }

        serializedItem.UpdateOnlyDirty(validatableModel);
        result = serializedItem.Save(connection);

        if (result.IsSuccessful)
        {
          validatableModel.UpdateOriginalValues();
          validatableModel.HasLock = true;
        }
      }

      return result;
    }

    public static DeleteResult Delete(IDataConnection connection, SerializedItemModel serializedItemModel)
    {
      DeleteResult result = new DeleteResult();

      return SerializedItem.Delete(connection, serializedItemModel);
    }

    /// <summary>
    /// This method adds custom changes to models before doing the actual insert/update
    /// </summary>
    /// <param name="validatableModel">The model</param>
    /// <param name="updateAction">What action is being done on model - insert or update</param>
    private static void AddCustomChanges(IValidatableSerializedItemModel validatableModel, UpdateAction updateAction)
    {
      // Trim serial number to ensure no trailing or leading spaces are present
      if (validatableModel.SerialNumber != null)
      {
        // Trimming happens before Validate, so the duplicate lookup and the length limit see the
        // trimmed value: " AB12 " is checked and stored as "AB12".
        validatableModel.SerialNumber = validatableModel.SerialNumber.Trim();
      }
    }
    #endregion

    #region Constants

    /// <summary>
    /// A trimmed serial number of 31 characters fails validation.
    /// </summary>
    const Int32 MAX_SERIAL_NUMBER_LENGTH = 30;

    #endregion

    public SerializedItemModel()
    {
    }

    #region Validation Methods

    /// <summary>
    /// Errors accumulate on the model rather than ending the check early, so one call can report a
    /// duplicate, a missing field and a length problem together.
    /// </summary>
    private static Dorveren.MobileX.Common.WriteResult Validate(IDataConnection connection, IValidatableSerializedItemModel validatableModel)
    {
      WriteResult result = new WriteResult();
      validatableModel.ClearErrors();

      // ###############################################################################################
      #region Unique constraint
      // Serialized item combination of Item and SerialNumber must be unique within a site
      if (validatableModel.EntityState == EntityState.New)
      {
        // Look for existing by Item and SerialNumber and return error if found
        if (SerializedItem.GetSerializedItem(connection, validatableModel.ItemCode, validatableModel.SerialNumber) != null)
        {
          validatableModel.AddError("SerialNumber", "SerialNumberAlreadyExists", validatableModel.SerialNumber);
        }
      }


      #endregion
      // ###############################################################################################
      #region Required fields

      if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty("ItemCode"))
      {
        if (string.IsNullOrEmpty(validatableModel.ItemCode))
        {
          validatableModel.AddError("ItemCode", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["Item"].LabelText);
        }
      }

      if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty("SerialNumber"))
      {
        // An empty serial gets only the empty-field error; the length check applies only to a
        // non-empty value.
        if (string.IsNullOrEmpty(validatableModel.SerialNumber))
        {
          validatableModel.AddError("SerialNumber", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["SerialNumber"].LabelText);
        }
        else if (validatableModel.SerialNumber.Length > MAX_SERIAL_NUMBER_LENGTH)
        {
          validatableModel.AddError("SerialNumber", "ValidationInputOfFieldTooLong", CommonAppCore.LabelDictionary["SerialNumber"].LabelText, MAX_SERIAL_NUMBER_LENGTH.ToString());
        }
      }

      if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty("Description"))
      {
        // Null and empty descriptions both fail.
        if (string.IsNullOrEmpty(validatableModel.Description))
        {
          validatableModel.AddError("Description", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["Description"].LabelText);
        }
      }

      #endregion
      // ###############################################################################################
      #region Return WriteResult
      result.WriteState = validatableModel.HasErrors ? WriteState.NotValid : result.WriteState;
      // NotValid if any check added an error, otherwise the state a new WriteResult starts with.
      return result;
      #endregion
    }

    #endregion
  }
}
