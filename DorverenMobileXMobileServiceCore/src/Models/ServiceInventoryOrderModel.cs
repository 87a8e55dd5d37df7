/*
 * Writes service inventory orders through a validated model. Insert and Update skip clean models
 * unless the write is forced or is a delete. Both then run a validation pass that rejects a
 * negative ToOrderQuantity, and only after that write a ServiceInventoryOrder entity. On success
 * both reset the model's original values, so its dirty tracking starts over, and set HasLock. The
 * explicit IValidatableModel members forward to the base entity, so the static methods can drive
 * any IValidatableInventoryModel through one interface.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class ServiceInventoryOrderModel : ServiceInventoryOrder, IValidatableInventoryModel
    {
        /// <summary>
        /// These three properties live in the same name-keyed value store as the entity's own
        /// fields; each getter and setter pair must use the same key.
        /// </summary>
        public string WarehouseDescription
        {
            get { return GetValue<string>("WarehouseDescription"); }
            set { SetValue("WarehouseDescription", value); }
        }

        public string ItemDescription
        {
            get { return GetValue<string>("ItemDescription"); }
            set { SetValue("ItemDescription", value); }
        }

        public bool HasLock
        {
            get { return GetValue<bool>("HasLock"); }
            set { SetValue("HasLock", value); }
        }

        public static Common.WriteResult Insert(Common.IDataConnection connection, IValidatableInventoryModel validatableModel, Common.UpdateAction updateAction = Common.UpdateAction.None, bool forceWrite = false)
        {
            // A clean, unforced model returns a fresh WriteResult without touching the database,
            // but a Deleted action always gets through even if no field changed.
            if (!validatableModel.IsDirty() && !forceWrite && updateAction != Common.UpdateAction.Deleted)
            {
                return new Common.WriteResult();
            }

            AddCustomChanges(validatableModel, updateAction);

            var result = Validate(connection, validatableModel);
            // Validate only ever sets NotWritten or leaves the default state, so entering this
            // branch means validation passed.
            if (result.WriteState != Common.WriteState.NotWritten)
            {
                ServiceInventoryOrder database = New<ServiceInventoryOrder>(validatableModel);
                result = database.Insert(connection);

                if (result.IsSuccessful)
                {
                    validatableModel.UpdateOriginalValues();
                    // After a successful insert HasLock is set to true unconditionally, whereas
                    // Update derives it from the saved row's LocalChangeTime.
                    validatableModel.HasLock = true;
                }
            }

            return result;
        }

        public static Common.WriteResult Update(Common.IDataConnection connection, IValidatableInventoryModel validatableModel, ServiceInventoryOrder originalEntityInstance = null, Common.UpdateAction updateAction = Common.UpdateAction.None, bool forceWrite = false, bool autoUpdateLocalChangeTime = true, bool clearLocalChangeTime = false)
        {
            if (!validatableModel.IsDirty() && !forceWrite && updateAction != Common.UpdateAction.Deleted)
            {
                return new Common.WriteResult();
            }

            AddCustomChanges(validatableModel, updateAction);

            var result = Validate(connection, validatableModel);
            if (result.WriteState != Common.WriteState.NotWritten)
            {
                // Update re-reads the stored row by Pk instead of trusting the model. If the row
                // is gone, the result reports Deleted, nothing is inserted, and the model's
                // original values are not reset.
                ServiceInventoryOrder database = connection.Read<ServiceInventoryOrder>(validatableModel.Pk);
                if (database == null)
                {
                    result.WriteState = Common.WriteState.Deleted;
                }
                else
                {
                    // Only the model's dirty fields are copied onto the stored row, so the other
                    // columns keep their database values.
                    database.UpdateOnlyDirty(validatableModel);

                    result = database.Save(connection, autoUpdateLocalChangeTime: autoUpdateLocalChangeTime, clearLocalChangeTime: clearLocalChangeTime);

                    if (result.IsSuccessful)
                    {
                        validatableModel.UpdateOriginalValues();
                        // The lock mirrors whether the saved row still carries a LocalChangeTime,
                        // so a save that leaves it null releases the lock.
                        validatableModel.HasLock = database.LocalChangeTime != null;
                    }
                }
            }

            return result;
        }

        private static void AddCustomChanges(IValidatableInventoryModel validatableModel, Common.UpdateAction updateAction)
        {
        }

        /// <summary>
        /// Validate first clears every error, using an empty property name, so errors from an
        /// earlier attempt cannot block this one. ToOrderQuantity is checked only for new models or
        /// when that field changed. For example, -1 adds an error that uses the localized label
        /// text, while 0 and null pass.
        /// </summary>
        private static Common.WriteResult Validate(Common.IDataConnection connection, IValidatableInventoryModel validatableModel)
        {
            var result = new Common.WriteResult();
            validatableModel.ClearErrors("");

            if (validatableModel.EntityState == Common.EntityState.New || validatableModel.IsDirty("ToOrderQuantity"))
            {
                if (validatableModel.ToOrderQuantityValue != null && validatableModel.ToOrderQuantityValue < 0)
                {
                    validatableModel.AddError("ToOrderQuantity", "ValidationFieldCannotBeNegative", CommonAppCore.LabelDictionary["ToOrderQuantity"].LabelText);
                }
            }

            // Any recorded error, for any property, turns the result into NotWritten; otherwise
            // the new WriteResult's default state is kept.
            result.WriteState = validatableModel.HasErrors ? Common.WriteState.NotWritten : result.WriteState;
                        
            return result;
        }

        /// <summary>
        /// These explicit implementations expose the base entity's members through
        /// IValidatableModel, which is the only view the static Insert, Update and Validate methods
        /// have of the model.
        /// </summary>
        void IValidatableModel.UpdateOriginalValues()
        {
            base.UpdateOriginalValues();
        }

        System.DateTime? IValidatableModel.LocalChangeTime 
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
