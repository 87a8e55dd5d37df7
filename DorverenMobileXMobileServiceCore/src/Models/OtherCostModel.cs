/*
 * Adds validation and static Insert and Update writers to the other-cost entity, all working
 * through IValidatableOtherCostModel. The explicit interface members forward to inherited members,
 * so the static methods can reach them through the interface. Both writers skip an unchanged model
 * unless forced, apply CustomOtherOtherCostChanges, then run Validate, and a NotValid result stops
 * the write. Insert requires the parent activity to exist. Update stamps the current engineer as
 * handler, re-reads the stored row, copies only the dirty fields onto it and saves. After a
 * successful write, original values are reset so the model is no longer dirty.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using static Dorveren.MobileX.MobileService.Core.Entities.OtherCost;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class OtherCostModel : OtherCost, IValidatableOtherCostModel
    {
        /// <summary>
        /// Limits on Description length: 60 when the ExtendedItemDescription feature is active,
        /// otherwise 30.
        /// </summary>
        private const int MAX_DESCRIPTION_LENGTH = 30;
        private const int MAX_LONG_DESCRIPTION_LENGTH = 60;

        /// <summary>
        /// Validate's multi-site check uses Site and SoldToBusinessPartner. With
        /// SoldToBusinessPartner empty, an item code not found for Site is an error.
        /// </summary>
        public string Site { get; set; }
        public string SoldToBusinessPartner { get; set; }

        #region "custom properties"

        /// <summary>
        /// Validate reads this value to find an item signal that may refuse the item.
        /// </summary>
        public string ItemSignalCode
        {
            get
            {
                return GetValue<string>("ItemSignalCode");
            }
            set
            {
                SetValue("ItemSignalCode", value);
            }
        }

        /// <summary>
        /// Update overwrites this with the current service engineer id before validating.
        /// </summary>
        string IValidatableOtherCostModel.HandledByCode
        {
            get
            {
                return HandledByCode;
            }

            set
            {
                HandledByCode = value;
            }
        }

        /// <summary>
        /// Lets the static writers reset change tracking after a successful write.
        /// </summary>
        void IValidatableModel.UpdateOriginalValues()
        {
            UpdateOriginalValues();
        }

        DateTime? IValidatableModel.LocalChangeTime
        {
            get
            {
                return LocalChangeTime;
            }

            set
            {
                LocalChangeTime = value;
            }
        }

        /// <summary>
        /// The overloads pass up to three replacement values for placeholders in the named message,
        /// for example the field label and the maximum length.
        /// </summary>
        void IValidatableModel.AddError(string propertyName, string errorMessageName)
        {
            AddError(propertyName, errorMessageName);
        }

        void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1)
        {
            AddError(propertyName, errorMessageName, replacement1);
        }

        void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1, object replacement2)
        {
            AddError(propertyName, errorMessageName, replacement1, replacement2);
        }

        void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1, object replacement2, object replacement3)
        {
            AddError(propertyName, errorMessageName, replacement1, replacement2, replacement3);
        }

        void IValidatableModel.NotifyErrorsChanged(string propertyName)
        {
            NotifyErrorsChanged(propertyName);
        }

        #endregion

        #region "Insert" method override

        /// <summary>
        /// Returns an empty WriteResult when the model is unchanged, unless forceWrite is set.
        /// </summary>
        public static WriteResult Insert(IDataConnection connection, IValidatableOtherCostModel validatableModel, bool forceWrite = false)
        {
            if (validatableModel.IsDirty() == false && forceWrite == false)
            {
                return new WriteResult();
            }

            var commitResult = new WriteResult();
            // If the service order activity is missing, the result is ConstraintViolation and
            // neither validation nor the insert runs.
            if (Activity.ActivityExists(connection, validatableModel.ServiceOrderCode, validatableModel.ActivityLineNumber))
            {
                CustomOtherOtherCostChanges(validatableModel);

                commitResult = Validate(connection, validatableModel);

                if (commitResult.WriteState != WriteState.NotValid)
                {
                    // Builds an OtherCost entity from the model and inserts it. The insert result
                    // replaces the validation result.
                    commitResult = UpdatableEntity.New<OtherCost>(validatableModel).Insert(connection);
                    if (commitResult.IsSuccessful)
                    {
                        // Original values are reset only after a successful insert, so a failed
                        // insert leaves the model dirty for a retry.
                        validatableModel.UpdateOriginalValues();
                    }
                }
            }
            else
            {
                commitResult.WriteState = WriteState.ConstraintViolation;
            }

            return commitResult;
        }

        /// <summary>
        /// Applies only to the Other cost type. It forces the actual frequency to 1, and when an
        /// item code is set it clears the unit cost price to null.
        /// </summary>
        private static void CustomOtherOtherCostChanges(IValidatableOtherCostModel validatableModel)
        {
            if (validatableModel.OtherCostType == CostType.Other)
            {
                validatableModel.ActualFrequency = 1;
                if (!string.IsNullOrWhiteSpace(validatableModel.ItemCode))
                {
                    validatableModel.UnitCostPrice = null;
                }
            }
        }
        #endregion

        #region "Update" method override
        /// <summary>
        /// A Complete action always continues, even when the model is unchanged and not forced.
        /// </summary>
        public static WriteResult Update(IDataConnection connection, IValidatableOtherCostModel validatableModel, OtherCost originalEntityInstance = null, UpdateAction updateAction = UpdateAction.None, bool forceWrite = false)
        {
            if (validatableModel.IsDirty() == false && forceWrite == false && updateAction != UpdateAction.Complete)
            {
                return new WriteResult();
            }

            if (updateAction == UpdateAction.Complete)
            {
                // On completion, a line estimated above zero with an actual of exactly 0 and no
                // handler gets the estimate copied into the actual. For example, an estimate of 3
                // with actual 0 becomes actual 3, with the same unit and display format. A null
                // actual does not match.
                if (validatableModel.EstimatedQuantityValue != null && validatableModel.EstimatedQuantityValue > 0
                    && validatableModel.ActualQuantityValue == 0 && validatableModel.IsEstimated && string.IsNullOrWhiteSpace(validatableModel.HandledByCode))
                {
                    validatableModel.ActualQuantityValue = validatableModel.EstimatedQuantityValue;
                    validatableModel.ActualQuantityUnitCode = validatableModel.EstimatedQuantityUnitCode;
                    validatableModel.ActualQuantityDisplayFormat = validatableModel.EstimatedQuantityDisplayFormat;
                }
            }

            // Set after the completion check, so that check still sees the previous handler. Every
            // update that gets this far takes the current engineer's id.
            validatableModel.HandledByCode = Core.App.AppCore.CompanyPreferences.ServiceEngineerId;

            CustomOtherOtherCostChanges(validatableModel);

            var commitResult = Validate(connection, validatableModel);

            if (commitResult.WriteState != WriteState.NotValid)
            {
                // The stored row is re-read by primary key. If it is gone, AffectedRowCount is
                // returned and nothing is saved.
                var originalEntity = connection.Read<OtherCost>(validatableModel.Pk);
                if (originalEntity == null)
                {
                    commitResult.WriteState = WriteState.AffectedRowCount;
                    return commitResult;
                }

                // Only dirty fields are copied onto the fresh row, so stored values the model did
                // not change stay as they are.
                originalEntity.UpdateOnlyDirty(validatableModel);
                commitResult = originalEntity.Save(connection);
                if (commitResult.IsSuccessful)
                {
                    validatableModel.UpdateOriginalValues();
                }
            }

            return commitResult;
        }
        #endregion

        #region "validate function
        /// <summary>
        /// Errors are cleared first, so the result reflects only this run. The returned state is
        /// NotValid or the default state of a new WriteResult.
        /// </summary>
        private static WriteResult Validate(IDataConnection connection, IValidatableOtherCostModel validatableModel)
        {
            var commitResult = new WriteResult();
            validatableModel.ClearErrors();

            // The length limit applies to every cost type. A 45-character description passes with
            // the feature active and fails without it.
            if (FeatureActive.Instance.IsActive("ExtendedItemDescription"))
            {
                if (validatableModel.Description != null && validatableModel.Description.Length > MAX_LONG_DESCRIPTION_LENGTH)
                {
                    validatableModel.AddError("Description", "ValidationInputOfFieldTooLong", CommonAppCore.LabelDictionary["Description"].LabelText, MAX_LONG_DESCRIPTION_LENGTH);
                }
            }
            else
            {
                if (validatableModel.Description != null && validatableModel.Description.Length > MAX_DESCRIPTION_LENGTH)
                {
                    validatableModel.AddError("Description", "ValidationInputOfFieldTooLong", CommonAppCore.LabelDictionary["Description"].LabelText, MAX_DESCRIPTION_LENGTH);
                }
            }

            if (validatableModel.OtherCostType == CostType.Other)
            {
                // An empty description is flagged only for new entities or when Description itself
                // changed, so older rows with a blank description can still be saved.
                if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty("Description"))
                {
                    if (string.IsNullOrWhiteSpace(validatableModel.Description))
                    {
                        validatableModel.AddError("Description", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["Description"].LabelText);
                    }
                }

                // The site check runs only with multi-site active, no sold-to business partner and
                // a non-blank item code.
                if (CommonAppCore.CommonCompanyPreferences.IsMultiSiteActive() && string.IsNullOrWhiteSpace(validatableModel.SoldToBusinessPartner))
                {
                    if (!string.IsNullOrWhiteSpace(validatableModel.ItemCode) && !ItemBySite.Exists(validatableModel.ItemCode, validatableModel.Site))
                    {
                        validatableModel.AddError("ItemCode", "NotAllowedToUseItemXOnInternalSOWithSiteY", validatableModel.ItemCode, validatableModel.Site);
                    }
                }

                // The refusal check runs only when the item changed or the entity is new, and only
                // when a signal code is set. A code with no matching signal passes.
                if (FeatureActive.Instance.IsActive("ItemSignals"))
                {
                    if ((validatableModel.IsDirty("ItemCode")) || validatableModel.EntityState == EntityState.New)
                    {
                        if (!string.IsNullOrEmpty(validatableModel.ItemSignalCode))
                        {
                            ItemSignal signal = ItemSignal.GetItemSignalByCode(CommonAppCore.DataConnection, validatableModel.ItemSignalCode);
                            if (signal != null && signal.UseInService == UseInService.Refuse)
                            {
                                validatableModel.AddError("ItemCode", "ItemSignalRefuse", signal.Description);
                            }
                        }
                    }
                }
            }

            // A new travel cost, or one whose travel type changed, must have a non-blank travel
            // type string.
            if (validatableModel.OtherCostType == CostType.Travel)
            {
                if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty("OtherCostTravelType"))
                {
                    if (string.IsNullOrWhiteSpace(validatableModel.OtherCostTravelTypeString))
                    {
                        validatableModel.AddError("OtherCostTravelType", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["TravelType"].LabelText);
                    }
                }
            }

            // Any error added above makes the state NotValid, and both Insert and Update then skip
            // the write.
            commitResult.WriteState = validatableModel.HasErrors ? WriteState.NotValid : commitResult.WriteState;
            return commitResult;
        }
        #endregion
    }

}
