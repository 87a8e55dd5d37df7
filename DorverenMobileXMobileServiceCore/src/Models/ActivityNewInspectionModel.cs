/*
 * Creates, reads and saves inspection records tied to one assignment's activity. New builds a
 * fresh record keyed on the assignment's service order code and activity line number, and
 * pre-fills the item and serial number from the assignment. Read loads an existing record together
 * with its service order's sold-to business partner. Insert and Update write through the shared
 * data connection, and the static helpers look up measurement type details by code.
 */
using System;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class ActivityNewInspectionModel : InspectionModel
    {
        private AssignmentModel _assignment;

        public void Initialize(AssignmentModel assignment)
        {
            _assignment = assignment;
        }

        /// <summary>
        /// The three static helpers forward the code to the MeasurementType entity using the shared
        /// data connection.
        /// </summary>
        public static string GetInstructionText(string measurementTypeCode)
        {
            return Dorveren.MobileX.MobileService.Core.Entities.MeasurementType.GetInstructionText(CommonAppCore.DataConnection, measurementTypeCode);
        }

        public static MeasuredValueType GetMeasuredValueType(string measurementTypeCode)
        {
            return Dorveren.MobileX.MobileService.Core.Entities.MeasurementType.GetMeasuredValueType(CommonAppCore.DataConnection, measurementTypeCode);
        }

        public static Dorveren.MobileX.MobileService.Core.Entities.MeasurementType GetMeasurementType(string measurementTypeCode)
        {
            return Dorveren.MobileX.MobileService.Core.Entities.MeasurementType.GetMeasurementType(CommonAppCore.DataConnection, measurementTypeCode);
        }

        public string SoldToBusinessPartner
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue("SoldToBusinessPartner", value);
            }
        }

        /// <summary>
        /// Reads and writes the same MeasuredTime value that New sets in UTC, going through the
        /// display and UTC helpers.
        /// </summary>
        public DateTime? MeasuredDisplayDateTime
        {
            get
            {
                return GetDisplayDateTime("MeasuredTime");
            }
            set
            {
                SetUtcDateTime("MeasuredTime", value);
            }
        }

        /// <summary>
        /// The new record gets a fresh local GUID key, the next sort line number for this service
        /// order and activity line, status Free and the current UTC time. Item, serial and
        /// measurement start cleared before the checks below.
        /// </summary>
        public static ActivityNewInspectionModel New(AssignmentModel assignment)
        {
            ActivityNewInspectionModel activityNewInspectionModel = Model.New<ActivityNewInspectionModel>(m =>
            {
                m.Initialize(assignment);
                m.ServiceOrderCode = assignment.ServiceOrderCode;
                m.ActivityLineNumber = assignment.ActivityLineNumber;
                m.InspectionGuid = AutoLogicalKeyTranslation.GetNewLocalGuidKey(CommonAppCore.DataConnection);
                m.SortLineNumber = Inspection.GetNewSortLineNumber(CommonAppCore.DataConnection, assignment.ServiceOrderCode, assignment.ActivityLineNumber);
                m.InspectionStatus = Inspection.Status.Free;
                m.ItemCode = null;
                m.SerialNumber = null;
                m.MeasurementCode = null;
                m.MeasuredTime = DateTime.UtcNow;
                m.IsAllowedToChange = true;
            });

            // Stays null when the service order is not found, through the null-conditional
            // operator.
            activityNewInspectionModel.SoldToBusinessPartner = ServiceOrder.GetServiceOrder(CommonAppCore.DataConnection, assignment.ServiceOrderCode)?.SoldToBusinessPartner;

            // ItemCode is filled only when the assignment item is non-blank, exists, is a service
            // item and has serialized items; otherwise it stays null.
            if (!string.IsNullOrWhiteSpace(assignment.Item))
            {
                Item item = Item.GetItemByCode(assignment.Item);
                if (item != null && item.IsServiceItem)
                {
                    if (SerializedItem.SerializedItemsExist(CommonAppCore.DataConnection, assignment.Item))
                    {
                        activityNewInspectionModel.ItemCode = assignment.Item;
                    }
                }
            }

            // The serial number is copied regardless of the item checks, so a record may carry a
            // serial number with a null ItemCode.
            if (!string.IsNullOrEmpty(assignment.SerialNumber))
            {
                activityNewInspectionModel.SerialNumber = assignment.SerialNumber;
            }

            return activityNewInspectionModel;
        }

        public static ActivityNewInspectionModel Read(IPrimaryKey primaryKey)
        {
            // The inner join drops an inspection whose service order row is missing, so Read then
            // returns null, as it does for an unknown Pk.
            string selectSql = "SELECT INS.*, SOR.SoldToBusinessPartner FROM Inspection AS INS JOIN ServiceOrder AS SOR ON SOR.ServiceOrderCode = INS.ServiceOrderCode WHERE INS.Pk = ?";
            return CommonAppCore.DataConnection.Query<ActivityNewInspectionModel>(selectSql, primaryKey.Pk).FirstOrDefault();
        }

        /// <summary>
        /// Set values in model object then call Insert method 
        /// to save Inspection data to the database.
        /// </summary>
        public WriteResult Insert()
        {
            return Insert(CommonAppCore.DataConnection, this, false);
        }

        /// <summary>
        /// Set values in model object then call Update method 
        /// to save Inspection data to the database.
        /// </summary>
        public WriteResult Update()
        {
            // IsChecked is cleared before every update is written.
            IsChecked = false;
            return Update(CommonAppCore.DataConnection, this, null, default(UpdateAction), false);
        }
    }
}
