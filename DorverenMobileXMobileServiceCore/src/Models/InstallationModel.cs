/*
 * Extends the Installation entity with validated insert, update, delete and remove operations.
 * Insert and Update both run AddCustomChanges and Validate and write only when validation did not
 * return NotValid. On success they call UpdateOriginalValues and set HasLock to true. Update
 * re-reads the stored row by Pk, copies only the dirty fields onto it, and passes the UpSyncQueue
 * and dirty-field flags through to Save. Remove builds on Delete and Update: a locally created
 * removed line that was never queued is deleted, and any other removed line is saved with its
 * Removed status for upload.
 */
using System;
using SQLite;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class InstallationModel : Installation, IValidatableInstallationModel
    {
        /// <summary>
        /// Message names passed to AddError, with the field's label from
        /// CommonAppCore.LabelDictionary as the replacement value.
        /// </summary>
        private const string MSG_REQUIRED = "ValidationFieldCannotBeEmpty";
        private const string MSG_CANNOT_BE_CHANGED = "ValidationFieldCannotBeChanged";

        /// <summary>
        /// These explicit interface members forward to the inherited implementations, so code
        /// holding only an IValidatableInstallationModel works on the base entity's state and
        /// errors.
        /// </summary>
        void IValidatableModel.UpdateOriginalValues() { base.UpdateOriginalValues(); }
        DateTime? IValidatableModel.LocalChangeTime { get => LocalChangeTime; set => LocalChangeTime = value; }
        void IValidatableModel.AddError(string propertyName, string errorMessageName) { base.AddError(propertyName, errorMessageName); }
        void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1) => base.AddError(propertyName, errorMessageName, replacement1);
        void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1, object replacement2) => base.AddError(propertyName, errorMessageName, replacement1, replacement2);
        void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1, object replacement2, object replacement3) => base.AddError(propertyName, errorMessageName, replacement1, replacement2, replacement3);
        void IValidatableModel.NotifyErrorsChanged(string propertyName) { base.NotifyErrorsChanged(propertyName); }

        /// <summary>
        /// Read by Validate: a serialized installation that has an item needs a serial number, may
        /// hold at most one item, and needs a serial not already used under an installation group.
        /// </summary>
        public bool IsSerialized
        {
            get => GetValue<bool>();
            set => SetValue("IsSerialized", value);
        }

        /// <summary>
        /// When true, Validate accepts an empty Item.
        /// </summary>
        public bool IsItemlessSerial
        {
            get => GetValue<bool>();
            set => SetValue("IsItemlessSerial", value);
        }

        /// <summary>
        /// The flag is used to connect the installation model to a real or fake lock, it has no connection to sqlite database => included in ignored columns
        /// </summary>
        public bool HasLock
        {
            get => GetValue<bool>();
            set => SetNewValue(value);
        }

        /// <summary>
        /// Creates a new record for a Installation with local validations.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="validatableModel"></param>
        /// <param name="updateAction"></param>
        /// <param name="forceWrite"></param>
        /// <returns></returns>
        public static WriteResult Insert(IDataConnection connection, IValidatableInstallationModel validatableModel, UpdateAction updateAction = UpdateAction.FullOnLineWithDeleteAndMove, bool forceWrite = false)
        {
            // With the default updateAction of FullOnLineWithDeleteAndMove this early return never
            // happens, so a default call inserts even a clean model; only a caller passing another
            // action gets the skip for clean, unforced models.
            if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.FullOnLineWithDeleteAndMove)
            {
                return new WriteResult();
            }

            AddCustomChanges(validatableModel, updateAction);
            WriteResult finalResult = Validate(connection, validatableModel);

            if (finalResult.WriteState != WriteState.NotValid)
            {
                // No parent record is checked here; the interface instance is wrapped as an
                // Installation entity and inserted.
                finalResult = UpdatableEntity.New<Installation>(validatableModel).Insert(connection);

                if (finalResult.IsSuccessful)
                {
                    validatableModel.UpdateOriginalValues();
                    // HasLock is set only after a successful write, once the original values have
                    // been updated.
                    validatableModel.HasLock = true;
                }
            }

            return finalResult;
        }

        /// <summary>
        /// Updates an Installation with local validations.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="validatableModel"></param>
        /// <param name="updateAction"></param>
        /// <param name="forceWrite"></param>
        /// <param name="updateUpSyncQueue"></param>
        /// <param name="clearDirtyFields"></param>
        /// <returns></returns>
        public static WriteResult Update(IDataConnection connection, IValidatableInstallationModel validatableModel, UpdateAction updateAction = UpdateAction.FullOnLine, bool forceWrite = false, bool updateUpSyncQueue = false, bool clearDirtyFields = false)
        {
            // The default updateAction is FullOnLine, so a clean, unforced model returns a fresh
            // WriteResult without any database access.
            if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.FullOnLineWithDeleteAndMove)
            {
                return new WriteResult();
            }

            AddCustomChanges(validatableModel, updateAction);
            WriteResult finalResult = Validate(connection, validatableModel);

            if (finalResult.WriteState != WriteState.NotValid)
            {
                // The save starts from the stored row, so columns the model did not change keep
                // their database values.
                Installation originalModelRead =
                    connection.Read<Installation>(validatableModel.Pk);

                if (originalModelRead == null)
                {
                    // The row is gone, so nothing is saved and RecordChangedOrDeleted is returned.
                    finalResult.WriteState = WriteState.RecordChangedOrDeleted;
                }
                else
                {
                    originalModelRead.UpdateOnlyDirty(validatableModel);
                    // updateUpSyncQueue and clearDirtyFields come from the caller; Remove passes
                    // true for updateUpSyncQueue on both of its updates.
                    finalResult = originalModelRead.Save(connection, WriteAction.Update, updateUpSyncQueue, true, clearDirtyFields);

                    if (finalResult.IsSuccessful)
                    {
                        validatableModel.UpdateOriginalValues();
                        validatableModel.HasLock = true;
                    }
                }

            }

            return finalResult;
        }
        
        /// <summary>
        /// Forwards to Installation.Delete; Remove uses it for locally created lines that never
        /// reached the upload queue.
        /// </summary>
        public static DeleteResult Delete(IDataConnection connection, InstallationModel callModel)
        {
            return Installation.Delete(connection, callModel);
        }

        private static void AddCustomChanges(IValidatableInstallationModel validatableModel, UpdateAction updateAction)
        {
        }

        /// <summary>
        /// All validation of a installation write.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="validatableModel"></param>
        /// <returns></returns>
        private static WriteResult Validate(IDataConnection connection, IValidatableInstallationModel validatableModel)
        {
            // Each check runs only when the model is new or deleted, or the relevant field is
            // dirty; errors are collected on the model, and the result becomes NotValid if any
            // were added.
            WriteResult finalResult = new WriteResult();
            validatableModel.ClearErrors(string.Empty);

            if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(nameof(validatableModel.Status)))
            {
                // A locally created line must keep the Installed status unless it is removed.
                if (Model.IsLocallyCreated(validatableModel.Line) && validatableModel.Status != InstallationStatus.Installed && validatableModel.Status != InstallationStatus.Removed)
                {
                    validatableModel.AddError(nameof(validatableModel.Status),
                             MSG_CANNOT_BE_CHANGED,
                             CommonAppCore.LabelDictionary[nameof(validatableModel.Status)].LabelText);
                }
            }

            // Deletion is checked against the original Status value from the PropertyBag rather
            // than the current one, with ToBeInstalled passed to ParseLnEnum as the fallback
            // value.
            if (validatableModel.EntityState == EntityState.Deleted)
            {
                InstallationStatus originalStatus =
                    Utils.ParseLnEnum(((string)validatableModel.PropertyBag[nameof(validatableModel.Status)].GetOriginalValue()), InstallationStatus.ToBeInstalled);

                // Prevent deletion of installations which are on stock or already planned to be removed
                if (originalStatus == InstallationStatus.ToBeInstalled || originalStatus == InstallationStatus.ToBeRemoved)
                {
                    // The error is keyed on Line and uses the Installation label rather than a
                    // field label.
                    validatableModel.AddError(nameof(validatableModel.Line),
                             MSG_CANNOT_BE_CHANGED,
                             CommonAppCore.LabelDictionary[nameof(Installation)].LabelText);
                }
            }

            if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(nameof(validatableModel.InstallationGroupCode)))
            {
                // IsNullOrEmpty is used here, so a code made only of spaces passes.
                if (string.IsNullOrEmpty(validatableModel.InstallationGroupCode))
                {
                    validatableModel.AddError(nameof(validatableModel.InstallationGroupCode),
                             MSG_REQUIRED,
                             CommonAppCore.LabelDictionary["InstallationGroup"].LabelText);
                }
            }


            if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(nameof(validatableModel.Item)))
            {
                // An itemless serial installation may leave Item empty; for any other installation
                // an empty Item is an error.
                if (string.IsNullOrEmpty(validatableModel.Item) && !validatableModel.IsItemlessSerial)
                {
                    validatableModel.AddError(nameof(validatableModel.Item),
                             MSG_REQUIRED,
                             CommonAppCore.LabelDictionary["Item"].LabelText);
                }
            }

            if (validatableModel.EntityState == EntityState.New
             || validatableModel.IsDirty(nameof(validatableModel.IsSerialized))
             || validatableModel.IsDirty(nameof(validatableModel.Item))
             || validatableModel.IsDirty(nameof(validatableModel.SerialNumber)))
            {
                // A serial number is required only for a serialized installation that has an item;
                // a serialized one with an empty Item is not checked here.
                if (validatableModel.IsSerialized && !string.IsNullOrEmpty(validatableModel.Item) && string.IsNullOrEmpty(validatableModel.SerialNumber))
                {
                    validatableModel.AddError(nameof(validatableModel.SerialNumber),
                             MSG_REQUIRED,
                             CommonAppCore.LabelDictionary[nameof(validatableModel.SerialNumber)].LabelText);
                }
            }

            if (validatableModel.EntityState == EntityState.New
             || validatableModel.IsDirty(nameof(validatableModel.Item))
             || validatableModel.IsDirty(nameof(validatableModel.SerialNumber))
             || validatableModel.IsDirty(nameof(validatableModel.Status)))
            {
                // The duplicate-serial lookup is skipped for removed installations; because a
                // Status change also triggers this block, moving a line back from Removed checks
                // it again.
                if (validatableModel.IsSerialized && validatableModel.Status != InstallationStatus.Removed)
                {
                    // A non-null group means ExistsSerializedItemInstallation found the item and
                    // serial under an installation group; the model's Pk is passed along with
                    // them.
                    InstallationGroup InstallationGroupModel = InstallationBusinessRules.ExistsSerializedItemInstallation(connection,
                                        validatableModel.Item,
                                        validatableModel.SerialNumber,
                                        validatableModel.Pk);
                    if (InstallationGroupModel != null)
                    {
                        // The message gets the trimmed item, the serial number, and a readable
                        // identifier built from the group's code and description.
                        validatableModel.AddError(nameof(validatableModel.SerialNumber),
                        "SerializedItemAlreadyDefinedUnderInstallationGroup", validatableModel.Item?.Trim(),
                        validatableModel.SerialNumber, ComposeReadableIdentifier(nameof(InstallationGroup), InstallationGroupModel.Code, InstallationGroupModel.Description));
                    }
                }
            }

            if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(nameof(validatableModel.NumberOfItems)))
            {
                // Zero and negative counts both fail, for example NumberOfItems 0 or -2.
                if (validatableModel.NumberOfItems < 1)
                {
                    validatableModel.AddError(nameof(validatableModel.NumberOfItems),
                             "ValidationFieldCannotBeZero",
                             CommonAppCore.LabelDictionary["NumberOfItems"].LabelText);
                }
            }

            if (validatableModel.EntityState == EntityState.New
             || validatableModel.IsDirty(nameof(validatableModel.NumberOfItems))
             || validatableModel.IsDirty(nameof(validatableModel.IsSerialized))
             || validatableModel.IsDirty(nameof(validatableModel.Item))
             || validatableModel.IsDirty(nameof(validatableModel.SerialNumber)))
            {
                // Together with the check above, a serialized installation must have exactly one
                // item: 0 fails the previous rule, 3 fails this one, and 1 passes both.
                if (validatableModel.IsSerialized && validatableModel.NumberOfItems > 1)
                {
                    validatableModel.AddError(nameof(validatableModel.NumberOfItems),
                             "ItemSerializedQuantityMustBeOne",
                             CommonAppCore.LabelDictionary["NumberOfItems"].LabelText);
                }
            }

            // Without errors, the new result keeps its default WriteState.
            finalResult.WriteState = validatableModel.HasErrors ? WriteState.NotValid : finalResult.WriteState;

            return finalResult;
        }

        /// <summary>
        /// If line is new (not submitted to the server yet) and a new (to be installed) line which gets removed, it can be deleted
        /// Otherwise, we set the installation to a removed status so that it can be submitted to the server. For submitting we
        /// set LocalChangeTime, so the 'delete' triggers a submit
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="installationModel"></param>
        /// <returns></returns>
        public static WriteResult Remove(IDataConnection connection, InstallationModel installationModel)
        {
            // Only an installation whose Status is already Removed is processed; any other status
            // returns this empty result with nothing written.
            WriteResult writeResult = new WriteResult();

            if (installationModel.Status != InstallationStatus.Removed)
            {
                return writeResult;
            }

            // A locally created line with no UpSyncQueueId was never queued for upload, so its row
            // is deleted instead of being sent as removed.
            if (Model.IsLocallyCreated(installationModel.Line))
            {
                if (!installationModel.UpSyncQueueId.HasValue)
                {
                    DeleteResult deleteResult = Delete(CommonAppCore.DataConnection, installationModel);
                    if (!deleteResult.IsSuccessful)
                    {
                        // A failed delete is reported as NotValid, carrying the delete's
                        // validation result.
                        writeResult.WriteState = WriteState.NotValid;
                        writeResult.ValidationResult = deleteResult.ValidationResult;
                    }
                    return writeResult;
                }
            }
            // Reset the status to its original value to make sure that the removed status set
            // again below is dirty and gets uploaded
            installationModel.Property(nameof(installationModel.Status)).Reset(ResetAction.ToPropertyValues);

            // Don't use IsLocallyCreated(), the status may never have been transferred to server
            // In that case the status via local change time has to be submitted
            if (installationModel.IsDirty() || installationModel.LocalChangeTime.HasValue)
            {
                // Pending changes, or an earlier local change, are first saved and queued with
                // forceWrite, and dirty fields are cleared in that save; a failure stops Remove
                // here.
                writeResult = Update(
                    CommonAppCore.DataConnection, installationModel, forceWrite: true, updateUpSyncQueue: true, clearDirtyFields: true);
                if (!writeResult.IsSuccessful)
                {
                    return writeResult;
                }
            }
            // Setting Removed after the reset makes Status dirty whenever the value it was reset
            // to differs.
            installationModel.Status = InstallationStatus.Removed;

            // This update uses the default FullOnLine action without forceWrite, so if Status
            // ended up unchanged and nothing else is dirty, Update returns a fresh WriteResult
            // without writing.
            writeResult = Update(CommonAppCore.DataConnection, installationModel, updateUpSyncQueue: true);

            return writeResult;
        }
    }
}
