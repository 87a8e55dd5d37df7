using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// One row of the timesheet list: an hours entry with the descriptions of its task and labor
    /// type, the overtime code of the labor type and whether a lock is held on it.
    /// </summary>
    public class HoursListItemModel : HoursModel
    {
        public string GeneralTaskDescription
        {
            get { return GetValue<string>(nameof(GeneralTaskDescription)); }
            set { SetValue(nameof(GeneralTaskDescription), value); }
        }

        public string ServiceTaskDescription
        {
            get { return GetValue<string>(nameof(ServiceTaskDescription)); }
            set { SetValue(nameof(ServiceTaskDescription), value); }
        }

        public string LaborTypeDescription
        {
            get { return GetValue<string>(nameof(LaborTypeDescription)); }
            set { SetValue(nameof(LaborTypeDescription), value); }
        }

        /// <summary>
        /// Both the string and the enum use the "OvertimeCode" slot, as on LaborType.
        /// </summary>
        [Column("OvertimeCode")]
        public string OvertimeCodeString
        {
            get { return GetValue<string>(nameof(OvertimeCode)); }
            set { SetValue(nameof(OvertimeCode), value, nameof(OvertimeCodeString)); }
        }

        [Ignore]
        public LaborTypeOvertime OvertimeCode
        {
            get { return GetEnum<LaborTypeOvertime>(nameof(OvertimeCode)); }
            set { SetEnum(nameof(OvertimeCode), value, nameof(OvertimeCodeString)); }
        }

        public static HoursListItemModel GetSortedHoursItem(string employeeCode, string hoursPk)
        {
            return ReadHoursItems("HRS.Employee = ?1 AND HRS.Pk = ?2", employeeCode, hoursPk).FirstOrDefault();
        }

        /// <summary>
        /// The entries of the employee that start within the period (UTC bounds, both included),
        /// sorted by start time so that the list can be grouped by day.
        /// </summary>
        public static List<HoursListItemModel> GetSortedHoursItems(string employeeCode, DateTime periodStart, DateTime periodEnd)
        {
            return ReadHoursItems("HRS.Employee = ?1 AND HRS.StartTime >= ?2 AND HRS.StartTime <= ?3", employeeCode, periodStart, periodEnd);
        }

        private static List<HoursListItemModel> ReadHoursItems(string whereClause, params object[] args)
        {
            string query = "SELECT HRS.*, GTK.Description AS GeneralTaskDescription, STK.Description AS ServiceTaskDescription, " +
                           "LTP.Description AS LaborTypeDescription, LTP.OvertimeCode, " +
                           "CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock " +
                           "FROM Hours AS HRS " +
                           "LEFT JOIN GeneralTask AS GTK ON GTK.GeneralTaskCode = HRS.GeneralTaskCode " +
                           "LEFT JOIN ServiceTask AS STK ON STK.ServiceTaskCode = HRS.ServiceTaskCode " +
                           "LEFT JOIN LaborType AS LTP ON LTP.LaborTypeCode = HRS.LaborTypeCode " +
                           "LEFT JOIN LockIndicator AS LIR ON LIR.ObjectType = 'Hours' AND LIR.ObjectPk = HRS.Pk " +
                           "WHERE " + whereClause + " ORDER BY HRS.StartTime, HRS.HoursLineNumber";
            return CommonAppCore.DataConnection.Query<HoursListItemModel>(query, args);
        }
    }
}
