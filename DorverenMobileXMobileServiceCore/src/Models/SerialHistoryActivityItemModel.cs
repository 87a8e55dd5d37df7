/*
 * Reads the service history of one serialized item as a flat list of order-activity rows for
 * display. The single static query joins history orders to their activities and assignments, keeps
 * rows where either the order or the activity carries the given item and serial number, and pulls
 * names and descriptions from lookup tables. Each result row becomes one instance whose properties
 * are filled by matching column names, with values kept through the inherited GetValue and
 * SetNewValue. A row has no identity of its own, so Id is blanked out.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;
using System;
using System.Collections.Generic;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class SerialHistoryActivityItemModel : Entity
    {
        /// <summary>
        /// ?1 and ?2 are numbered parameters, each used twice in the WHERE clause, so only two
        /// arguments are passed. Inner joins mean an order with no activities, or an activity with
        /// no assignment row, yields nothing. The left joins only add names and descriptions, which
        /// stay null when the lookup row is missing. Rows come back with the order planned latest
        /// first, and within one order its activities in ascending planned start.
        /// </summary>
        internal static List<SerialHistoryActivityItemModel> GetSerialActivityItems(IDataConnection connection, string itemCode, string serialNumberCode)
        {
            // The assignment subquery groups by order type, code and activity line, so each
            // activity joins at most one assignment row and is not repeated per engineer.
            // ServiceEngineerId is a bare column in that group, which SQLite takes from one of the
            // group's rows, so with several engineers on one activity only one name appears.
            string query = @"
SELECT
    HOR.Pk                          AS OrderPk
    , HAC.Pk                        AS ActivityPk
    , COALESCE(HOR.OrderType, 'unrelated')  AS OrderType
    , HOR.OrderCode
    , HOR.ItemCode                  AS OrderItemCode
    , HOR.SerialNumberCode          AS OrderSerialNumberCode
    , HOR.SoldToBusinessPartnerCode
    , HOR.ServiceTypeCode
    , HOR.ProjectCode
    , HOR.PlannedStartTime          AS OrderPlannedStartTime
    , HAC.ActivityLineNumber
    , HAC.ItemCode                  AS ActivityItemCode
    , HAC.SerialNumberCode          AS ActivitySerialNumberCode
    , HAC.Description               AS ActivityDescription
    , HAC.ActivityPlannedStartTime
    , HAC.ActivityPlannedFinishTime
    , BPR.Name                      AS SoldToBusinessPartnerName
    , STP.Description               AS ServiceTypeDescription
    , ITM.Description               AS OrderItemDescription
    , SIM.Description               AS OrderSerializedItemDescription
    , EMP.Name                      AS ServiceEngineerName
    , ITM2.Description              AS ActivityItemDescription
    , SIM2.Description              AS ActivitySerializedItemDescription
FROM SerialHistory_Order                    AS HOR

JOIN SerialHistory_Activity                 AS HAC
ON HAC.OrderCode = HOR.OrderCode
AND HAC.OrderType = HOR.OrderType

JOIN (SELECT OrderType, OrderCode, ActivityLineNumber, ServiceEngineerId FROM SerialHistory_Assignment GROUP BY OrderType, OrderCode, ActivityLineNumber) AS HAT
ON HAT.ActivityLineNumber = HAC.ActivityLineNumber
AND HAT.OrderCode = HAC.OrderCode
AND HAT.OrderType = HAC.OrderType

LEFT JOIN BusinessPartner                   AS BPR
ON BPR.BusinessPartnerCode = HOR.SoldToBusinessPartnerCode

LEFT JOIN ServiceType                       AS STP
ON STP.ServiceTypeCode = HOR.ServiceTypeCode

LEFT JOIN Item                              AS ITM
ON ITM.ItemCode = HOR.ItemCode

LEFT JOIN SerializedItem                    AS SIM
ON SIM.ItemCode = HOR.ItemCode
AND SIM.SerialNumber = HOR.SerialNumberCode

LEFT JOIN Employee                          AS EMP
ON EMP.EmployeeCode = HAT.ServiceEngineerId

LEFT JOIN Item                              AS ITM2
ON ITM2.ItemCode = HAC.ItemCode

LEFT JOIN SerializedItem                    AS SIM2
ON SIM2.ItemCode = HAC.ItemCode
AND SIM2.SerialNumber = HAC.SerialNumberCode

WHERE (HOR.ItemCode = ?1 AND HOR.SerialNumberCode = ?2)
OR (HAC.ItemCode = ?1 AND HAC.SerialNumberCode = ?2)

ORDER BY HOR.PlannedStartTime DESC, HAC.ActivityPlannedStartTime ASC

            ";
            // The column aliases in the select list match the property names below, which is how
            // each value lands in the right property; renaming either side without the other
            // leaves that property unset.
            return connection.Query<SerialHistoryActivityItemModel>(query, itemCode, serialNumberCode);
        }

        /// <summary>
        /// Rows are join projections with no Id column; the getter always returns null, the setter
        /// discards its value, and [Ignore] keeps the mapper from looking for such a column.
        /// </summary>
        [Ignore]
        public override int? Id
        {
            get { return null; }
            set { }
        }

        public string OrderPk
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string ActivityPk
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string AssignmentPk 
        { 
            get { return GetValue<string>(); }
            set { SetNewValue(value); }         
        }

        /// <summary>
        /// Receives the query's OrderType column, including the 'unrelated' value COALESCE gives
        /// when the order type is null, and stores it under the key 'OrderType', which the enum
        /// property below reads.
        /// </summary>
        [Column("OrderType")][MaxLength(15)]
        public string OrderTypeString
        {
            get { return GetValue<string>("OrderType"); }
            set { SetNewValue(value, "OrderType"); }
        }

        /// <summary>
        /// Typed view of the same stored value: reads it as the enum and, when set, writes through
        /// SetEnum under the 'OrderType' key while naming the string property too; [Ignore] keeps
        /// it out of the column mapping.
        /// </summary>
        [Ignore]
        public SerialHistoryOrderType OrderType
        {
            get { return GetEnum<SerialHistoryOrderType>(); }
            set { SetEnum("OrderType", value, "OrderTypeString"); }
        }

        public string OrderCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string OrderItemCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string OrderSerialNumberCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string SoldToBusinessPartnerCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string ServiceTypeCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string ProjectCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public DateTime? OrderPlannedStartTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetNewValue(value); }
        }

        public int ActivityLineNumber
        {
            get { return GetValue<int>(); }
            set { SetNewValue(value); }
        }

        [MaxLength(47)]
        public string ActivityItemCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }
        [MaxLength(30)]
        public string ActivitySerialNumberCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string ActivityDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public DateTime? ActivityPlannedStartTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetNewValue(value); }
        }

        public DateTime? ActivityPlannedFinishTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetNewValue(value); }
        }

        public int AssignmentLineNumber
        {
            get { return GetValue<int>(); }
            set { SetNewValue(value); }
        }

        [MaxLength(9)]
        public string ServiceEngineerId
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string SoldToBusinessPartnerName
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string ServiceTypeDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string OrderItemDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string OrderSerializedItemDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string ServiceEngineerName
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string ActivityItemDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }
               
        public string ActivitySerializedItemDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }        
    }
}
