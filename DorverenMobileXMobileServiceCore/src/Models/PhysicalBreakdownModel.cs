/*
 * Validates and saves physical breakdown records, each of which places an item and serial number
 * under a parent item and serial number. Insert and Update follow the same path. They return early
 * when the model is clean and no write is forced, then apply AddCustomChanges, run Validate, and
 * write only when the result is not NotValid; on success they refresh the model's original values
 * and set HasLock. Validate clears earlier errors, then checks required fields, duplicate
 * serialized items, parent loops, lengths, quantity and status. It collects every error before
 * setting the result, and most checks run only for new records or when their fields are dirty.
 */
using System;
using System.Linq;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.BusinessRules;

namespace Dorveren.MobileX.MobileService.Core.Models
{
  /// <summary>
  /// Adds to the stored entity the flags that Validate and AddCustomChanges read. IsSerialized
  /// drives the serial-number, duplicate and quantity rules, while IsItemlessSerial and
  /// IsParentItemlessSerial let Item and ParentItem stay empty.
  /// </summary>
  public class PhysicalBreakdownModel : PhysicalBreakdown, IValidatablePhysicalBreakdownModel
  {
    public bool IsParentSerialized
    {
      get { return GetValue<bool>("IsParentSerialized"); }
      set { SetNewValue<bool>(value, "IsParentSerialized"); }
    }

    public bool IsSerialized
    {
      get { return GetValue<bool>("IsSerialized"); }
      set { SetNewValue<bool>(value, "IsSerialized"); }
    }

    public bool IsLotControlled
    {
      get { return GetValue<bool>("IsLotControlled"); }
      set { SetNewValue<bool>(value, "IsLotControlled"); }
    }

    public bool IsParentItemlessSerial
    {
      get { return GetValue<bool>("IsParentItemlessSerial"); }
      set { SetValue<bool>("IsParentItemlessSerial", value); }
    }

    public bool IsItemlessSerial
    {
      get { return GetValue<bool>("IsItemlessSerial"); }
      set { SetValue<bool>("IsItemlessSerial", value); }
    }

    /// <summary>
    /// Set to true after each successful Insert or Update.
    /// </summary>
    public bool HasLock
    {
      get { return GetValue<bool>("HasLock"); }
      set { SetValue<bool>("HasLock", value); }
    }

    /// <summary>
    /// Length limits checked in Validate: a 17-character reference designator or a 31-character
    /// description fails.
    /// </summary>
    const Int32 MAX_REFERENCE_DESIGNATOR_LENGTH = 16;
    const Int32 MAX_DESCRIPTION_LENGTH = 30;

    #region CRUD Methods

    public static WriteResult Insert(IDataConnection connection, IValidatablePhysicalBreakdownModel validatableModel, UpdateAction updateAction = UpdateAction.New, Boolean forceWrite = false)
    {
      // Insert defaults updateAction to New, so this early return happens only when a caller
      // passes another action, the model is clean and forceWrite is false.
      if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.New)
      {
        return new WriteResult();
      }

      AddCustomChanges(validatableModel, updateAction);
      WriteResult result = Validate(connection, validatableModel);
      if (result.WriteState != WriteState.NotValid)
      {
        // The local integer key for Position is requested only after validation has passed, just
        // before the insert.
        validatableModel.Position = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(connection);
        result = UpdatableEntity.New<PhysicalBreakdown>(validatableModel).Insert(connection);
        if (result.IsSuccessful)
        {
          // After a successful insert, the model's current values become its original values, so
          // later dirty checks start from the written state.
          validatableModel.UpdateOriginalValues();
          validatableModel.HasLock = true;
        }
      }

      return result;
    }

    public static WriteResult Update(IDataConnection connection, IValidatablePhysicalBreakdownModel validatableModel, UpdateAction updateAction = UpdateAction.Change, Boolean forceWrite = false, Boolean updateUpSyncQueue = false, Boolean clearDirtyFields = false)
    {
      // Unlike Insert, the default action here is Change, so a clean model without forceWrite
      // returns an empty result and nothing is written.
      if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.New)
      {
        return new WriteResult();
      }

      AddCustomChanges(validatableModel, updateAction);
      WriteResult result = Validate(connection, validatableModel);
      if (result.WriteState != WriteState.NotValid)
      {
        // The stored record is reread by key; if it is missing, the call ends with
        // NoUpdatableRecordFound and nothing is inserted in its place.
        PhysicalBreakdown physicalBreakdown = connection.Read<PhysicalBreakdown>(validatableModel.Pk);
        if (physicalBreakdown == null)
        {
          result.WriteState = WriteState.NoUpdatableRecordFound;
          return result;
        }

        // Only the model's dirty fields are applied to the reread record. The caller's flags
        // decide whether the save updates the upsync queue and clears dirty fields.
        physicalBreakdown.UpdateOnlyDirty(validatableModel);
        result = physicalBreakdown.Save(connection, updateUpSyncQueue: updateUpSyncQueue, clearDirtyFields: clearDirtyFields);

        if (result.IsSuccessful)
        {
          validatableModel.UpdateOriginalValues();
          validatableModel.HasLock = true;
        }
      }

      return result;
    }

    public static DeleteResult Delete(IDataConnection connection, IValidatablePhysicalBreakdownModel physicalBreakdownModel)
    {
      DeleteResult result = new DeleteResult();

      return PhysicalBreakdown.Delete(connection, physicalBreakdownModel);
    }

    /// <summary>
    /// This method adds custom changes to models before doing the actual insert/update
    /// </summary>
    /// <param name="validatableModel">The model</param>
    /// <param name="updateAction">What action is being done on model - insert or update</param>
    private static void AddCustomChanges(IValidatablePhysicalBreakdownModel validatableModel, UpdateAction updateAction)
    {
      // When writing always reset status, this will make sure that the status field is marked as dirty in upsync file (when modifying from old status Received )
      validatableModel.Property("Status").Reset();

      // Cleaning runs only on a non-empty value, and only for a new record or a changed field, so
      // unchanged stored text is left as it is.
      if (!String.IsNullOrEmpty(validatableModel.ReferenceDesignator))
      {
        if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty("ReferenceDesignator"))
        {
          validatableModel.ReferenceDesignator = XmlCleaning.RemoveInvalidXmlChars(validatableModel.ReferenceDesignator);
        }
      }

      if (!String.IsNullOrEmpty(validatableModel.Description))
      {
        // Clear out invalid characters
        if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty("Description"))
        {
          validatableModel.Description = XmlCleaning.RemoveInvalidXmlChars(validatableModel.Description);
        }
      }

      // We need to mark quantity as forced dirty so that the value is used in the Upsync XML
      // with the parent code so that quantity can be updated
      if (validatableModel.IsSerialized == false &&
        validatableModel.IsDirty("IsSerialized"))
      {
        // Applies only when IsSerialized has just been switched off; Quantity is forced dirty even
        // if its own value did not change.
        validatableModel.PropertyBag.Properties["Quantity"].IsForcedDirty = true;
      }
    }
    #endregion

    #region Validation Methods

    /// <summary>
    /// Each check adds its error to the model instead of returning early, so one call reports every
    /// problem. The result becomes NotValid only if the model ends with errors; otherwise it keeps
    /// the state a new WriteResult starts with.
    /// </summary>
    private static Dorveren.MobileX.Common.WriteResult Validate(IDataConnection connection, IValidatablePhysicalBreakdownModel validatableModel)
    {
      WriteResult result = new WriteResult();
      validatableModel.ClearErrors();

      // ###############################################################################################
      #region Required fields

      if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty("ParentItem"))
      {
        // An empty ParentItem is allowed only when the parent is flagged as an itemless serial;
        // ParentSerialNumber, checked next, has no such exception.
        if (string.IsNullOrEmpty(validatableModel.ParentItem) && !validatableModel.IsParentItemlessSerial)
        {
          validatableModel.AddError("ParentItem", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["ParentItem"].LabelText);
        }
      }

      if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty("ParentSerialNumber"))
      {
        if (String.IsNullOrEmpty(validatableModel.ParentSerialNumber))
        {
          validatableModel.AddError("ParentSerialNumber", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["ParentSerialNumber"].LabelText);
        }
      }

      if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty("Item"))
      {
        if (string.IsNullOrEmpty(validatableModel.Item) && !validatableModel.IsItemlessSerial)
        {
          validatableModel.AddError("Item", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["Item"].LabelText);
        }
      }

      if (validatableModel.EntityState == EntityState.New ||
          validatableModel.IsDirty("IsSerialized") ||
          validatableModel.IsDirty("Item") ||
          validatableModel.IsDirty("SerialNumber"))
      {
        // A serial number is required only for a serialized record that has an item code; an empty
        // Item skips this check.
        if (validatableModel.IsSerialized && !String.IsNullOrEmpty(validatableModel.Item) && string.IsNullOrEmpty(validatableModel.SerialNumber))
        {
          validatableModel.AddError("SerialNumber", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["SerialNumber"].LabelText);
        }
      }

      #endregion
      // ###############################################################################################
      #region Unique constraint

      if (validatableModel.EntityState == EntityState.New ||
          validatableModel.IsDirty("Item") || 
          validatableModel.IsDirty("SerialNumber") ||
          validatableModel.IsDirty("Status"))
      {
        // Records with status Removed are not checked for duplicates. The installation lookup
        // passes no key to exclude, while the breakdown lookup passes this record's Pk so that the
        // record does not match itself.
        if (validatableModel.IsSerialized && validatableModel.Status != InstallationStatus.Removed)
        {
          InstallationGroup installation = InstallationBusinessRules.ExistsSerializedItemInstallation(connection, validatableModel.Item, validatableModel.SerialNumber, null);
          if (installation != null) 
          {
            validatableModel.AddError("SerializedItem", "SerializedItemAlreadyDefinedUnderInstallationGroup", validatableModel.Item?.Trim(), validatableModel.SerialNumber, 
            Dorveren.MobileX.Common.Model.ComposeReadableIdentifier(nameof(Dorveren.MobileX.MobileService.Core.Entities.InstallationGroup), installation.Code, installation.Description));
          }

          PhysicalBreakdown physicalBreakdown = PhysicalBreakdownBusinessRules.ExistsSerializedItemPhysicalBreakdown(connection, validatableModel.Item, validatableModel.SerialNumber, validatableModel.Pk);
          if (physicalBreakdown != null) 
          {
            Item parentItem = Entities.Item.GetItemByCode(physicalBreakdown.ParentItem);
            validatableModel.AddError("SerializedItem", "SerializedItemAlreadyDefinedUnderPhysicalBreakdown", validatableModel.Item?.Trim(), validatableModel.SerialNumber,
            Dorveren.MobileX.Common.Model.ComposeReadableIdentifier(nameof(Dorveren.MobileX.MobileService.Core.Entities.Item), parentItem.Code, parentItem.Description) + " " + physicalBreakdown.SerialNumber);
          }

          // loop check
          if (validatableModel.ParentItem == validatableModel.Item && validatableModel.ParentSerialNumber == validatableModel.SerialNumber) 
          {
            validatableModel.AddError("SerializedItem", "SerializedItemCannotBeSameAsParent");
          }
          else 
          {
            PhysicalBreakdown parentPhysicalBreakdown = PhysicalBreakdown.GetPhysicalBreakdownViaSerial(connection, validatableModel.ParentItem, validatableModel.ParentSerialNumber );
            while (parentPhysicalBreakdown != null)
            {
              if (parentPhysicalBreakdown.ParentItem == validatableModel.Item && parentPhysicalBreakdown.ParentSerialNumber == validatableModel.SerialNumber)
              {
                validatableModel.AddError("SerializedItem", "WillCauseLoopInPhysicalBreakdown");
                // Setting null ends the walk as soon as the first loop error is recorded.
                parentPhysicalBreakdown = null;
              }
              else
              { 
                parentPhysicalBreakdown = PhysicalBreakdown.GetPhysicalBreakdownViaSerial(connection, parentPhysicalBreakdown.ParentItem, parentPhysicalBreakdown.ParentSerialNumber);
              }
            }
          }
        }
      }

      #endregion
      // ###############################################################################################
      #region Valid Length

      if (validatableModel.EntityState == EntityState.New ||
        validatableModel.IsDirty("ReferenceDesignator"))
      {
        // A null value passes; only a length above the limit fails.
        if (validatableModel.ReferenceDesignator != null &&
            validatableModel.ReferenceDesignator.Length > PhysicalBreakdownModel.MAX_REFERENCE_DESIGNATOR_LENGTH)
        {
          validatableModel.AddError("ReferenceDesignator", "ValidationInputOfFieldTooLong", CommonAppCore.LabelDictionary["ReferenceDesignator"].LabelText, MAX_REFERENCE_DESIGNATOR_LENGTH);
        }
      }

      if (validatableModel.EntityState == EntityState.New ||
        validatableModel.IsDirty("Description"))
      {
        if (validatableModel.Description != null &&
            validatableModel.Description.Length > PhysicalBreakdownModel.MAX_DESCRIPTION_LENGTH)
        {
          validatableModel.AddError("Description", "ValidationInputOfFieldTooLong", CommonAppCore.LabelDictionary["Description"].LabelText, MAX_DESCRIPTION_LENGTH);
        }
      }

      #endregion
      // ###############################################################################################
      #region Special Field Values

      // Quantity <= 0 only allowed for Serialized Items
      if (validatableModel.EntityState == EntityState.New ||
          validatableModel.IsDirty("Quantity"))
      {
        // Non-serialized records need a quantity above zero, so null, 0 or -1 fails.
        if (validatableModel.IsSerialized == false &&
            (validatableModel.QuantityValue == null || validatableModel.QuantityValue <= 0))
        {
          validatableModel.AddError("Quantity", "ValidationFieldCannotBeZero", CommonAppCore.LabelDictionary["Quantity"].LabelText);
        }
      }

      // Quantity = 1 If IsSerialized Item
      if (validatableModel.EntityState == EntityState.New ||
          validatableModel.IsDirty("Quantity") ||
          validatableModel.IsDirty ("IsSerialized") ||
          validatableModel.IsDirty ("Item") ||
          validatableModel.IsDirty ("SerialNumber"))
      {
        // Serialized records need a quantity of exactly 1. This is rechecked when the flag, the
        // item or the serial number changes, since each change can make a stored quantity invalid;
        // for example, a quantity of 2 fails once IsSerialized becomes true.
        if (validatableModel.IsSerialized == true &&
            (validatableModel.QuantityValue == null || validatableModel.QuantityValue != 1))
        {
          validatableModel.AddError("Quantity", "ItemSerializedQuantityMustBeOne", CommonAppCore.LabelDictionary["Quantity"].LabelText);
        }
      }

      // When inserting a brand new record, make sure the status is Installed.
      // Otherwise, we introduce records with To Be Installed or To Be Removed status
      // which didn't actually happen and end up with data in the database that
      // Logistics_Service ignores when generating the seed file for the client.
      if (validatableModel.EntityState == EntityState.New ||
          validatableModel.IsDirty("Status"))
      {
        // A record whose Position marks it as locally created must keep the status Installed.
        if (PhysicalBreakdownModel.IsLocallyCreated(validatableModel.Position) &&
            validatableModel.Status != InstallationStatus.Installed)
        {
          validatableModel.AddError("Status", "ValidationFieldCannotBeChanged", CommonAppCore.LabelDictionary["Status"].LabelText);
        }
      }

      // This runs for every read record, whichever fields are dirty. The status as first loaded is
      // parsed, falling back to ToBeInstalled; if it was Installed or ToBeRemoved, the write is
      // rejected with an error on Line.
      if (validatableModel.EntityState == EntityState.Read)
      {
        InstallationStatus current = Utils.ParseLnEnum((String)validatableModel.PropertyBag["Status"].GetOriginalValue(), InstallationStatus.ToBeInstalled);
        if (current == InstallationStatus.Installed || current == InstallationStatus.ToBeRemoved)
        {
          validatableModel.AddError("Line", "ValidationFieldCannotBeChanged", CommonAppCore.LabelDictionary["Installation"].LabelText);
        }

      }
      

      #endregion
      // ###############################################################################################
      #region Return WriteResult
      result.WriteState = validatableModel.HasErrors ? WriteState.NotValid : result.WriteState;
      return result;
      #endregion
    }

    #endregion
  }
}
