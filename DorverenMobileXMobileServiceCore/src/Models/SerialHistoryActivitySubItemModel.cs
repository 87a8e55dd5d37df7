/*
 * Collects every detail row recorded under the service activities of one serialized item: material
 * costs, labor costs, inspections, other costs when the SerialHistoryOtherCost feature is active,
 * and notes. Each kind is read by its own query, but all share one join template tying the row to
 * its activity and order, and one WHERE clause matching the item and serial number on either of
 * them. Every query adds the activity's Pk and a SerialHistorySubItemType literal, so rows can be
 * attached to activities and told apart by kind. The class extends the material cost entity and
 * adds the labor, inspection, other cost and note columns, so one type holds all five row shapes.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;
using System;
using System.Collections.Generic;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class SerialHistoryActivitySubItemModel : SerialHistory_MaterialCost
    {
        /// <summary>
        /// Runs the queries one after another and appends their results, so the list holds material
        /// costs first, then labor, inspections, other costs and notes; nothing is merged or
        /// de-duplicated across them, and an item with no history gives an empty list. Only the
        /// note query has an ORDER BY, so the other groups come back in whatever order SQLite
        /// returns them.
        /// </summary>
        internal static List<SerialHistoryActivitySubItemModel> GetSerialActivitySubItems(IDataConnection connection, string itemCode, string serialNumberCode)
        {
            List<SerialHistoryActivitySubItemModel> list = new List<SerialHistoryActivitySubItemModel>();

            // {0} is replaced by each query's own table alias; for example formatting with "HLC"
            // gives HAC.ActivityLineNumber = HLC.ActivityLineNumber AND HAC.OrderCode =
            // HLC.OrderCode and so on. These are inner joins, so a detail row whose activity or
            // order is absent from history is not returned.
            string joinActivityAndOrder = @" JOIN SerialHistory_Activity AS HAC ON HAC.ActivityLineNumber = {0}.ActivityLineNumber AND HAC.OrderCode = {0}.OrderCode AND HAC.OrderType = {0}.OrderType
JOIN SerialHistory_Order AS HOR ON HOR.OrderCode = HAC.OrderCode AND HOR.OrderType = HAC.OrderType";

            // Matches when either the order or the activity carries the item and serial number; ?1
            // and ?2 are numbered, so both are bound from the two arguments passed to Query. It
            // begins with WHERE, which the extra AND conditions in the other cost and note queries
            // rely on, since they are written right after it.
            string whereClause = @" WHERE ((HOR.ItemCode = ?1 AND HOR.SerialNumberCode = ?2) OR (HAC.ItemCode = ?1 AND HAC.SerialNumberCode = ?2))";

            // material costs are tagged with the source group they belong to
            string materialCostQuery = @"
SELECT GSL.SourceGroup AS SourceGroup, HMC.Pk, HMC.OrderType, HMC.ManuallyRetrieved, HMC.OrderCode, HMC.ActivityLineNumber, HMC.MaterialCostLineNumber, HMC.SourceCode, HMC.ItemCode, HMC.SerialNumberCode, HMC.ActualQuantityValue, HMC.ActualQuantityUnitCode, HMC.ActualQuantityDisplayFormat, HMC.Pk AS SubItemPk, HAC.Pk AS ActivityPk, '{11}' AS SerialHistorySubItemType, ITM.Description AS ItemDescription, SIM.Description AS SerializedItemDescription
FROM SerialHistory_MaterialCost AS HMC
JOIN (  SELECT 0 AS GroupOrder, '{0}' AS SourceGroup, Pk FROM SerialHistory_MaterialCost WHERE SourceCode IN ('{4}', '{5}', '{6}') 
        UNION SELECT 1 AS GroupOrder, '{1}' AS SourceGroup, Pk FROM SerialHistory_MaterialCost WHERE SourceCode IN ('{7}', '{8}') 
        UNION SELECT 2 AS GroupOrder, '{2}' AS SourceGroup, Pk FROM SerialHistory_MaterialCost WHERE SourceCode IN ('{9}') 
        UNION SELECT 3 AS GroupOrder, '{3}' AS SourceGroup, Pk FROM SerialHistory_MaterialCost WHERE SourceCode IN ('{10}') 
        ) AS GSL ON GSL.Pk = HMC.Pk
{12}
LEFT JOIN Item AS ITM ON HMC.ItemCode = ITM.ItemCode
LEFT JOIN SerializedItem AS SIM ON HMC.Pk = SIM.Pk
{13}";

            // Placeholders are numbered to match the trailing comments. Since every template goes
            // through string.Format, any literal brace added to this or the other queries must be
            // doubled. The enum strings from Utils.EnumToLnString are written into the SQL as
            // quoted literals, while item and serial number stay bound parameters.
            materialCostQuery = string.Format(materialCostQuery,
                                    Utils.EnumToLnString(MaterialCostSourceGroup.Used), // 0
                                    Utils.EnumToLnString(MaterialCostSourceGroup.Returned), // 1
                                    Utils.EnumToLnString(MaterialCostSourceGroup.Scrapped), // 2
                                    Utils.EnumToLnString(MaterialCostSourceGroup.Ordered), // 3
                                    Utils.EnumToLnString(MaterialCostSource.FromCar), // 4
                                    Utils.EnumToLnString(MaterialCostSource.OnLocation), // 5
                                    Utils.EnumToLnString(MaterialCostSource.LocalPurchase), // 6
                                    Utils.EnumToLnString(MaterialCostSource.ReturnByCar), // 7
                                    Utils.EnumToLnString(MaterialCostSource.ReturnFromLocation), // 8
                                    Utils.EnumToLnString(MaterialCostSource.ToScrap), // 9
                                    Utils.EnumToLnString(MaterialCostSource.OnOrder), // 10
                                    Utils.EnumToLnString(SerialHistorySubItemType.MaterialCost), //11
                                    string.Format(joinActivityAndOrder, "HMC"), // 12
                                    whereClause); // 13

            List<SerialHistoryActivitySubItemModel> materialCosts =  connection.Query<SerialHistoryActivitySubItemModel>(materialCostQuery, itemCode, serialNumberCode);                    

            list.AddRange(materialCosts);


            // get labor costs
            string laborCostQuery = @"
SELECT HLC.*, HAC.Pk AS ActivityPk, HLC.Pk AS SubItemPk, '{0}' AS SerialHistorySubItemType, STK.Description AS ServiceTaskDescription
FROM SerialHistory_LaborCost AS HLC
{1}
LEFT JOIN ServiceTask AS STK ON STK.ServiceTaskCode = HLC.ServiceTaskCode
{2}
";

            // Argument 0 tags the rows as LaborCost, 1 is the join template bound to the HLC
            // alias, 2 is the shared WHERE. HLC.* supplies the labor columns by name, and
            // ServiceTaskDescription stays null when the task code has no ServiceTask row.
            laborCostQuery = string.Format(laborCostQuery, Utils.EnumToLnString(SerialHistorySubItemType.LaborCost), string.Format(joinActivityAndOrder, "HLC"), whereClause);                      

            List<SerialHistoryActivitySubItemModel> laborCosts = connection.Query<SerialHistoryActivitySubItemModel>(laborCostQuery, itemCode, serialNumberCode);

            list.AddRange(laborCosts);

            // get inspections
            string inspectionQuery = @"
SELECT HIN.*, HAC.Pk AS ActivityPk, HIN.Pk AS SubItemPk, '{0}' AS SerialHistorySubItemType, MTP.Description AS MeasurementTypeDescription, MTP.UnitCode AS MeasurementTypeUnitCode, MTP.Type AS MeasurementValueType, MVL.Description AS MeasurementValueDescription, MPN.Description AS MeasurementPositionDescription, EMP.Name AS EmployeeName
FROM SerialHistory_Inspection AS HIN
{1}
LEFT JOIN MeasurementType AS MTP ON MTP.MeasurementCode = HIN.MeasurementCode
LEFT JOIN MeasurementPosition AS MPN ON MPN.PositionCode = HIN.PositionCode
LEFT JOIN Employee AS EMP ON EMP.EmployeeCode = HIN.HandledByCode
LEFT JOIN MeasurementValue AS MVL ON MVL.MeasurementCode = HIN.MeasurementCode AND MVL.Value = HIN.MeasuredValueAlphaNumeric
{2}
";

            // The left joins add measurement type, position, value and employee descriptions, each
            // null when nothing matches. The value description is matched on the measurement code
            // together with MeasuredValueAlphaNumeric, so a reading with a null alphanumeric value
            // gets no value description.
            inspectionQuery = string.Format(inspectionQuery, Utils.EnumToLnString(SerialHistorySubItemType.Inspection), string.Format(joinActivityAndOrder, "HIN"), whereClause);

            List<SerialHistoryActivitySubItemModel> inspections = connection.Query<SerialHistoryActivitySubItemModel>(inspectionQuery, itemCode, serialNumberCode);

            list.AddRange(inspections);

            // get other costs, if the option is active
            if (FeatureActive.Instance.IsActive("SerialHistoryOtherCost"))
            {
                // The shared WHERE follows the serialized item join, so the AND conditions after
                // it extend it: only Other and Tool costs with ActualQuantityValue above zero are
                // kept, and Travel costs are excluded. For example a Tool cost with quantity 2 is
                // returned, one with quantity 0 is not. OtherCostType and OtherCostTravelType are
                // aliased to the string property names so the mapper fills them, and those
                // properties store under the original keys read by the enum properties.
                string otherCostQuery = @"
SELECT HOC.*, HOC.OtherCostType AS OtherCostTypeString, 
HOC.OtherCostTravelType AS OtherCostTravelTypeString, 
HAC.Pk AS ActivityPk, 
HOC.Pk AS SubItemPk, 
'{0}' AS SerialHistorySubItemType, 
ITM.Description AS ItemDescription, 
ITM.ImageStandardUUId AS ItemImageStandardUUId, 
SIM.Description AS SerializedItemDescription, 
SIM.ImageStandardUUId AS SerializedItemImageStandardUUId
FROM SerialHistory_OtherCost AS HOC
{1}
LEFT JOIN Item AS ITM ON HOC.ItemCode = ITM.ItemCode
LEFT JOIN SerializedItem AS SIM ON HOC.ItemCode = SIM.ItemCode AND HOC.SerialNumberCode = SIM.SerialNumber {2}
AND (
        (HOC.OtherCostType = '{3}' AND HOC.ActualQuantityValue > 0) OR 
        (HOC.OtherCostType = '{4}' AND HOC.ActualQuantityValue > 0) 
    )
AND HOC.OtherCostType <> '{5}'
";
                // Arguments 3 and 4 are the cost types kept by the filter, argument 5 the one
                // excluded.
                otherCostQuery = string.Format(otherCostQuery,
                                        Utils.EnumToLnString(SerialHistorySubItemType.OtherCost),
                                        string.Format(joinActivityAndOrder, "HOC"),
                                        whereClause,
                                        Utils.EnumToLnString(OtherCost.CostType.Other),
                                        Utils.EnumToLnString(OtherCost.CostType.Tool),
                                        Utils.EnumToLnString(OtherCost.CostType.Travel));

                List<SerialHistoryActivitySubItemModel> otherCosts = connection.Query<SerialHistoryActivitySubItemModel>(otherCostQuery, itemCode, serialNumberCode);
                list.AddRange(otherCosts);
            }

            // get notes, other than diagnosis notes
            string noteQuery = @"
SELECT HNT.*, HAC.Pk AS ActivityPk, HNT.Pk AS SubItemPk, '{0}' AS SerialHistorySubItemType
FROM SerialHistory_Note AS HNT
{1}
{2}
AND HNT.BusinessObjectDetailReference <> 'diagnosis'
ORDER BY HNT.LastModificationDate DESC";

            // The extra AND follows the shared WHERE; notes whose BusinessObjectDetailReference is
            // NULL are also left out, because NULL <> 'diagnosis' is not true in SQL. Notes are
            // the only group sorted, most recently modified first.
            noteQuery = string.Format(noteQuery, Utils.EnumToLnString(SerialHistorySubItemType.Notes), string.Format(joinActivityAndOrder, "HNT"), whereClause);

            List<SerialHistoryActivitySubItemModel> notes = connection.Query<SerialHistoryActivitySubItemModel>(noteQuery, itemCode, serialNumberCode);

            list.AddRange(notes);

            return list;
            
        }

        /// <summary>
        /// Each query aliases its own table's Pk as SubItemPk, so this holds the detail row's key
        /// whatever its kind, next to ActivityPk for the owning activity.
        /// </summary>
        public string SubItemPk
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string ActivityPk
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }


        /// <summary>
        /// Filled from the literal each query selects AS SerialHistorySubItemType and stored under
        /// that key, which the enum property below reads.
        /// </summary>
        [Column("SerialHistorySubItemType")]
        public string SerialHistorySubItemTypeString
        {
            get { return GetValue<string>("SerialHistorySubItemType"); }
            set { SetValue("SerialHistorySubItemType", value); }
        }

        [Ignore]
        public SerialHistorySubItemType SerialHistorySubItemType
        {
            get { return GetEnum<SerialHistorySubItemType>(); }
            set { SetEnum("SerialHistorySubItemType", value, "SerialHistorySubItemTypeString"); }
        }

        public string ItemDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string SerializedItemDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }


        public int LaborLineNumber
        {
            get { return GetValue<int>(); }
            set { SetNewValue(value); }
        }

        public string ServiceTaskCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        /// <summary>
        /// Stores its value under the key 'AssignmentDuration' rather than under its own name, so
        /// reads and writes both go through that key.
        /// </summary>
        public TimeSpan ActualDuration
        {
            get { return GetValue<TimeSpan>("AssignmentDuration"); }
            set { SetValue("AssignmentDuration", value); }
        }

        public string ServiceTaskDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }


        public string InspectionGuid
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string MeasurementCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string PositionCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public DateTime? MeasuredTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetNewValue(value); }
        }

        public Double? MeasuredValueNumeric
        {
            get { return GetValue<Double?>(); }
            set { SetNewValue(value); }
        }

        public int? MeasuredValueAlphaNumeric
        {
            get { return GetValue<int?>(); }
            set { SetNewValue(value); }
        }

        public string HandledByCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }
        
        public string MeasurementTypeDescription
        {
            get { return GetValue<string>();}
            set { SetNewValue(value); }
        }

        public string MeasurementPositionDescription
        {
            get { return GetValue<string>();}
            set { SetNewValue(value); }
        }

        public string MeasurementTypeUnitCode
        {
            get { return GetValue<string>();}
            set { SetNewValue(value); }
        }

        /// <summary>
        /// Filled from MTP.Type, which the inspection query aliases as MeasurementValueType; other
        /// row kinds, and inspections with no matching MeasurementType row, leave it null.
        /// </summary>
        [Column("MeasurementValueType")]
        public string MeasurementValueTypeString
        {
            get { return GetValue<string>("MeasurementValueType");}
            set { SetValue("MeasurementValueType", value, "MeasurementValueTypeString"); }
        }

        [Ignore]
        public MeasuredValueType MeasurementValueType
        {
            get { return GetEnum<MeasuredValueType>(); }
            set { SetEnum("MeasurementValueType", value, "MeasurementValueTypeString"); }
        }

        public string MeasurementValueDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string EmployeeName
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public int OtherCostLineNumber
        {
            get { return GetValue<int>(); }
            set { SetValue("OtherCostLineNumber", value); }
        }

        public string OtherCostTypeString
        {
            get { return GetValue<string>("OtherCostType"); }
            set { SetValue("OtherCostType", value); }
        }

        [Ignore]
        public OtherCost.CostType OtherCostType
        {
            get { return GetEnum<OtherCost.CostType>(); }
            set { SetEnum("OtherCostType", value, false); }
        }

        public string OtherCostTravelTypeString
        {
            get { return GetValue<string>("OtherCostTravelType"); }
            set { SetValue("OtherCostTravelType", value); }
        }

        [Ignore]
        public OtherCost.TravelType OtherCostTravelType
        {
            get { return GetEnum<OtherCost.TravelType>(); }
            set { SetEnum("OtherCostTravelType", value, false); }
        }

        public string Description
        {
            get { return GetValue<string>(); }
            set { SetValue("Description", value); }
        }

        public int? ActualFrequency
        {
            get { return GetValue<int?>(); }
            set { SetValue("ActualFrequency", value); }
        }

        public int NoteLineNumber
        {
            get { return GetValue<int>(); }
            set { SetNewValue(value); }
        }

        public string CreatedByCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string CreatedByName
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public DateTime? CreationDate
        {
            get { return GetValue<DateTime?>(); }
            set { SetNewValue(value); }
        }

        public string LastModifiedByCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string LastModifiedByName
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public DateTime? LastModificationDate
        {
            get { return GetValue<DateTime?>(); }
            set { SetNewValue(value); }
        }

        public string Subject
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string Text
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public bool IsExternalNote
        {
            get { return GetValue<bool>(); }
            set { SetNewValue(value); }
        }
    }
}
