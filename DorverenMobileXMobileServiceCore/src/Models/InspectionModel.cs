/*
 * Extends the Inspection entity with a joined read, validated insert and update, and an upload
 * submit step. Insert and Update both run AddCustomChanges to clean Text and then Validate. They
 * write only when validation did not return NotValid, and on success they call
 * UpdateOriginalValues on the model. Update re-reads the stored row by Pk and copies only the
 * dirty fields onto it before saving. Submit takes the rows picked by SubmitQuery (locally
 * changed, checked, and either not yet queued or changed after queuing), sets them to Measured,
 * clears the measured value column that does not match the measurement type, and saves them for
 * upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.Common.Interfaces;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class InspectionModel : Inspection, IValidatableInspectionModel
    {
        /// <summary>
        /// Message name passed to AddError; Validate supplies the field's label text from
        /// CommonAppCore.LabelDictionary as its replacement value.
        /// </summary>
        private const string MSG_REQUIRED = "ValidationFieldCannotBeEmpty";

        /// <summary>
        /// These explicit interface members forward to the inherited members, so Insert, Update and
        /// Validate, which only hold an IValidatableInspectionModel, read and change the same state
        /// as the base entity.
        /// </summary>
        bool IValidatableInspectionModel.IsChecked { get => IsChecked; set => IsChecked = value; }

        string IValidatableInspectionModel.HandledByCode { get => HandledByCode; set => HandledByCode = value; }
        void IValidatableModel.UpdateOriginalValues() { base.UpdateOriginalValues(); }
        DateTime? IValidatableModel.LocalChangeTime { get => LocalChangeTime; set => LocalChangeTime = value; }
        void IValidatableModel.AddError(string propertyName, string errorMessageName) { base.AddError(propertyName, errorMessageName); }
        void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1) => base.AddError(propertyName, errorMessageName, replacement1);
        void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1, object replacement2) => base.AddError(propertyName, errorMessageName, replacement1, replacement2);
        void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1, object replacement2, object replacement3) => base.AddError(propertyName, errorMessageName, replacement1, replacement2, replacement3);
        void IValidatableModel.NotifyErrorsChanged(string propertyName) { base.NotifyErrorsChanged(propertyName); }



        /// <summary>
        /// Stored under the "Type" key and mapped to the Type column of query results, which
        /// SubmitQuery takes from MTP.Type of the joined measurement type.
        /// </summary>
        [Column("Type")]
        public string TypeString { get => GetValue<string>("Type"); set => SetValue("Type", value); }

        /// <summary>
        /// Excluded from the table mapping; gives the enum view of the same "Type" value that
        /// TypeString holds, and Submit tests it to pick the value column to clear.
        /// </summary>
        [Ignore]
        public MeasuredValueType Type
        {
            get => GetEnum<MeasuredValueType>();
            set => SetEnum("Type", value, false);
        }

        /// <summary>
        /// Read fills this from MTP.Description of the joined measurement type; SubmitQuery does
        /// not select it.
        /// </summary>
        public string Description  { get => GetValue<string>(); set => SetValue("Description", value); }

        /// <summary>
        /// Read fills this from the joined Item's Description through the ItemDescription alias.
        /// </summary>
        public string ItemDescription { get => GetValue<string>(); set => SetValue("ItemDescription", value); }

        /// <summary>
        /// Returns the inspection whose InspectionGuid matches, with the two descriptions joined
        /// in, or null when no row matches.
        /// </summary>
        public static InspectionModel Read(IDataConnection connection, string inspectionGiud)
        {
            // The LEFT JOINs keep the inspection when no MeasurementType or Item row matches its
            // code; the description columns then come back null. ?1 is bound to the guid argument.
            string query =
            "SELECT" +
            "  INS.*," +
            "  MTP.Description," +
            "  ITM.Description AS ItemDescription" +
            " FROM Inspection AS INS" +
            " LEFT JOIN MeasurementType AS MTP ON MTP.MeasurementCode = INS.MeasurementCode" +
            " LEFT JOIN Item AS ITM ON ITM.ItemCode = INS.ItemCode" +
            " WHERE INS.InspectionGuid = ?1";

            return connection.Query<InspectionModel>(query, inspectionGiud).FirstOrDefault();
        }

        #region Write Methods

        /// <summary>
        /// Create new inspection with invalid character cleaning on the text and local validations.
        /// Wrapper of <see cref="UpdatableEntity"/> Insert method
        /// </summary>
        /// <param name="connection">The database connection</param>
        /// <param name="validatableModel">The inspection to insert</param>
        /// <param name="forceWrite">Flag indicating whether to write even when nothing has changed.</param>
        /// <returns>A <see cref="Dorveren.MobileX.Common.WriteResult"/> structure with indication of success or fail and eventual validation results.</returns>
        public static WriteResult Insert(IDataConnection connection, IValidatableInspectionModel validatableModel, bool forceWrite = false)
        {
            // A clean model is skipped unless forceWrite is set, returning a fresh WriteResult
            // without touching the database.
            if (!validatableModel.IsDirty() && !forceWrite)
            {
                return new WriteResult();
            }

            WriteResult finalResult = new WriteResult();

            // The parent activity, found by service order code and activity line number, must
            // exist; otherwise nothing is validated or written and NoParentRecordFound is
            // returned.
            if (Activity.ActivityExists(connection, validatableModel.ServiceOrderCode, validatableModel.ActivityLineNumber))
            {
                // Status and creation time are set before AddCustomChanges and Validate, so they
                // are part of what gets inserted.
                validatableModel.InspectionStatus = Inspection.Status.MeasuredLocal;
                validatableModel.CreationDate = DateTime.UtcNow;
                AddCustomChanges(validatableModel);

                // Validate runs after the Text cleaning, so the inserted text is the cleaned one;
                // a NotValid result is returned as is, with its errors left on the model.
                finalResult = Validate(connection, validatableModel);

                if (finalResult.WriteState != WriteState.NotValid)
                {
                    // The interface instance is wrapped as an Inspection entity for the insert.
                    finalResult = UpdatableEntity.New<Inspection>(validatableModel).Insert(connection);

                    if (finalResult.IsSuccessful)
                    {
                        // Called only after a successful insert, so a failed write leaves the
                        // model's original values as they were.
                        validatableModel.UpdateOriginalValues();
                    }
                }
            }
            else
            {
                finalResult.WriteState = WriteState.NoParentRecordFound;
            }

            return finalResult;
        }

        /// <summary>
        /// Updates an existing inspection. A clean model is skipped unless forceWrite is set or
        /// updateAction is FullOnLineWithDeleteAndMove; otherwise the model is stamped, validated
        /// and merged into a fresh read of the stored row.
        /// </summary>
        public static WriteResult Update(IDataConnection connection, IValidatableInspectionModel validatableModel, Inspection originalEntityInstance = null, UpdateAction updateAction = UpdateAction.FullOnLine, bool forceWrite = false)
        {
            if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.FullOnLineWithDeleteAndMove)
            {
                return new WriteResult();
            }

            // A missing measured time is filled with the current UTC time before Validate runs, so
            // the future-date check then sees a time no later than now.
            if (validatableModel.MeasuredTime == null)
            {
                validatableModel.MeasuredTime = DateTimeUtils.GetUtcNow();
            }

            validatableModel.InspectionStatus = Inspection.Status.MeasuredLocal;
            // Every update records the configured service engineer as the handler, overwriting any
            // HandledByCode already set on the model.
            validatableModel.HandledByCode = AppCore.CompanyPreferences.ServiceEngineerId;
            AddCustomChanges(validatableModel);
            WriteResult finalResult = Validate(connection, validatableModel);

            if (finalResult.WriteState != WriteState.NotValid)
            {
                // Reading the stored row by Pk lets the save start from the current database
                // values instead of the caller's copy.
                Inspection originalModelRead =
                    connection.Read<Inspection>(validatableModel.Pk);

                if (originalModelRead == null)
                {
                    // The row no longer exists, so nothing is saved and RecordChangedOrDeleted is
                    // returned.
                    finalResult.WriteState = WriteState.RecordChangedOrDeleted;
                }
                else
                {
                    // Only the model's dirty fields are copied onto the stored row, so columns the
                    // caller did not change keep their stored values.
                    originalModelRead.UpdateOnlyDirty(validatableModel);
                    // The three flags sit in the same positions that InstallationModel.Update
                    // fills from updateUpSyncQueue, a literal true and clearDirtyFields; here both
                    // updateUpSyncQueue and clearDirtyFields are false.
                    finalResult = originalModelRead.Save(connection, WriteAction.Update, false, true, false);

                    if (finalResult.IsSuccessful)
                    {
                        validatableModel.UpdateOriginalValues();
                    }
                }
            }

            return finalResult;
        }

        /// <summary>
        /// Strips invalid XML characters from Text when it is non-empty and the model is new or
        /// Text has changed; an unchanged Text on an existing record is left alone.
        /// </summary>
        private static void AddCustomChanges(IValidatableInspectionModel validatableModel)
        {
            if (!string.IsNullOrEmpty(validatableModel.Text))
            {
                if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(nameof(validatableModel.Text)))
                {
                    validatableModel.Text = XmlCleaning.RemoveInvalidXmlChars(validatableModel.Text);
                }
            }
        }

        /// <summary>
        /// Each field check runs only when the model is new or that field is dirty. For example, an
        /// existing inspection whose only change is Text passes even if its stored ItemCode is
        /// blank. Errors are added on the model, and the result is NotValid when HasErrors is true.
        /// </summary>
        private static WriteResult Validate(IDataConnection connection, IValidatableInspectionModel validatableModel)
        {
            WriteResult finalResult = new WriteResult();
            // ClearErrors is called with string.Empty before any check runs; the Clear*Error
            // methods below pass a single property name instead.
            validatableModel.ClearErrors(string.Empty);

            if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(nameof(validatableModel.ItemCode)))
            {
                // IsNullOrWhiteSpace rejects null, empty and blank-only codes alike, so a code of
                // "  " fails.
                if (string.IsNullOrWhiteSpace(validatableModel.ItemCode))
                {
                    validatableModel.AddError(nameof(validatableModel.ItemCode),
                             MSG_REQUIRED,
                             CommonAppCore.LabelDictionary[nameof(validatableModel.ItemCode)].LabelText);
                }
            }

            if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(nameof(validatableModel.SerialNumber)))
            {
                if (string.IsNullOrWhiteSpace(validatableModel.SerialNumber))
                {
                    validatableModel.AddError(nameof(validatableModel.SerialNumber),
                             MSG_REQUIRED,
                             CommonAppCore.LabelDictionary[nameof(validatableModel.SerialNumber)].LabelText);
                }
            }

            if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(nameof(validatableModel.MeasurementCode)))
            {
                if (string.IsNullOrWhiteSpace(validatableModel.MeasurementCode))
                {
                    // The label is looked up under "MeasurementType" rather than the property
                    // name, while the error stays keyed on MeasurementCode.
                    validatableModel.AddError(nameof(validatableModel.MeasurementCode),
                             MSG_REQUIRED,
                             CommonAppCore.LabelDictionary["MeasurementType"].LabelText);
                }
            }

            if (validatableModel.EntityState == EntityState.New || validatableModel.IsDirty(nameof(validatableModel.MeasuredTime)))
            {
                // A null MeasuredTime passes; only a time after the current UTC time fails, so a
                // value ten minutes ahead of now adds the future-date error.
                if (validatableModel.MeasuredTime != null
                    && validatableModel.MeasuredTime > DateTimeUtils.GetUtcNow())
                {
                    validatableModel.AddError(nameof(validatableModel.MeasuredTime),
                             "InspectionMeasuredOnFutureDateNotAllowed",
                             CommonAppCore.LabelDictionary["MeasuredOn"].LabelText);
                }
            }

            // Without errors, the default WriteState of the new result is kept.
            finalResult.WriteState = validatableModel.HasErrors ? WriteState.NotValid : finalResult.WriteState;

            return finalResult;
        }

        /// <summary>
        /// This will query all inspection that need to be uploaded and mark them as submitted so they can be included in the
        /// next call and will be uploaded
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="entity"></param>
        public static void Submit(IDataConnection connection, object entity = null)
        {
            // Each row returned by SubmitQuery is marked Measured and saved with its own write
            // action.
            var submitted = SubmitQuery(connection, entity);
            foreach (InspectionModel model in submitted)
            {
                // A deleted row that was never queued is sent as a delete, a new one never queued
                // as an insert; every other row (LN's, or one queued before) as an update.
                WriteAction writeAction = model.State == UpdatableEntityState.Deleted && !model.UpSyncQueueId.HasValue
                    ? WriteAction.Delete : model.State == UpdatableEntityState.New && !model.UpSyncQueueId.HasValue ? WriteAction.Insert : WriteAction.Update;
                // Measured replaces the MeasuredLocal status that Insert and Update set, marking
                // the row as submitted.
                model.InspectionStatus = Inspection.Status.Measured;

                // Only the value column that matches the measurement type is kept: an Alphanumeric
                // type resets MeasuredValueNumeric, and any other type value resets
                // MeasuredValueAlphaNumeric.
                if (model.Type == MeasuredValueType.Alphanumeric)
                {
                    model.ResetFields("MeasuredValueNumeric");
                }
                else
                {
                    model.ResetFields("MeasuredValueAlphaNumeric");
                }

                // The flags are in the positions InstallationModel.Update uses: true for the
                // UpSyncQueue update, then false, then true for clearing dirty fields.
                model.Save(connection, writeAction, true, false, true);
            }

            // EntitySubmitted is published once per call, and only when at least one row was
            // saved; PublishAsync is not awaited.
            if (submitted.Count > 0)
            {
                CommonAppCore.EventBus.PublishAsync(new EntitySubmitted(nameof(Inspection)));
            }
        }

        /// <summary>
        /// Query if there is anything to submit
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static bool SubmitExists(IDataConnection connection)
        {
            // Runs SubmitQuery with LIMIT 1, so at most one row is loaded just to test whether any
            // exist.
            return SubmitQuery(connection, null, true).FirstOrDefault() != null;
        }

        private static List<InspectionModel> SubmitQuery(IDataConnection connection, object entity = null, bool oneRecord = false)
        {
            // A row qualifies when LocalChangeTime is set, IsChecked is non-zero (NULL counts as
            // 0), and it is either not queued or its queue entry is older than its last local
            // change. For example, a row queued at 10:00 and changed at 10:05 is picked, while one
            // changed at 09:55 is not. A row whose UpSyncQueueId points to no queue entry fails
            // both branches and is skipped.
            string queryCondition =
                "SELECT INS.*, MTP.Type" +
                " FROM Inspection AS INS" +
                " LEFT JOIN MeasurementType AS MTP ON MTP.MeasurementCode = INS.MeasurementCode" +
                " LEFT JOIN UpSyncQueue AS USQ ON INS.UpSyncQueueId = USQ.Id" +
                " WHERE INS.LocalChangeTime IS NOT NULL" +
                "   AND (INS.UpSyncQueueId IS NULL" +
                "     OR (USQ.Id IS NOT NULL" +
                "      AND USQ.LocalChangeTime < INS.LocalChangeTime))" +
                "   AND COALESCE(INS.IsChecked,0) > 0";

            if (oneRecord)
            {
                queryCondition += " LIMIT 1 ";
            }

            return connection.Query<InspectionModel>(queryCondition);
        }

        #endregion

        /// <summary>
        /// Clears only the MeasurementCode errors, which is the key Validate uses for the
        /// measurement type check.
        /// </summary>
        public void ClearMeasurementTypeError()
        {
            ClearErrors(nameof(InspectionModel.MeasurementCode));
        }

        /// <summary>
        /// Clears only the SerialNumber errors added by Validate.
        /// </summary>
        public void ClearSerialNumberError()
        {
            ClearErrors(nameof(InspectionModel.SerialNumber));
        }

        /// <summary>
        /// Clears only the ItemCode errors added by Validate.
        /// </summary>
        public void ClearItemError()
        {
            ClearErrors(nameof(InspectionModel.ItemCode));
        }

    }
}
