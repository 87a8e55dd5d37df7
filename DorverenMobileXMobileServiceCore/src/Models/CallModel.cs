/*
 * Wraps a call entity with display-time properties and extra values, and exposes insert, update
 * and delete as container requests. Insert and Update follow the same sequence: return early for
 * an unchanged model, adjust the model in AddCustomChanges, run Validate, then write. On success
 * they reset original values and set HasLock. AddCustomChanges and Validate treat a new entity as
 * if every field were dirty, so a new call is checked in full and an edited one only for what
 * changed.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Attributes;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Logging;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using System;
using static Dorveren.MobileX.MobileService.Core.Labels;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class CallModel : Call, IValidatableCallModel, ICallKey
    {
        #region Model specific properties

        /// <summary>
        /// Each display property keeps no value of its own. It reads the stored time through
        /// GetDisplayDateTime and writes it back through SetUtcDateTime under the same Call_ key.
        /// </summary>
        public DateTime? ReportedDisplayTime
        {
            get => GetDisplayDateTime(Call_.ReportedTime);
            set => SetUtcDateTime(Call_.ReportedTime, value);
        }

        public DateTime? EarliestStartDisplayTime
        {
            get => GetDisplayDateTime(Call_.EarliestStartTime);
            set => SetUtcDateTime(Call_.EarliestStartTime, value);
        }

        public DateTime? LatestFinishDisplayTime
        {
            get => GetDisplayDateTime(Call_.LatestFinishTime);
            set => SetUtcDateTime(Call_.LatestFinishTime, value);
        }

        /// <summary>
        /// Kept through GetValue/SetValue under an ItemReference_ key rather than a Call_ key.
        /// </summary>
        public bool IsItemSerialized
        {
            get => GetValue<bool>(ItemReference_.IsItemSerialized);
            set => SetValue(ItemReference_.IsItemSerialized, value);
        }

        /// <summary>
        /// Retrieve the information about Asset has Lock or not on the Server
        /// </summary>
        public bool HasLock
        {
            get => GetValue<bool>(AssetReference_.HasLock);
            set => SetValue(AssetReference_.HasLock, value);
        }

        /// <summary>
        /// Effective time of the reference activity.
        /// </summary>
        public DateTime? ReferenceActivityEffectiveTime
        {
            // Kept under the property's own name; Validate compares it with the app's current
            // time.
            get => GetValue<DateTime?>(nameof(ReferenceActivityEffectiveTime));
            set => SetValue(nameof(ReferenceActivityEffectiveTime), value);
        }

        /// <summary>
        /// Expiry time of the reference activity.
        /// </summary>
        public DateTime? ReferenceActivityExpiryTime
        {
            get => GetValue<DateTime?>(nameof(ReferenceActivityExpiryTime));
            set => SetValue(nameof(ReferenceActivityExpiryTime), value);
        }

        #endregion

        #region Insert (CreateCall)
        /// <summary>
        /// updateAction defaults to Delete, which disables the early return below. By default a
        /// call is therefore inserted even when the model reports no changes.
        /// </summary>
        [ContainerRequestMethod(CommonContainerConstants.CALL, CommonContainerConstants.CREATE_CALL)]
        [LogWebMethodWithModelArgument(LogSubProcess.HSECase)]
        public static WriteResult Insert(IDataConnection connection, IValidatableCallModel validatableModel, UpdateAction updateAction = UpdateAction.Delete, bool forceWrite = false)
        {
            var result = new WriteResult();

            // Allow identney operations to pass through with no action required
            if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.Delete)
            {
                return result;
            }

            // Runs before Validate, so the forced status and the cleaned text are what gets
            // checked and inserted.
            AddCustomChanges(validatableModel, updateAction);

            // Every call generates a new local key and overwrites any CallCode already set. The
            // key is set before validation, so it stays on the model even when validation fails.
            validatableModel.CallCode = AutoLogicalKeyTranslation.GetNewLocalGuidKey(CommonAppCore.DataConnection);

            result = Validate(connection, validatableModel);
            if (result.WriteState != WriteState.NotValid)
            {
                // The row is built from the model and inserted directly; unlike Update, no
                // existing row is read.
                result = UpdatableEntity.New<Call>(validatableModel).Insert(connection);

                if (result.IsSuccessful)
                {
                    validatableModel.UpdateOriginalValues();
                    // HasLock is set after the insert, so it is not part of the row written here.
                    validatableModel.HasLock = true;
                }
            }

            return result;
        }
        #endregion

        #region Update
        /// <summary>
        /// Unlike Insert, updateAction defaults to None, so an unchanged model returns at once.
        /// </summary>
        [ContainerRequestMethod(CommonContainerConstants.CALL, CommonContainerConstants.SAVE_CALL)]
        [LogWebMethodWithModelArgument(LogSubProcess.HSECase)]
        public static WriteResult Update(IDataConnection connection, IValidatableCallModel validatableModel, UpdateAction updateAction = UpdateAction.None, bool forceWrite = false)
        {
            var result = new WriteResult();

            // Allow identney operations to pass through with no action required
            if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.Delete)
            {
                return result;
            }

            // The model is changed before Validate, so cleaned Description and Comment stay on it
            // even if validation fails.
            AddCustomChanges(validatableModel, updateAction);

            result = Validate(connection, validatableModel);
            if (result.WriteState != WriteState.NotValid)
            {
                // The stored call read by Pk receives the model's dirty fields. A missing row
                // gives NoUpdatableRecordFound with no write.
                Call call = connection.Read<Call>(validatableModel.Pk);
                if (call != null)
                {
                    call.UpdateOnlyDirty(validatableModel);
                    result = call.Save(connection);
                    if (result.IsSuccessful)
                    {
                        validatableModel.UpdateOriginalValues();
                        validatableModel.HasLock = true;
                    }
                }
                else
                {
                    result.WriteState = WriteState.NoUpdatableRecordFound;
                }
            }

            return result;
        }
        #endregion

        #region Delete

        /// <summary>
        /// Deletes the call
        /// </summary>
        [ContainerRequestMethod(CommonContainerConstants.CALL, CommonContainerConstants.ABORT_CALL_MODEL)]
        [LogWebMethodWithModelArgument(LogSubProcess.HSECase)]
        public static DeleteResult Delete(IDataConnection connection, CallModel callModel)
        {
            // Deletion is left entirely to the Call entity; no validation or HasLock change
            // happens here.
            return Entities.Call.Delete(connection, callModel);
        }
        #endregion

        #region Custom validation and also update data to calls

        private static void AddCustomChanges(IValidatableCallModel validatableModel, UpdateAction updateAction)
        {
            // Inserting
            if (validatableModel.EntityState == EntityState.New)
            {
                // A new call always starts in Regist, whatever status the caller set.
                validatableModel.CallStatus = Entities.Call.Status.Regist;
            }

            // Text is cleaned only when it is present and the call is either new or has a changed
            // value, so unedited stored text is left as it is.
            if (!String.IsNullOrEmpty(validatableModel.Description))
            {
                if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(Call_.Description))
				{
                    // The result is assigned back before Validate. If RemoveInvalidXmlChars
                    // returns empty or whitespace text, the required-description check then fails.
                    validatableModel.Description = XmlCleaning.RemoveInvalidXmlChars(validatableModel.Description);
				}
			}

            if (!String.IsNullOrEmpty(validatableModel.Comment))
            {
                if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(Call_.Comment))
				{
                    validatableModel.Comment = XmlCleaning.RemoveInvalidXmlChars(validatableModel.Comment);
				}
			}

        }

        /// <summary>
        /// Checks the description, the required activity's validity window, the reported time and
        /// the earliest/latest pair, adding errors to the model.
        /// </summary>
        private static WriteResult Validate(IDataConnection connection, IValidatableCallModel validatableModel)
        {
            var result = new WriteResult();

            validatableModel.ClearErrors();

            #region Field Validation
            if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(Call_.Description))
            {
                if (String.IsNullOrWhiteSpace(validatableModel.Description))
                {
                    validatableModel.AddError(Call_.Description, ExceptionMessages.ValidationFieldCannotBeEmpty, CommonAppCore.LabelDictionary[MobileService.Core.Labels.Description].LabelText);
                }
            }

            // RequiredActivity is tracked by its plain name. Both bounds are compared with
            // DateTimeUtils.GetAppNow: an effective time tomorrow or an expiry time yesterday adds
            // the same error, and a null bound is skipped.
            if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty("RequiredActivity"))
            {
                if (validatableModel.ReferenceActivityEffectiveTime != null && validatableModel.ReferenceActivityEffectiveTime > DateTimeUtils.GetAppNow())
                {
                    validatableModel.AddError("RequiredActivity", ExceptionMessages.ValidationFieldValueIsNotEffectiveToday, CommonAppCore.LabelDictionary[MobileService.Core.Labels.RequiredActivity].LabelText);
                }
                if (validatableModel.ReferenceActivityExpiryTime != null && validatableModel.ReferenceActivityExpiryTime < DateTimeUtils.GetAppNow())
                {
                    validatableModel.AddError("RequiredActivity", ExceptionMessages.ValidationFieldValueIsNotEffectiveToday, CommonAppCore.LabelDictionary[MobileService.Core.Labels.RequiredActivity].LabelText);
                }
            }

            // ReportedTime is required only when inserting.
            if (validatableModel.EntityState == EntityState.New)
            {
                if (validatableModel.ReportedTime == null)
                {
                    validatableModel.AddError(Call_.ReportedTime, ExceptionMessages.ValidationFieldCannotBeEmpty, CommonAppCore.LabelDictionary[MobileService.Core.Labels.ReportedTime].LabelText);
                }
            }

            // Earliest start and latest finish must be given together, with latest not before
            // earliest. Example: earliest 08:00 with no latest flags LatestFinishTime as empty. No
            // earliest with latest 17:00 flags EarliestStartTime. Earliest 08:00 with latest 07:00
            // reports the order error, and equal times pass.
            if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(Call_.EarliestStartTime) || validatableModel.IsDirty(Call_.LatestFinishTime))
            {
                if (validatableModel.EarliestStartTime != null)
                {
                    if (validatableModel.LatestFinishTime != null)
                    {
                        if (validatableModel.LatestFinishTime < validatableModel.EarliestStartTime)
                        {
                            validatableModel.AddError(Call_.LatestFinishTime, ExceptionMessages.ValidationFieldMustBeLaterThanOrEqualToOtherField, CommonAppCore.LabelDictionary[MobileService.Core.Labels.LatestFinishTime].LabelText, CommonAppCore.LabelDictionary[MobileService.Core.Labels.EarliestStartTime].LabelText);
                        }
                    }
                    else
                    {
                        validatableModel.AddError(Call_.LatestFinishTime, ExceptionMessages.ValidationFieldCannotBeEmpty, CommonAppCore.LabelDictionary[MobileService.Core.Labels.LatestFinishTime].LabelText);
                    }
                }
                if (validatableModel.EarliestStartTime == null)
                {
                    if (validatableModel.LatestFinishTime != null)
                    {
                        validatableModel.AddError(Call_.EarliestStartTime, ExceptionMessages.ValidationFieldCannotBeEmpty, CommonAppCore.LabelDictionary[MobileService.Core.Labels.EarliestStartTime].LabelText);
                    }
                }
            }

            #endregion

            // WriteState stays at the WriteResult default unless a check added an error; Insert
            // and Update proceed on anything but NotValid.
            result.WriteState = validatableModel.HasErrors ? WriteState.NotValid : result.WriteState;

            return result;
        }
        #endregion

        #region IValidatableModel

        /// <summary>
        /// Save all modified information as new original values.
        /// </summary>
        void IValidatableModel.UpdateOriginalValues()
        {
            // This and the members below forward to the Call base, so changes and errors are
            // tracked by the entity.
            base.UpdateOriginalValues();
        }

        DateTime? IValidatableModel.LocalChangeTime { get => base.LocalChangeTime; set => base.LocalChangeTime = value; }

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
        #endregion
    }
}
