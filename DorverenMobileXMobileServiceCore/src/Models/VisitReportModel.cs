using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using SQLite;

using OtherCost = Dorveren.MobileX.MobileService.Core.Entities.OtherCost;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Dorveren.MobileX.MobileService.Core.BusinessRules;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Model class containing the visit report data
	/// </summary>
	public class VisitReportModel : MaterialCostModel, IValidatableMaterialCostModel
    {
        #region Properties
        /// <summary>
        /// Grand totals
        /// </summary>
        private Dictionary<string, LnAmount> _amountGrandTotals;
        /// <summary>
        /// The currency code used for this report
        /// </summary>
        private string _salesCurrencyCode;
        /// <summary>
        /// The currency formatting used for this report
        /// </summary>
        public string _salesCurrencyDisplayFormat;
        /// <summary>
        /// All the labels for this model
        /// </summary>
        private LabelDictionary _labelDictionary;
        /// <summary>
        /// All the activities and their associated service orders and assignments
        /// </summary>
        private List<VisitReportActivity> _visitReportActivities;

	    /// <summary>
	    /// One activity of the visit, built by Initialize from one or more assignment rows that
	    /// share an ActivityPk. Its ServiceOrderCode and ActivityLineNumber are the keys the travel
	    /// time query binds. Its assignments supply the engineer filter that every per-activity
	    /// query in this model splices into its SQL.
	    /// </summary>
	    public class VisitReportActivity
        {
            /// <summary>
            /// The pk of the activity
            /// </summary>
            public string ActivityPk;

            /// <summary>
            /// The service order of the activity
            /// </summary>
            public string ServiceOrderCode;

            /// <summary>
            /// The assignment count sequence of the activity
            /// </summary>
            public int ActivityLineNumber;

            /// <summary>
            /// All the assignments of the activity
            /// </summary>
            public List<VisitReportAssignment> VisitReportAssignments = new List<VisitReportAssignment>();

            /// <summary>
            /// Gets the first assigment for the activity
            /// </summary>
            /// <returns></returns>
            public VisitReportAssignment GetFirstAssignment()
            {
                // Starting from null means an activity with an empty assignment list returns null.
                // Any caller that reads a member of the result then needs at least one assignment.
                VisitReportAssignment firstAssignment = null;

                foreach (VisitReportAssignment assignment in VisitReportAssignments)
                {
                    // Keeps the assignment with the lowest AssignmentLineNumber. Because the
                    // comparison is strict, a tie keeps the earlier list entry. Example: line
                    // numbers 3, 1, 1 in list order select the second entry.
                    if (firstAssignment == null || firstAssignment.AssignmentLineNumber > assignment.AssignmentLineNumber)
                    {
                        firstAssignment = assignment;
                    }
                }

                return firstAssignment;
            }

            /// <summary>
            /// Creates a snippet of SQL that can be used in a query. Limits the data to the service engineers of the assignments
            /// </summary>
            /// <param name="serviceEngineerField">
            /// The name of the field holding the service engineer information used to check the
            /// service engineers against
            /// </param>
            public string GetServiceEngineersSqlString(string serviceEngineerField)
            {
                // With no assignments the loop never runs and the method returns null rather than
                // an empty fragment.
                string serviceEngineerQueryString = null;

                // Count() here is the LINQ extension over the list, so it gives the same number as
                // the list's Count property.
                for (int i = 0; i < VisitReportAssignments.Count(); i++)
                {
                    if (i == 0)
                    {
                        // The first engineer opens the parenthesis. Doubling every single quote
                        // keeps an id such as O'Neil inside the SQL string literal, as 'O''Neil'.
                        // A null id makes the ?. chain produce null, which concatenates as nothing
                        // and yields a comparison against ''.
                        serviceEngineerQueryString = " (" + serviceEngineerField + " = '" + VisitReportAssignments[i].ServiceEngineerId?.Replace("'", "''") + "'";
                    }
                    else
                    {
                        // Every later engineer is appended as an OR alternative on the same field,
                        // so a row matches when it belongs to any engineer of the activity.
                        serviceEngineerQueryString += " OR " + serviceEngineerField + " = '" + VisitReportAssignments[i].ServiceEngineerId?.Replace("'", "''") +
                                                      "'";
                    }

                    // The closing parenthesis is appended after the last element. With a single
                    // assignment both this branch and the i == 0 branch run in the same pass.
                    // Example: engineers A and B on field X give " (X = 'A' OR X = 'B')".
                    if (i == VisitReportAssignments.Count() -1)
                    {
                        serviceEngineerQueryString += ")";
                    }
                }

                // The fragment starts with a space and is concatenated straight into the
                // surrounding query, so callers only add the keyword before it, e.g. "AND" +
                // fragment.
                return serviceEngineerQueryString;
            }

            /// <summary>
            /// One assignment row of the activity. Its line number decides which assignment
            /// GetFirstAssignment returns, and its engineer id feeds the SQL engineer filter.
            /// </summary>
            public class VisitReportAssignment
            {
                /// <summary>
                /// The pk of the assignment that is linked to the activity
                /// </summary>
                public string AssignmentPk;

                /// <summary>
                /// The assignment count sequence linked to the activity
                /// </summary>
                public int AssignmentLineNumber;

                /// <summary>
                /// The current service engineer that is assigned to this assignment
                /// </summary>
                public string ServiceEngineerId;
            }
		}
        #endregion

        #region Methods

        /// <summary>
        /// Sets up the base activity and assignment structure for this report
        /// </summary>
        /// <param name="visitReportAssignments">The assignments to be processed</param>
        /// <param name="languageCode">The current language code of the user</param>
        public void Initialize(List<VisitReportListItemModel> visitReportAssignments, string languageCode)
        {
            // Both collections are replaced, so a second call discards the totals and activities
            // of the previous report. AddToTotal reads _amountGrandTotals, so this must run before
            // any cost or activity method that receives a documentFields dictionary.
            _amountGrandTotals = new Dictionary<string, LnAmount>();
            _visitReportActivities = new List<VisitReportActivity>();

            // Each input item is one assignment. Items with the same ActivityPk are merged under
            // one VisitReportActivity, and the order of first appearance becomes the order in
            // which every Get method walks the activities.
            foreach (VisitReportListItemModel activity in visitReportAssignments)
            {
                // filter out duplicates
                var visitReportActivity = _visitReportActivities.Where(x => x.ActivityPk == activity.ActivityPk).FirstOrDefault();

                // Only the first item for an activity sets ServiceOrderCode and
                // ActivityLineNumber. Later items with the same pk do not change these values,
                // even if they differ.
                if (visitReportActivity == null)
                {
                    visitReportActivity = new VisitReportActivity
                    {
                        ActivityPk = activity.ActivityPk,
                        ServiceOrderCode = activity.ServiceOrderCode,
                        ActivityLineNumber = activity.ActivityLineNumber
                    };

                    // Registering the new activity here means a later item with the same pk finds
                    // it through the Where lookup above.
                    _visitReportActivities.Add(visitReportActivity);
                }

                // all assignments that are linked to an activity are added
                VisitReportActivity.VisitReportAssignment visitReportAssignment = new VisitReportActivity.VisitReportAssignment();
                // Every input item adds an assignment, including items whose activity already
                // existed. An activity therefore holds one entry per item, and its engineer filter
                // lists each engineer of those items.
                visitReportAssignment.AssignmentPk = activity.AssignmentPk;
                visitReportAssignment.AssignmentLineNumber = activity.AssignmentLineNumber;
                visitReportAssignment.ServiceEngineerId = activity.ServiceEngineerId;

                visitReportActivity.VisitReportAssignments.Add(visitReportAssignment);
            }
            
            // Currency is unknown until GetDocumentData reads the service order. Amounts built
            // before that carry a null currency code and display format.
            _salesCurrencyCode = null;
            _salesCurrencyDisplayFormat = null;

            // all labels are loaded into the report model. These labels are used multiple times
            List<Reference> labels = Label.GetLabels(languageCode)
                .Select(x => new Reference(x.Key, x.Text) { Set = x.Set, Group = x.Group, Key = x.Key, Value = x.Value })
                .ToList();

            // The dictionary serves every label lookup in this model, by key alone (e.g. "Local",
            // "FixedPrice", day names) or by key and group (e.g. "TravelType", "CostType",
            // "CostCoverageType"). It is loaded once here for the given language and reused for
            // every row.
            _labelDictionary = new LabelDictionary(labels);
        }

        /// <summary>
        /// Get the list of document data for the activities in the visit
        /// </summary>
        /// <param name="filterKey">(Optional) Key of specific activity</param>
        /// <param name="documentFields">(Optional) Any eventually already existing report fields (a.k.a header fields). These will be set to N/A</param>
        /// <returns>Returns the document data of the activities in the visit </returns>
        public List<Dictionary<string, object>> GetActivities(string filterKey = null, Dictionary<string, object> documentFields = null)
		{
            // One dictionary per processed activity, in Initialize order. An unknown filterKey
            // matches nothing and yields an empty list.
            List<Dictionary<string, object>> visitReportActivities = new List<Dictionary<string, object>>();

            // When a header dictionary is given, the four fixed-price header keys get a "-"
            // placeholder, but only if absent, so a template sees a dash when no activity uses
            // fixed pricing. TotalFixedPrice is later replaced by a formatted sum through
            // AddToTotal if any activity uses FixedActPr.
            if (documentFields != null)
            {
                if (!documentFields.Keys.Contains("TotalFixedPrice"))
                {
                    documentFields["TotalFixedPrice"] = "-";
                }
                if (!documentFields.Keys.Contains("OrderFixedPrice"))
                {
                    documentFields["OrderFixedPrice"] = "-";
                }
                if (!documentFields.Keys.Contains("OrderFixedPriceTax"))
                {
                    documentFields["OrderFixedPriceTax"] = "-";
                }
                if (!documentFields.Keys.Contains("OrderFixedPriceTotal"))
                {
                    documentFields["OrderFixedPriceTotal"] = "-";
                }
            }

            // Visits every grouped activity. A non-empty filterKey restricts the output to the
            // activity with that pk.
            foreach (VisitReportActivity reportActivity in _visitReportActivities)
            {
                // Null and empty filterKey both mean no filter.
                if (!string.IsNullOrEmpty(filterKey) && reportActivity.ActivityPk != filterKey)
                {
                    continue;
                }

                // Activity and assignment join on service order plus activity line, and the
                // service order joins by code. Every other table is a LEFT JOIN, so missing items,
                // serial data, priorities, warranties or descriptions leave nulls instead of
                // dropping the activity. Placeholders ?1..?3 are bound positionally by the Query
                // call below.
                string activitiesSql = "SELECT ASS.Pk AS AssignmentPk, " +
                                       "       ASS.AssignmentLineNumber AS AssignmentLineNumber, " +
                                       "       ASS.ServiceEngineerId AS ServiceEngineerId, " +
                                       "	      ASS.AssignmentStatus, " +
                                       "       ASS.AssignmentPlannedStartTime AS AssignmentPlannedStartTime, " +
                                       "       ASS.AssignmentPlannedFinishTime AS AssignmentPlannedFinishTime, " +
                                       "       ASS.ActualStartTime AS AssignmentActualStartTime, " +
                                       "       ASS.ActualFinishTime AS AssignmentActualFinishTime, " +
                                       "       ASS.TravelDuration AS TravelDuration, " +
                                       "       ASS.AssignmentText AS AssignmentText," +
                                       "       ASS.AssignmentDuration AS AssignmentDuration," +
                                       "       ACT.Pk AS ActivityPk, " +
                                       "       ACT.ActivityLineNumber AS ActivityLineNumber, " +
                                       "       ACT.Description AS ActivityDescription, " +
                                       "       ACT.Item AS Item, " +
                                       "       ACT.ItemDescription AS ActivityItemDescription, " +
                                       "       ACT.SerialNumber AS SerialNumber, " +
                                       "       ACT.PricingMethod, " +
                                       "       ACT.FixedPriceAmountValue, " +
                                       "       ACT.FixedPriceAmountCurrencyCode, " +
                                       "       ACT.FixedPriceAmountDisplayFormat, " +
                                       "       ACT.TaxAmountValue, " +
                                       "       ACT.TaxAmountCurrencyCode, " +
                                       "       ACT.TaxAmountDisplayFormat, " +
                                       "       ACT.ServiceTypeCode AS ServiceType, " +
                                       "       ACT.ProblemPriorityValue, " +
                                       "       ACT.CustomerPriorityValue, " +
                                       "       ACT.SerializedItemPriorityValue, " +
                                       "       ACT.CoverageTypeCode AS CoverageType, " +
                                       "       ACT.Call AS Call, " +
                                       "       ACT.ShipToContact AS ShipToContact, " +
                                       "       ACT.ContractCode AS Contract, " +
                                       "       ACT.WarrantyType AS WarrantyTypeString, " +
                                       "       ACT.WarrantyCode AS Warranty, " + 
                                       "       ITM.Description AS ItemDescription, " +
                                       "       ITM.ImageStandardUUId AS ItemImageStandardUUId, " +
                                       "       SIM.Description AS SerializedItemDescription, " +
                                       "       SIM.ImageStandardUUId AS SerialItemImageStandardUUId, " +
                                       "       SOR.ServiceOrderCode AS ServiceOrderCode, " +
                                       "       SOR.SerialNumber AS ServiceOrderSerialNumber, " +
                                       "       SOR.ItemDescription AS ServiceOrderItemDescription, " +
                                       "       SOR.InstallationGroup AS ServiceOrderInstallationGroup, " +
                                       "       SOR.PricingMethod AS ServiceOrderPricingMethod, " +
                                       "       SOR.FixedPriceAmountValue AS ServiceOrderFixedPriceAmountValue, " +
                                       "       SOR.FixedPriceAmountCurrencyCode AS ServiceOrderFixedPriceAmountCurrencyCode, " +
                                       "       SOR.FixedPriceAmountDisplayFormat AS ServiceOrderFixedPriceAmountDisplayFormat, " +
                                       "       SOR.TaxAmountValue AS ServiceOrderTaxAmountValue, " +
                                       "       SOR.TaxAmountCurrencyCode AS ServiceOrderTaxAmountCurrencyCode, " +
                                       "       SOR.TaxAmountDisplayFormat AS ServiceOrderTaxAmountDisplayFormat, " +
                                       "       SIM.AlternateSerialNumber AS AlternateSerialNumber, " +
                                       "       SIM.TopItem AS TopItem, " +
                                       "       SIM.TopSerialNumber AS TopItemSerialNumber, " +
                                       "       SIM.InstallationTime AS InstallationTime, " +
                                       "       SIM.LocationInformation AS LocationInformation, " +
                                       "       SIM.SoldToContactCode AS SerializedItemSoldToContact, " +
                                       "       SIM.TechnicalContactCode AS SerializedItemTechnicalContact, " +
                                       "       SIM.InUseByContactCode AS SerializedItemInUseByContact, " +
                                       "       SIM.OperatorContactCode AS SerializedItemOperatorContact, " +
                                       "       STI.ImageStandardUUId AS TopItemSerialImageStandardUUId, " +
                                       "       TIM.ImageStandardUUId AS TopItemImageStandardUUId, " +
                                       "       STI.Description AS TopItemDescription, " +
                                       "       STI.AlternateSerialNumber AS TopAlternateSerialNumber," +
                                       "       STP.Description AS ServiceTypeDescription, " +
                                       "       PPR.Description AS ProblemPriorityDescription, " +
                                       "       CPR.Description AS CustomerPriorityDescription, " +
                                       "       SPR.Description AS SerializedItemPriorityDescription, " +
                                       "       COT.Description AS CoverageTypeDescription, " +
                                       "       CTR.Description AS ContractDescription, " +
                                       "       GWA.Description AS GenericWarrantyDescription, " +
                                       "       SWA.Description AS SerializedItemWarrantyDescription " +
                                       "FROM Activity AS ACT " +
                                       "JOIN Assignment AS ASS ON ACT.ServiceOrderCode = ASS.ServiceOrderCode" +
                                       "      AND ACT.ActivityLineNumber = ASS.ActivityLineNumber " +
                                       "JOIN ServiceOrder AS SOR ON ACT.ServiceOrderCode = SOR.ServiceOrderCode " +
                                       "LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = ACT.Item " +
                                       "     AND SIM.SerialNumber = ACT.SerialNumber " +
                                       "LEFT JOIN SerializedItem AS STI ON STI.ItemCode = SIM.TopItem " +
                                       "     AND STI.SerialNumber = SIM.TopSerialNumber " +
                                       "LEFT JOIN InstallationGroup AS ING ON ING.InstallationGroupCode = SOR.InstallationGroup "+
                                       "LEFT JOIN Item AS ITM ON ACT.Item = ITM.ItemCode " +
                                       "LEFT JOIN Item AS TIM ON SIM.TopItem = TIM.ItemCode " +
                                       "LEFT JOIN ServiceType AS STP ON ACT.ServiceTypeCode = STP.ServiceTypeCode " +
                                       "LEFT JOIN Priority AS PPR ON ACT.ProblemPriorityValue = PPR.PriorityValue " +
                                       "LEFT JOIN Priority AS CPR ON ACT.CustomerPriorityValue = CPR.PriorityValue " +
                                       "LEFT JOIN Priority AS SPR ON ACT.SerializedItemPriorityValue = SPR.PriorityValue " +
                                       "LEFT JOIN CoverageType AS COT ON ACT.CoverageTypeCode = COT.CoverageTypeCode " +
                                       "LEFT JOIN Contract AS CTR ON ACT.ContractCode = CTR.ContractCode " +
                                       "LEFT JOIN GenericWarranty AS GWA ON GWA.WarrantyCode = ACT.WarrantyCode " +
                                       "LEFT JOIN SerializedItemWarranty AS SWA ON SWA.WarrantyCode = ACT.WarrantyCode " +
                                       "WHERE ACT.Pk = ?1 " + // fetch the activity
                                       "  AND ASS.ServiceEngineerId = ?2 " + // fetch the assignment
                                       "  AND SOR.ServiceOrderCode = ?3 "; // fetch the service order

			    // Binds the activity pk, the engineer of the activity's lowest-numbered
			    // assignment, and the service order code. Only the first returned row is used, so
			    // if several assignments of that engineer match, the rest are ignored.
			    var record = CommonAppCore.DataConnection.Query<VisitReportActivityModel>(activitiesSql, reportActivity.ActivityPk, reportActivity.GetFirstAssignment().ServiceEngineerId, reportActivity.ServiceOrderCode).FirstOrDefault();

                // An activity counts as local when AutoLogicalKeyTranslation finds a used key for
                // the text of its line number. The line number shown on the report is then
                // replaced by the "Local" label.
                bool isLocalActivity = AutoLogicalKeyTranslation.GetUsedKey(CommonAppCore.DataConnection, record.ActivityLineNumber.ToString()) != null;

                // Every property of the queried row becomes a string entry keyed by its column
                // alias. The Add calls below throw on any key already present, so a key that is
                // also a query alias must be set through the indexer, as ItemDescription is.
                Dictionary<string, object> visitReportActivity = ConvertPropertyBagToReportDictionary(record.PropertyBag.Properties);

                // the label used for local activities
                if (isLocalActivity)
                {
                    // Overwrites the numeric text from the property bag with the localized label
                    // text.
                    visitReportActivity["ActivityLineNumber"] = _labelDictionary["Local"].LabelText;
                }

                // Priority and WarrantyDescription are computed properties of the row model, not
                // query columns, so they are added explicitly.
                visitReportActivity.Add("Priority", record.Priority);
                // Set the warranty description
                visitReportActivity.Add("WarrantyDescription", record.WarrantyDescription);

				// These four keys hold nullable DateTime values from the display-time properties
				// rather than strings. Unlike the property bag entries, the template formats them
				// itself.
				visitReportActivity.Add("ActualStartTime", record.AssignmentActualStartDisplayTime);
				visitReportActivity.Add("ActualFinishTime", record.AssignmentActualFinishDisplayTime);
				visitReportActivity.Add("PlannedStartTime", record.AssignmentPlannedStartDisplayTime);
				visitReportActivity.Add("PlannedFinishTime", record.AssignmentPlannedFinishDisplayTime);
				// Raw numeric values for both pricing methods, unlike the FixedPriceAmount keys
				// below, which stay empty unless the pricing method is FixedActPr.
				visitReportActivity.Add("FixedPriceAmountValue", record.FixedPriceAmountValue);
				visitReportActivity.Add("FixedPriceTaxAmountValue", record.TaxAmountValue);

                // ActivityLine repeats the line number under a second key and receives the same
                // "Local" replacement below.
                visitReportActivity.Add("ActivityLine", record.ActivityLineNumber);
                // set the activity line number to local activity label if not yet replicated
                if (isLocalActivity)
                {
                    visitReportActivity["ActivityLine"] = _labelDictionary["Local"].LabelText;
                }

                // The activity description from the query is added under the shorter key
                // Description.
                visitReportActivity.Add("Description", record.ActivityDescription);

                // there can be multiple item description candidates which are used here in decreasing priority
                string itemDescription = null;
                // Description candidates are tried in order: activity item description, serialized
                // item description, item master description. A candidate is skipped when null or
                // empty. If all three are empty, the value stays null.
                if (!string.IsNullOrEmpty(record.ActivityItemDescription))
                {
                    itemDescription = record.ActivityItemDescription;
                }
                else if (!string.IsNullOrEmpty(record.SerializedItemDescription))
                {
                    itemDescription = record.SerializedItemDescription;
                }
                else if (!string.IsNullOrEmpty(record.ItemDescription))
                {
                    itemDescription = record.ItemDescription;
                }

                // The query already returns an ItemDescription column, so when the property bag
                // supplied that key it is overwritten rather than added, avoiding the
                // duplicate-key exception of Add.
                if (visitReportActivity.ContainsKey("ItemDescription"))
                    visitReportActivity["ItemDescription"] = itemDescription;
                else
                    visitReportActivity.Add("ItemDescription", itemDescription);

                // The serialized item description is exposed separately, even when it was also
                // chosen as ItemDescription above.
                visitReportActivity.Add("SerialNumberDescription", record.SerializedItemDescription);

                // the activity pricing values are set, when the pricing method is fixed price
                string ActivityFixedPriceAmount = "";
                // Both strings default to empty, so activities that are not FixedActPr still get
                // these keys with an empty value.
                string activityFixedPriceAmountAndLabel = "";
                // Only activities priced with FixedActPr show a fixed price and contribute to the
                // totals. Other pricing methods leave the amount text empty.
                if (record.PricingMethod == PricingMethod.FixedActPr)
                {
                    // The LnAmount's own text form is used, so the amount carries the activity's
                    // currency format rather than the report currency.
                    ActivityFixedPriceAmount = record.FixedPriceAmount.ToString();
                    // The label text with colon is prefixed directly to the amount text, giving
                    // one field a template can print as is.
                    activityFixedPriceAmountAndLabel = _labelDictionary["FixedPrice"].LabelTextWithColon + ActivityFixedPriceAmount;

                    // Running sums are kept across activities by AddToTotal. Example: two
                    // FixedActPr activities of 100 and 50 end with TotalFixedPrice, TotalInvoice
                    // and GrandTotal each raised by 150 in total.
                    if (documentFields != null)
                    {
                        AddToTotal (documentFields, "TotalFixedPrice", record.FixedPriceAmount);
                        AddToTotal (documentFields, "TotalInvoice", record.FixedPriceAmount);
                        AddToTotal (documentFields, "GrandTotal", record.FixedPriceAmount);
                    }
                }

                // Indexer assignment means the key exists on every activity dictionary, empty when
                // the activity is not FixedActPr.
                visitReportActivity["FixedPriceAmount"] = ActivityFixedPriceAmount;
                visitReportActivity["FixedPriceAmountAndLabel"] = activityFixedPriceAmountAndLabel;

                // Tax follows the same rule as the fixed price: empty text unless the activity
                // uses FixedActPr.
                string activityFixedPriceTaxAmount = "";
                string activityFixedPriceTaxAmountAndLabel = "";
                if (record.PricingMethod == PricingMethod.FixedActPr)
                {
                    // The activity's TaxAmount is formatted by its own LnAmount, as with the fixed
                    // price amount above.
                    activityFixedPriceTaxAmount = record.TaxAmount.ToString();
                    activityFixedPriceTaxAmountAndLabel = _labelDictionary["Tax"].LabelTextWithColon + activityFixedPriceTaxAmount;

                    // Tax goes into TotalFixedPriceTax and TotalTax, and also into GrandTotal.
                    // Example: price 100 with tax 21 raises GrandTotal by 121 for this activity
                    // across both blocks.
                    if (documentFields != null)
                    {
                        AddToTotal(documentFields, "TotalFixedPriceTax", record.TaxAmount);
                        AddToTotal(documentFields, "TotalTax", record.TaxAmount);
                        AddToTotal(documentFields, "GrandTotal", record.TaxAmount);
                    }
                }

                // Like the price keys, both tax keys exist on every activity dictionary and stay
                // empty outside fixed activity pricing.
                visitReportActivity["FixedPriceTaxAmount"] = activityFixedPriceTaxAmount;
                visitReportActivity["FixedPriceTaxAmountAndLabel"] = activityFixedPriceTaxAmountAndLabel;

                // the field shows either the actual value set or N/A for the Order Fixed Price
                if (documentFields != null && !documentFields.Keys.Contains("OrderFixedPriceAmount"))
                {
                    // the service order pricing values are set, when the pricing method is fixed price
                    string serviceOrderFixedPriceAmount = "";
                    // Order-level values start empty so that an order without FixedOrderPr still
                    // writes empty header keys.
                    string serviceOrderFixedPriceAmountAndLabel = "";
                    // The surrounding block runs only while documentFields has no
                    // OrderFixedPriceAmount key. That key is written below, so the block runs for
                    // at most one activity per dictionary, and the order amounts come from that
                    // activity's service order row.
                    if (record.ServiceOrderPricingMethod == PricingMethod.FixedOrderPr)
                    {
                        // The order's fixed price is formatted by its LnAmount, so the text
                        // reflects the order amount's own currency format.
                        serviceOrderFixedPriceAmount = record.ServiceOrderFixedPriceAmount.ToString();
                        serviceOrderFixedPriceAmountAndLabel = _labelDictionary["OrderFixedPrice"].LabelTextWithColon + serviceOrderFixedPriceAmount;

                        // The order total is built in _amountGrandTotals under
                        // OrderFixedPriceTotalAmount: price first, tax added below. Example: 200
                        // plus 42 gives 242.
                        AddToTotal(documentFields, "OrderFixedPriceTotalAmount", record.ServiceOrderFixedPriceAmount);
                    }

                    // Writing this key ends the once-only block for later activities, whether the
                    // order is fixed price or not.
                    documentFields["OrderFixedPriceAmount"] = serviceOrderFixedPriceAmount;
                    documentFields["OrderFixedPriceAmountAndLabel"] = serviceOrderFixedPriceAmountAndLabel;

                    // Order tax text defaults to empty, matching the order price handling above.
                    string serviceOrderFixedPriceTaxAmount = "";
                    string serviceOrderFixedPriceTaxAmountAndLabel = "";
                    if (record.ServiceOrderPricingMethod == PricingMethod.FixedOrderPr)
                    {
                        serviceOrderFixedPriceTaxAmount = record.ServiceOrderTaxAmount.ToString();
                        serviceOrderFixedPriceTaxAmountAndLabel = _labelDictionary["Tax"].LabelTextWithColon + serviceOrderFixedPriceTaxAmount;

                        // Adds the order tax to the same running total that already holds the
                        // order fixed price.
                        AddToTotal(documentFields, "OrderFixedPriceTotalAmount", record.ServiceOrderTaxAmount);
                    }

                    documentFields["OrderFixedPriceTaxAmount"] = serviceOrderFixedPriceTaxAmount;
                    documentFields["OrderFixedPriceTaxAmountAndLabel"] = serviceOrderFixedPriceTaxAmountAndLabel;

                    // Starts empty so that orders without FixedOrderPr still get the key.
                    documentFields["OrderFixedPriceTotalAmountAndLabel"] = "";
                    if (record.ServiceOrderPricingMethod == PricingMethod.FixedOrderPr)
                    {
                        // By now AddToTotal has stored OrderFixedPriceTotalAmount as formatted
                        // text, so ToString returns that text, and the Total label is prefixed to
                        // it.
                        documentFields["OrderFixedPriceTotalAmountAndLabel"] = _labelDictionary["Total"].LabelTextWithColon + documentFields["OrderFixedPriceTotalAmount"]?.ToString();
                    }
                }

                // Each call adds Contact, ContactName, ContactTelephone and ContactEmail keys
                // under the given prefix. ShipToContact already exists from the property bag, so
                // for ship-to only the name, telephone and e-mail are added and the stored code
                // stays.
                AddContactFields(visitReportActivity, record.ShipToContact ,"ShipTo");
                AddContactFields(visitReportActivity, record.SerializedItemSoldToContact, "SerializedItemOwner");
                AddContactFields(visitReportActivity, record.SerializedItemTechnicalContact, "SerializedItemTechnical");
                AddContactFields(visitReportActivity, record.SerializedItemInUseByContact, "SerializedItemInUseBy");
                AddContactFields(visitReportActivity, record.SerializedItemOperatorContact, "SerializedItemOperator");

                // Holds the activity pk under the name of this method's filterKey parameter. The
                // same value works as the activityPk argument of the per-activity getters.
                visitReportActivity.Add("filterKey", record.ActivityPk);

                // save activity to list
                visitReportActivities.Add(visitReportActivity);
			}

            // The list holds one dictionary per matched activity. The cost and detail getters
            // return separate lists.
            return visitReportActivities;
		}

        /// <summary>
        /// Returns the document data of the visit
        /// </summary>
        /// <param name="visit">Visit that will be used fill the document data</param>
        /// <param name="visitReportViewModel">The visit report view model</param>
        /// <returns>The visit document data</returns>
        public Dictionary<string, object> GetDocumentData(VisitModel visit, VisitReportViewModel visitReportViewModel)
        {
            // Stays empty except for the three customer keys added at the end when no service
            // order row is found for the visit.
            Dictionary<string, object> documentFields = new Dictionary<string, object>();

            // the visit document contains all the information related to the visit document or the associated service order
            // in order to not end up with large visit document template design, this method acts as an central point to form the visit report template record
            // Warning: all the fields added in this function are also available in the template designer. Any additions must be kept in sync
            string visitDocSql =
                "SELECT  SOR.ServiceOrderCode AS ServiceOrder, " +
                "        SOR.CustomerOrder AS CustomerOrder, " +
                "        SOR.SoldToContact AS SoldToContact, " +
                "        SOR.InvoiceToAddress AS InvoiceToAddress, " +
                "        SOR.ReferenceA, " +
                "        DEP.Description AS DepartmentName, " +
				"        SOR.Item, " +
                "        SOR.SerialNumber, " +
                "        SOR.ProjectCode AS Project, " +
                "        SOR.ProjectDescription, " +
                "        SOR.ServiceTypeCode AS ServiceType, " +
                "        SOR.OrderText, " +
                "        SOR.InstallationGroup, " +
                "        ITM.Description AS ItemDescription, " +
                "        SIM.Description AS SerialNumberDescription, " +
                "        SIM.SoldToContactCode AS SerializedItemSoldToContact, " +
                "        SIM.TechnicalContactCode AS SerializedItemTechnicalContact, " +
                "        SIM.InUseByContactCode AS SerializedItemInUseByContact, " +
                "        SIM.OperatorContactCode AS SerializedItemOperatorContact, " +
                "        STP.Description AS ServiceTypeDescription, " +
                "        ING.Description AS InstallationGroupDescription, "  +
                "        SOR.ServiceDepartment AS DepartmentCode, " +
                "        SOR.SalesCurrencyCode, " +
                "        SOR.SalesCurrencyDisplayFormat " +
                "FROM ServiceOrder AS SOR " +
                "LEFT JOIN Item AS ITM ON ITM.ItemCode = SOR.Item " +
                "LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = SOR.Item " +
                "     AND SIM.SerialNumber = SOR.SerialNumber " +
                "LEFT JOIN Department AS DEP ON DEP.DepartmentCode = SOR.ServiceDepartment " +
                "LEFT JOIN ServiceType AS STP ON SOR.ServiceTypeCode = STP.ServiceTypeCode " +
                "LEFT JOIN InstallationGroup AS ING ON SOR.InstallationGroup = ING.InstallationGroupCode " +
                "WHERE SOR.ServiceOrderCode = ?1 ";

            // One service order row, located by the visit's service order code. FirstOrDefault
            // yields null when the code is unknown, which skips the whole header block.
            var record = CommonAppCore.DataConnection.Query<VisitReportServiceOrderModel>(visitDocSql, visit.ServiceOrderCode).FirstOrDefault();

            // Everything that depends on the service order row, including the currency used by
            // later amounts, is set only inside this block.
            if (record != null)
            {
                // These two fields travel into every LnAmount that CreateInvoiceAmount and
                // InitializeDocumentField build afterwards. The cost getters must therefore run
                // after this call for their totals to carry the order's currency.
                _salesCurrencyCode = record.SalesCurrencyCode;
                _salesCurrencyDisplayFormat = record.SalesCurrencyDisplayFormat;

                // Same local-key check as for activities, applied to the service order code. A
                // match replaces the order code with the "Local" label.
                bool isLocalActivity = AutoLogicalKeyTranslation.GetUsedKey(CommonAppCore.DataConnection, record.ServiceOrder) != null;

                // Replaces the empty dictionary. Every column alias of the header query becomes a
                // string entry, and the Add calls below must use keys that are not among those
                // aliases.
                documentFields = ConvertPropertyBagToReportDictionary(record.PropertyBag.Properties);

                // the label used for local service orders
                if (isLocalActivity)
                {
                    // The localized label replaces the order code coming from the property bag.
                    documentFields["ServiceOrder"] = _labelDictionary["Local"].LabelText;
                }

                // refresh the report with up-to-date visit data
                var refreshedVisit = VisitModel.RefreshSelectedVisit(visit);

                // The actual start is preferred, with the planned start as fallback. "G" formats
                // date and long time and "d" the short date, both in the current culture.
                DateTime? startTime = refreshedVisit.AssignmentActualDisplayStartTime ?? refreshedVisit.AssignmentPlannedStartDisplayTime;
                documentFields.Add("StartTime", startTime.Value.ToString("G"));
                documentFields.Add("StartTimeDateOnly", startTime.Value.ToString("d"));
                // These three values come from the refreshed visit, not from the service order
                // query.
                documentFields.Add("SoldToBusinessPartnerName", refreshedVisit.SoldToBusinessPartnerName);
                documentFields.Add("InvoiceToBusinessPartnerName", refreshedVisit.InvoiceToBusinessPartnerName);
                documentFields.Add("Priority", refreshedVisit.VisitPriorityDescription);

                // the visit planned times are determined and the earliest planned start time as well 
                // as the latest planned finish time is set for the visit report
                DateTime? plannedStartTime = null;
                // Both stay null when no assignment has a usable planned time. They are stored as
                // nullable DateTime values for the template to format.
                DateTime? plannedFinishTime = null;
                // Spans all assignments of all grouped activities, so the report shows the
                // earliest planned start and the latest planned finish of the visit.
                DetermineVisitPlannedStartPlannedFinishTime(out plannedStartTime, out plannedFinishTime);
                
                // These header keys hold DateTime values or null, not strings.
                documentFields.Add("PlannedStartTime", plannedStartTime);
                documentFields.Add("PlannedFinishTime", plannedFinishTime);

                // The same engineer name is exposed under two keys, ServiceEngineer and Employee.
                string serviceEngineerName = EmployeeModel.GetEmployeeName(refreshedVisit.ServiceEngineerId);
                documentFields.Add("ServiceEngineer", serviceEngineerName);
                // Backwards compatibility with a rename
                documentFields.Add("Employee", serviceEngineerName);

                // Seeds the header totals with zero amounts in the order currency, each only if
                // absent. The first AddToTotal for a key replaces the seed with formatted text.
                InitializeDocumentField(documentFields, "TotalDetailInvoice");
                InitializeDocumentField(documentFields, "TotalDetailTax");
                InitializeDocumentField(documentFields, "GrandDetailTotal");
                InitializeDocumentField(documentFields, "TotalInvoice");
                InitializeDocumentField(documentFields, "TotalTax");
                InitializeDocumentField(documentFields, "GrandTotal");

                //Full address of ServiceDepartment
                string addressFormatted = "";
                // The department address is looked up only when the order has a department code;
                // otherwise the key holds an empty string.
                if (!string.IsNullOrEmpty(record.DepartmentCode))
                {
                    addressFormatted = Department.GetFormattedDepartmentAddressLines(record.DepartmentCode);
                }
                // DepartmentAddress is added even when empty, so the key always exists in the
                // header block.
                documentFields.Add("DepartmentAddress", addressFormatted);

                //Full ServiceAddress
                addressFormatted = Address.GetFormattedAddressLines(visit.EffectiveActivityLocationAddressCode);
                // The service address comes from the visit's effective activity location, not from
                // the service order row.
                documentFields.Add("ServiceAddress", addressFormatted);

                //Full InvoiceToAddress
                addressFormatted = Address.GetFormattedAddressLines(record.InvoiceToAddress);
                // The billing address uses the order's invoice-to address code.
                documentFields.Add("BillingAddress", addressFormatted);

                // SoldToContact is already a query alias, so the code value from the property bag
                // is kept and only the name, telephone and e-mail are added. The four serialized
                // item roles get all four keys.
                AddContactFields(documentFields, record.SoldToContact, "SoldTo");
                AddContactFields(documentFields, record.SerializedItemSoldToContact, "SerializedItemOwner");
                AddContactFields(documentFields, record.SerializedItemTechnicalContact, "SerializedItemTechnical");
                AddContactFields(documentFields, record.SerializedItemInUseByContact, "SerializedItemInUseBy");
                AddContactFields(documentFields, record.SerializedItemOperatorContact, "SerializedItemOperator");
            }

            // The customer fields come from the view model and are added whether or not the
            // service order row was found.
            documentFields.Add("CustomerName", visitReportViewModel.CustomerName);
            documentFields.Add("CustomerComments", visitReportViewModel.CustomerComment);
            documentFields.Add("EngineerComments", visitReportViewModel.EngineerComment);

            // Callers pass this dictionary as documentFields to the activity and cost getters,
            // which add totals to it.
            return documentFields;
        }

        /// <summary>
        /// Determines the planned start time and planned finish time for the full wisit (earliest start time and latest finish time)
        /// </summary>
        /// <param name="plannedStartTime">The visit planned start time</param>
        /// <param name="plannedFinishTime">The visit planned finish time</param>
        private void DetermineVisitPlannedStartPlannedFinishTime(out DateTime? plannedStartTime, out DateTime? plannedFinishTime)
        {
            // Both out values start null, which is what the caller receives when no assignment has
            // usable times.
            plannedStartTime = null;
            plannedFinishTime = null;

            // query the planned times of all the assignments and update the visit report times accordingly
            foreach (VisitReportActivity visitReportActivity in _visitReportActivities)
            {
                // Issues one query per assignment, so the number of queries grows with the
                // assignments of all grouped activities.
                foreach (VisitReportActivity.VisitReportAssignment visitReportAssignment in visitReportActivity.VisitReportAssignments)
                {
                    // Selects one assignment by service order, activity line and assignment line.
                    // The planned times are read through the display-time properties of the row
                    // model.
                    string assignmentsSql = "SELECT ASS.Pk AS AssignmentPk, " +
                                            "       ASS.AssignmentPlannedStartTime AS AssignmentPlannedStartTime, " +
                                            "       ASS.AssignmentPlannedFinishTime AS AssignmentPlannedFinishTime " +
                                            "FROM Assignment AS ASS " +
                                            "WHERE ASS.ServiceOrderCode = ?1 " +
                                            "  AND ASS.ActivityLineNumber = ?2 " +
                                            "  AND ASS.AssignmentLineNumber = ?3 ";

                    // The row is queried into VisitReportActivityModel and only its first row is
                    // read.
                    var record = CommonAppCore.DataConnection.Query<VisitReportActivityModel>(assignmentsSql, visitReportActivity.ServiceOrderCode, visitReportActivity.ActivityLineNumber, visitReportAssignment.AssignmentLineNumber).FirstOrDefault();
                    // A null value and DateTime.MinValue both count as not planned and are
                    // ignored.
                    if (record.AssignmentPlannedStartDisplayTime != null && record.AssignmentPlannedStartDisplayTime != DateTime.MinValue)
                    {
                        // Keeps the earliest start. Example: starts of 09:00 and 08:30 leave
                        // 08:30.
                        if (!plannedStartTime.HasValue || DateTime.Compare(record.AssignmentPlannedStartDisplayTime.Value, plannedStartTime.Value) < 0)
                        {
                            plannedStartTime = record.AssignmentPlannedStartDisplayTime.Value;
                        }
                    }

                    // The finish time gets the same not-planned check as the start time.
                    if (record.AssignmentPlannedFinishDisplayTime != null && record.AssignmentPlannedFinishDisplayTime != DateTime.MinValue)
                    {
                        // Keeps the latest finish. Example: finishes of 10:00 and 11:15 leave
                        // 11:15.
                        if (!plannedFinishTime.HasValue || DateTime.Compare(record.AssignmentPlannedFinishDisplayTime.Value, plannedFinishTime.Value) > 0)
                        {
                            plannedFinishTime = record.AssignmentPlannedFinishDisplayTime.Value;
                        }
                    }                    
                }
            }
        }

        /// <summary>
        /// Get a record list containing the custom fields along with the data required to fill them in.
        /// The getActivityCustomFields will be the one executing this function in a loop
        /// </summary>
        ///<param name="activityPk">(Optional) activityPk, if needed</param>
        ///<param name="documentFields">(Optional) Any eventually already existing report fields (a.k.a header fields)</param>
        ///<param name="detailString">String to determine report fields type</param>
        /// <returns>Returns report fields related to material cost (information resulting from queries)</returns>
        public List<Dictionary<string, object>> GetMaterialCost(string activityPk, Dictionary<string, object> documentFields = null, string detailString = "")
		{
            // Rows of every handled activity are appended in Initialize order, so the list reads
            // activity by activity.
            List<Dictionary<string, object>> materialCosts = new List<Dictionary<string, object>>();
            // when no activity explicitly Pk is given all related activities must be handled
            // this is useful for the full visit report where all activity related data is collected
            if (string.IsNullOrEmpty(activityPk))
            {
                // retrieve all the material cost documents related of all the linked activities
                foreach (VisitReportActivity visitReportActivity in _visitReportActivities)
                {
                    // All activities write into the same documentFields, and AddToTotal keeps
                    // running sums, so the header totals cover the whole visit.
                    materialCosts.AddRange(DoGetMaterialCost(visitReportActivity.ActivityPk, documentFields, detailString));
                }
            }
            else
            {
                // only the material costs related to the given activity are retrieved
                materialCosts.AddRange(DoGetMaterialCost(activityPk, documentFields, detailString));
            }

            // Each entry describes one used part. Parts with a zero used quantity are not in the
            // list.
            return materialCosts;
        }


        /// <summary>
        /// Gets the real material cost records of a specific activity used in the visit document
        /// </summary>
        /// <param name="activityPk">The activity's pk</param>
        /// <param name="documentFields">(Optional) Any eventually already existing report fields (a.k.a header fields)</param>
        /// <param name="detailString">String to determine report fields type</param>
        /// <returns></returns>
        private List<Dictionary<string, object>> DoGetMaterialCost(string activityPk, Dictionary<string, object> documentFields = null, string detailString = "")
        {
            // Each call returns the activity's own rows, while its totals go into the shared
            // documentFields.
            List<Dictionary<string, object>> materialCosts = new List<Dictionary<string, object>>();

            // The engineer filter comes from the activity registered by Initialize under this pk.
            VisitReportActivity visitReportActivity = _visitReportActivities.Where(x => x.ActivityPk == activityPk).FirstOrDefault();

            // parts used on the activity
            string materialCostSQL = "SELECT MCT.ActualQuantityValue, " +
                                     "       MCT.ActualQuantityUnitCode, " +
                                     "       MCT.ActualQuantityDisplayFormat, " +
                                     "       MCT.ToBeDeliveredQuantityValue, " +
                                     "       MCT.ToBeDeliveredQuantityUnitCode, " +
                                     "       MCT.ToBeDeliveredQuantityDisplayFormat, " +
                                     "       MCT.LocalCumulativeUsedQuantityValue, " +
                                     "       MCT.LocalCumulativeUsedQuantityUnitCode, " +
                                     "       MCT.LocalCumulativeUsedQuantityDisplayFormat, " +
                                     "       MCT.ToChangeQuantityValue, " +
                                     "       MCT.ToChangeQuantityUnitCode, " +
                                     "       MCT.ToChangeQuantityDisplayFormat, " +
                                     "       MCT.InvoiceAmountValue, " +
                                     "       MCT.InvoiceAmountCurrencyCode, " +
                                     "       MCT.InvoiceAmountDisplayFormat, " +
                                     "       MCT.CoveredBy, " +
                                     "       MCT.TaxAmountValue, " +
                                     "       MCT.ItemCode, " +
                                     "       MCT.SerialNumberCode, " +
                                     "       MCT.LotCode, " +
                                     "       MCT.Source, " +
                                     "       MCT.CoveredBy, " +
                                     "       ITM.Description AS ItemDescription, " +
                                     "       SIM.Description AS SerializedItemDescription, " +
                                     "       MCT.HandledByCode " +
                                     "FROM MaterialCost AS MCT " +
                                     "LEFT JOIN Item AS ITM ON ITM.ItemCode = MCT.ItemCode " +
                                     "LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = MCT.ItemCode " +
                                     "     AND SIM.SerialNumber = MCT.SerialNumberCode " +
                                     "WHERE MCT.Pk LIKE ?1 " +
                                     "  AND (" + visitReportActivity.GetServiceEngineersSqlString("MCT.HandledByCode") + " " +
                                     "      OR MCT.ToChangeQuantityValue != 0" +
                                     "      OR MCT.IsChecked = 1)" +
                                     "  AND (MCT.ActualQuantityValue != 0" +
                                     "      OR MCT.ToChangeQuantityValue != 0" +
                                     "      OR MCT.LocalCumulativeUsedQuantityValue != 0" +
                                     "      OR MCT.ToBeDeliveredQuantityValue != 0) " +
                                     "  AND MCT.Source <> '" + MaterialCostSource.OnOrder.EnumToLnString() + "' " +
                                     "ORDER BY MCT.MaterialCostLineNumber";


            // Child rows are matched by prefix: the activity pk, the PKS separator and a trailing
            // %, so every material cost whose pk starts that way is read. The query keeps rows
            // handled by one of the activity's engineers, or with a change quantity or a check
            // mark. A row also needs at least one non-zero quantity and a source other than
            // OnOrder.
            var materialCostRecords = CommonAppCore.DataConnection.Query<VisitReportMaterialCostModel>(
                materialCostSQL, activityPk + PKS.ToString() + "%");

            // Seeds the two material keys for this detail level. Example: detailString "Detail"
            // gives TotalDetailMaterialCost and TotalDetailMaterialCostTax.
            InitializeDocumentField(documentFields, "Total" + detailString + "MaterialCost");
            InitializeDocumentField(documentFields, "Total" + detailString + "MaterialCostTax");

            // With no rows the seeded zero amounts stay as they are and no totals are touched.
            if (materialCostRecords.Count > 0)
            {
                // storing the totals from all material costs in this service order
                double materialCostTotalValue = 0;
                double materialCostTotalTaxValue = 0;

                // Values are summed in plain doubles first and turned into report-currency amounts
                // only after the loop.
                foreach (var record in materialCostRecords)
                {
                    // The converted source group is stored on the row model itself.
                    record.SourceGroup = MaterialCostBusinessRules.ConvertMaterialCostSource(record.Source);
                    // sets the custom data for watermark and other forms. Only allow parts used
                    Dictionary<string, object> materialCostRecord = new Dictionary<string, object>();
                    // The helper adds keys only when the computed used quantity is non-zero, so an
                    // empty dictionary marks a row to skip.
                    AddMaterialCostCustomFields(materialCostRecord, record);

                    // Only rows that produced fields are listed and counted, so an unused part
                    // adds nothing to the totals.
                    if (materialCostRecord.Count > 0)
                    {
                        materialCosts.Add(materialCostRecord);
                        // the totals are summing up, only for used parts
                        materialCostTotalValue += record.InvoiceAmountValue ?? 0;
                        // Null invoice or tax values count as zero in the sums.
                        materialCostTotalTaxValue += record.TaxAmountValue ?? 0;
                    }
                }

                // The summed value is wrapped in the order currency, ignoring each row's own
                // invoice currency.
                LnAmount invoiceAmount = CreateInvoiceAmount(materialCostTotalValue);
                // only the total used parts invoice amount is saved
                AddToTotal(documentFields, "Total" + detailString + "MaterialCost", invoiceAmount);
                // The material total goes both to its own key and to the shared Total...Invoice
                // key, which collects labor, other cost and fixed price amounts too.
                AddToTotal(documentFields, "Total" + detailString + "Invoice", invoiceAmount);

                // The tax sum is wrapped in the same report currency as the invoice sum.
                LnAmount taxAmount = CreateInvoiceAmount(materialCostTotalTaxValue);
                // only the total used parts tax amount is saved
                AddToTotal(documentFields, "Total" + detailString + "MaterialCostTax", taxAmount);
                // Tax goes to its own key and to the shared Total...Tax. The grand total below
                // gets invoice plus tax, e.g. 120 + 25.20 adds 145.20.
                AddToTotal(documentFields, "Total" + detailString + "Tax", taxAmount);

                // the totals are added to the list of grand totals
                AddToTotal(documentFields, "Grand" + detailString + "Total", new LnAmount(invoiceAmount, invoiceAmount.Value + taxAmount.Value));
            }

            // The list is empty when no used parts were found.
            return materialCosts;
        }

        /// <summary>
        /// Sets the custom fields for set of watermark/activityRecord fields regarding material costs
        /// </summary>
        /// <param name="record">
        /// Where the custom fields will be stored
        /// </param>
        /// <param name="materialCost">
        /// Material cost record to fill the custom fields with
        /// </param>
        private void AddMaterialCostCustomFields(Dictionary<string, object> record, VisitReportMaterialCostModel materialCost)
        {
                // Parts in the Used group get no label; other groups are labelled from the
                // "MaterialCostSourceGroup" label group.
                MaterialCostSourceGroup materialGroup = MaterialCostBusinessRules.ConvertMaterialCostSource(materialCost.Source);
                string materialGroupLabel = materialGroup == MaterialCostSourceGroup.Used
                    ? ""
                    : _labelDictionary[materialGroup.EnumToLnString(), "MaterialCostSourceGroup"].LabelText;

                // The unit falls back from the actual quantity unit to the to-change unit when the
                // actual unit is null.
                var quantity = new LnQuantity(MaterialCostBusinessRules.CalculateTotalUsedQuantity(materialCost), materialCost.ActualQuantityUnitCode ?? materialCost.ToChangeQuantityUnitCode);

            // only include material costs that were used in the calculations
            if (quantity.Value != 0)
            {
                // Appends the lowercased group label and trims, so a Used part shows only the
                // quantity text, while other groups end with their label, e.g. quantity text "2"
                // with label "Returned" gives "2 returned".
                record.Add("Quantity", (quantity.ToString() + " " + materialGroupLabel.ToLower()).Trim());

                // ItemCode is trimmed of surrounding spaces before display.
                record.Add("Item", materialCost.ItemCode.Trim());
                record.Add("Description", materialCost.ItemDescription);
                record.Add("SerialNumber", materialCost.SerialNumberCode);
                record.Add("SerialNumberDescription", materialCost.SerializedItemDescription); // related with serialnumber
                record.Add("LotCode", materialCost.LotCode);

                // Adds Amount, Coverage and AmountOrCoverage keys in the report currency.
                AddAmountAndCoverageFields(record, materialCost);
            }
        }

        #region OthercostRegion
        /// <summary>
        /// Get a list containing other costs for the specific report
        /// </summary>
        ///<param name="activityPk">(Optional) activityPk, if needed</param>
        ///<param name="documentFields">(Optional) Any eventually already existing report fields (a.k.a header fields)</param>
        /// <param name="detailString">String to determine report fields type</param>
        /// <returns>Returns data of other cost's</returns>
        public List<Dictionary<string, object>> GetOtherCost(string activityPk, Dictionary<string, object> documentFields = null, string detailString = "")
		{
			// Combines plain other cost rows and travel time rows for each handled activity.
			List<Dictionary<string, object>> otherCosts = new List<Dictionary<string, object>>();
            // when no activity explicitly Pk is given all related activities must be handled
            // this is useful for the full visit report where all activity related data is collected
            if (string.IsNullOrEmpty(activityPk))
            {
                // retrieve all the other cost documents related of all the linked activities
                foreach (VisitReportActivity visitReportActivity in _visitReportActivities)
                {
                    // All activities share one documentFields, so their other cost totals
                    // accumulate visit wide.
                    otherCosts.AddRange(DoGetOtherCost(visitReportActivity.ActivityPk, documentFields, detailString));
                }
            }
            else
            {
                // only the other costs related to the given activity are retrieved
                otherCosts.AddRange(DoGetOtherCost(activityPk, documentFields, detailString));
            }

            return otherCosts;
        }

        /// <summary>
        /// Get a list containing other costs for the specific report
        /// </summary>
        ///<param name="activityPk">(Optional) activityPk, if needed</param>
        ///<param name="documentFields">(Optional) Any eventually already existing report fields (a.k.a header fields)</param>
        /// <param name="detailString">String to determine report fields type</param>
        /// <returns>Returns data of other cost's</returns>
        public List<Dictionary<string, object>> DoGetOtherCost(string activityPk, Dictionary<string, object> documentFields = null, string detailString = "")
        {
            // The result interleaves two kinds of rows: plain other costs first, then travel time
            // lines from the hours query.
            List<Dictionary<string, object>> otherCosts = new List<Dictionary<string, object>>();

            // A null pk becomes empty so that the lookup and the LIKE prefix below work on a
            // string.
            if (activityPk == null)
            {
                activityPk = "";
            }

            // Supplies the engineer filter and the service order and activity line bound to the
            // travel time query.
            VisitReportActivity visitReportActivity = _visitReportActivities.Where(x => x.ActivityPk == activityPk).FirstOrDefault();

            // Both other cost keys are seeded before querying, so they exist even when the
            // activity has no costs.
            InitializeDocumentField(documentFields, "Total" + detailString + "OtherCost");
            InitializeDocumentField(documentFields, "Total" + detailString + "OtherCostTax");

            // otherCost used on the activity
            string otherCostSQL = "SELECT OCT.OtherCostType, " +
                                  "       OCT.OtherCostTravelType, " +
                                  "       OCT.ActualFrequency, " +
                                  "       OCT.ActualQuantityDisplayFormat, " +
                                  "       OCT.ActualQuantityUnitCode, " +
                                  "       OCT.ActualQuantityValue, " +
                                  "       OCT.Description, " +
                                  "       OCT.InvoiceAmountValue, " +
                                  "       OCT.InvoiceAmountCurrencyCode, " +
                                  "       OCT.InvoiceAmountDisplayFormat, " +
                                  "       OCT.CoveredBy, " +
                                  "       OCT.TaxAmountValue, " +
                                  "       OCT.ItemCode " +
                                  "FROM OtherCost AS OCT " +
                                  "WHERE OCT.Pk LIKE ?1 " + 
                                  "  AND " + visitReportActivity.GetServiceEngineersSqlString("OCT.HandledByCode") + " " +
                                  "  AND (OCT.IsChecked = 1" +
                                  "       OR OCT.IsChecked IS NULL)" + 
                                  "  AND OCT.ActualQuantityValue != 0 " +
                                  "  AND NOT (OCT.OtherCostType = ?2 AND OCT.OtherCostTravelType = ?3) " +
                                  "ORDER BY OCT.OtherCostLineNumber";

            otherCostSQL = string.Format(otherCostSQL, Inspection.Status.Free.EnumToLnString());

            // The parameters are the child pk prefix, the Travel cost type and the Time travel
            // type. The query keeps rows of the activity's engineers with a non-zero actual
            // quantity and a check mark or a null mark, and excludes travel of type time, which
            // the hours-based query below covers.
            var otherCostRecords = CommonAppCore.DataConnection.Query<VisitReportOtherCostModel>(otherCostSQL
                      , activityPk + PKS.ToString() + "%" 
                      , OtherCost.CostType.Travel.EnumToLnString()
                      , OtherCost.TravelType.Time.EnumToLnString());

            // With no plain other costs, nothing is added to the totals from this part.
            if(otherCostRecords.Count > 0)
            {
                // storing the totals from all other costs in this service order
                double otherCostTotalValue = 0;
                double otherCostTotalTaxValue = 0;

                // Every returned row is listed and counted. There is no used-quantity filter as
                // for material costs.
                foreach (var record in otherCostRecords)
                {
                    Dictionary<string, object> otherCostRecord = new Dictionary<string, object>();
                    // The helper fills quantity, cost type, amounts and empty travel time keys for
                    // this row.
                    AddOtherCostCustomFields(otherCostRecord, record);
                    
                    // The row is added even when its quantity text is empty.
                    otherCosts.Add(otherCostRecord);
                    // the totals are summing up
                    otherCostTotalValue += record.InvoiceAmountValue ?? 0;
                    otherCostTotalTaxValue += record.TaxAmountValue ?? 0;
                }

                // Totals use the report currency, like the material totals.
                LnAmount invoiceAmount = CreateInvoiceAmount(otherCostTotalValue);
                AddToTotal(documentFields, "Total" + detailString + "OtherCost", invoiceAmount);
                AddToTotal(documentFields, "Total" + detailString + "Invoice", invoiceAmount);

                // Tax goes to the category key and to the shared Total...Tax; the grand total
                // below gets invoice plus tax.
                LnAmount taxAmount = CreateInvoiceAmount(otherCostTotalTaxValue);
                AddToTotal(documentFields, "Total" + detailString + "OtherCostTax", taxAmount);
                AddToTotal(documentFields, "Total" + detailString + "Tax", taxAmount);

                // the totals are added to the list of grand totals
                AddToTotal(documentFields, "Grand" + detailString + "Total", new LnAmount(invoiceAmount, invoiceAmount.Value + taxAmount.Value));
            }

            // HoursAccounting data gathering
            double otherCostTotalValueHours = 0;
            // Travel time lines are summed separately and then added to the same OtherCost,
            // Invoice, Tax and Grand keys as the plain rows.
            double otherCostTotalTaxValueHours = 0;

            // The union combines two sources. The first lists time-type other cost lines of the
            // activity's engineers for which no travel hours-accounting line exists for the same
            // engineer and travel line. The second lists the travel hours-accounting lines
            // themselves, flagged by IsHoursAccountingLine = 1. Hours lines sort first, then by
            // start time, other cost line and hours line. Lines need a check mark, or a null mark
            // and a line number below ?6.
            string travelTimeJourneySQL = "SELECT LCH.*, " +
                                          "       STK.Description AS ServiceTaskDescription " +
                                          "FROM ( " +
                                          "    SELECT OTC.ServiceOrderCode, " +
                                          "           OTC.ActivityLineNumber " +
                                          "           , OTC.OtherCostLineNumber, " +
                                          "           0 AS HoursAccountingLineNumber " +
                                          "           , 0 AS IsHoursAccountingLine " +
                                          "           , NULL AS Year, " +
                                          "           NULL AS Period " +
                                          "           , OTC.Pk AS OtherCostPk, " +
                                          "           NULL AS HoursAccountingPk " +
                                          "           , NULL AS CostType " +
                                          "           , NULL AS StartTime " +
                                          "           , OTC.EstimatedQuantityValue AS EstimatedTravelTimeInHours " +
                                          "           , OTC.ActualQuantityValue AS ActualTravelTimeInHours, " +
                                          "           OTC.ActualDuration AS Duration " +
                                          "           , NULL as ServiceTaskCode " +
                                          "           , NULL as LaborTypeCode " +
                                          "           , OTC.IsEstimated, " +
                                          "           0 AS IsChecked, " +
                                          "           NULL AS UpSyncQueueId, " +
                                          "           OTC.HandledByCode" +
                                          "           , ASS.TravelDuration AS AssignmentTravelDuration, " +
                                          "           ASS.PlannedTravelStartTime AS AssignmentPlannedTravelStartTime " +
                                          "           , OTC.HandledByCode AS ServiceEngineerId " +
                                          "           , OTC.TaxAmountValue " +
                                          "           , OTC.InvoiceAmountValue " +
                                          "           , OTC.InvoiceAmountCurrencyCode " +
                                          "           , OTC.InvoiceAmountDisplayFormat " +
                                          "           , OTC.CoveredBy " +
                                          "           , OTC.Description AS Description " +
                                          "           , CASE WHEN (OTC.ActualDuration <> 0 OR EXISTS " +
                                          "             ( SELECT HRA2.Pk FROM HoursAccounting AS HRA2 " +
                                          "               WHERE HRA2.ServiceOrderCode = ?1 " +
                                          "                 AND HRA2.ActivityLineNumber = ?2 " +
                                          "                 AND HRA2.ServiceEngineerId = OTC.HandledByCode " +
                                          "                 AND HRA2.CostType = ?3 " +
                                          "                 AND HRA2.TravelLineNumber = OTC.OtherCostLineNumber " +
                                          "                 AND HRA2.Processed " +
                                          "             )) THEN 1 ELSE 0 END AS IsProcessedHoursAccountingLine " +
                                          "           , 0 AS IsApprovedHoursAccountingLine " +
                                          "           , 0 AS IsTravelStart " +
                                          "           , NULL AS LocalChangeTime " +
                                          "           , 0 AS HasLock " +
                                          "           , SOR.ServiceDepartment AS DepartmentCode " +
                                          "    FROM OtherCost AS OTC " +
                                          "    JOIN Assignment AS ASS ON ASS.ServiceOrderCode = ?1 " +
                                          "      AND ASS.ActivityLineNumber = ?2 " +
                                          "      AND ASS.ServiceEngineerId = OTC.HandledByCode " +
                                          "    LEFT JOIN ServiceOrder AS SOR ON SOR.ServiceOrderCode = OTC.ServiceOrderCode " +
                                          "    WHERE OTC.ServiceOrderCode = ?1" +
                                          "      AND OTC.ActivityLineNumber = ?2 " +
                                          "      AND OTC.OtherCostTravelType = 'time' " +
                                          "      AND " + visitReportActivity.GetServiceEngineersSqlString("OTC.HandledByCode") + " " +
                                          "      AND NOT EXISTS ( SELECT * FROM HoursAccounting AS HRA " +
                                          "                       WHERE HRA.ServiceOrderCode = ?1 " +
                                          "                         AND HRA.ActivityLineNumber = ?2 " +
                                          "                         AND HRA.ServiceEngineerId = OTC.HandledByCode " +
                                          "                         AND HRA.CostType = ?3 " +
                                          "                         AND HRA.TravelLineNumber = OTC.OtherCostLineNumber ) " +
                                          "    UNION " +
                                          "    SELECT HRA.ServiceOrderCode, " +
                                          "           HRA.ActivityLineNumber " +
                                          "           , COALESCE(OTC.OtherCostLineNumber, ?4) AS OtherCostLineNumber, " +
                                          "           HRA.HoursAccountingLineNumber " +
                                          "           , 1 AS IsHoursAccountingLine " +
                                          "           , Year, " +
                                          "           Period " +
                                          "           , NULL AS OtherCostPk, " +
                                          "           HRA.Pk AS HoursAccountingPk " +
                                          "           , CostType " +
                                          "           , HRA.StartTime " +
                                          "           , 0 AS EstimatedTravelTimeInHours, " +
                                          "           0 AS ActualTravelTimeInHours " +
                                          "           , HRA.Duration " +
                                          "           , HRA.ServiceTaskCode as ServiceTaskCode " +
                                          "           , HRA.LaborTypeCode as LaborTypeCode " +
                                          "           , COALESCE(OTC.IsEstimated, 0) AS IsEstimated, " +
                                          "           HRA.IsChecked, " +
                                          "           HRA.UpSyncQueueId, " +
                                          "           COALESCE(HRA.ServiceEngineerId, '') AS HandledByCode" +
                                          "           , NULL AS AssignmentTravelDuration, " +
                                          "           NULL AS AssignmentPlannedTravelStartTime " +
                                          "           , HRA.ServiceEngineerId AS ServiceEngineerId " +
                                          "           , HRA.TaxAmountValue " +
                                          "           , HRA.InvoiceAmountValue " +
                                          "           , HRA.InvoiceAmountCurrencyCode " +
                                          "           , HRA.InvoiceAmountDisplayFormat " +
                                          "           , HRA.CoveredBy " +
                                          "           , OTC.Description AS Description " +
                                          "           , HRA.Processed AS IsProcessedHoursAccountingLine " +
                                          "           , HRA.Approved AS IsApprovedHoursAccountingLine " +
                                          "           , HRA.IsTravelStart " +
                                          "           , HRA.LocalChangeTime AS LocalChangeTime " +
                                          "           , CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock" +
                                          "           , HRA.DepartmentCode AS DepartmentCode " +
                                          "    FROM HoursAccounting AS HRA " +
                                          "    LEFT JOIN OtherCost AS OTC ON OTC.ServiceOrderCode = HRA.ServiceOrderCode " +
                                          "      AND OTC.ActivityLineNumber = HRA.ActivityLineNumber " +
                                          "      AND OTC.OtherCostLineNumber = HRA.TravelLineNumber " +
                                          "      AND OTC.OtherCostTravelType = 'time' " +
                                          "    LEFT JOIN LockIndicator AS LIR ON ObjectType = ?5 " +
                                          "      AND ObjectPk = HRA.ServiceOrderCode " +
                                          "      AND EntityType = 'HoursAccounting' " +
                                          "      AND EntityPk = HRA.Pk " +
                                          "    WHERE HRA.ServiceOrderCode = ?1 " +
						                  "      AND HRA.ActivityLineNumber = ?2" +
                                          "      AND" + visitReportActivity.GetServiceEngineersSqlString("HRA.ServiceEngineerId") + " " +
                                          "      AND HRA.CostType = ?3 " +
                                          "      AND (HRA.IsChecked > 0 " +
                                          "        OR (HRA.IsChecked IS NULL AND HRA.HoursAccountingLineNumber < ?6 ))" +
                                          ") AS LCH " +
                                          "LEFT JOIN ServiceTask AS STK ON LCH.ServiceTaskCode = STK.ServiceTaskCode " +
                                          "ORDER BY IsHoursAccountingLine DESC," +
                                          "         StartTime, " +
                                          "         OtherCostLineNumber, " +
                                          "         HoursAccountingLineNumber";

            // selects all travel types with type = time
            var travelCostRecords = CommonAppCore.DataConnection.Query<VisitReportTravelTimeModel>(travelTimeJourneySQL
                , visitReportActivity.ServiceOrderCode
                , visitReportActivity.ActivityLineNumber
                , HoursAccountingCostType.Trav.EnumToLnString()
                , HoursAccounting.DUMMY_COST_LINE_OR_TRAVEL_LINE
                , "ServiceOrder"
                , CommonAppCore.LOCAL_KEY_OFFSET);

            // ?1 and ?2 are the activity's service order and line. ?3 is the Trav cost type. ?4 is
            // the line number used when an hours line has no matching other cost. ?5 is the object
            // type for the lock lookup. ?6 is the line number bound for unchecked lines.
            if (travelCostRecords.Count > 0)
            {
                // Every travel time row is listed after the plain other costs, in the query's
                // order.
                foreach (var record in travelCostRecords)
                {
                    Dictionary<string, object> travelCostRecord = new Dictionary<string, object>();
                    // Quantity becomes the formatted duration, and the travel start and end keys
                    // are filled from StartTime when one is present.
                    AddTravelCostCustomFields(travelCostRecord, record);
                    otherCosts.Add(travelCostRecord);

                    // As above, null invoice or tax values count as zero.
                    otherCostTotalValueHours += record.InvoiceAmountValue ?? 0;
                    otherCostTotalTaxValueHours += record.TaxAmountValue ?? 0;
                }

                // Adds to the same keys as the plain rows. Example: plain other costs 80 plus
                // travel time 40 leave TotalOtherCost raised by 120.
                LnAmount invoiceAmount = CreateInvoiceAmount(otherCostTotalValueHours);
                AddToTotal(documentFields, "Total" + detailString + "OtherCost", invoiceAmount);
                AddToTotal(documentFields, "Total" + detailString + "Invoice", invoiceAmount);

                // Travel tax is added to OtherCostTax and to the shared Tax key, matching the
                // plain other costs.
                LnAmount taxAmount = CreateInvoiceAmount(otherCostTotalTaxValueHours);
                AddToTotal(documentFields, "Total" + detailString + "OtherCostTax", taxAmount);
                AddToTotal(documentFields, "Total" + detailString + "Tax", taxAmount);

                // The grand total gains invoice plus tax of the travel lines.
                AddToTotal(documentFields, "Grand" + detailString + "Total", new LnAmount(invoiceAmount, invoiceAmount.Value + taxAmount.Value));
            }

            // The returned list holds plain other costs first, followed by the travel time lines.
            return otherCosts;
        }

        /// <summary>
        /// Sets the custom fields for set of watermark fields regarding other costs
        /// </summary>
        /// <param name="record">
        /// Where the custom fields will be stored
        /// </param>
        /// <param name="otherCost">
        /// Other cost record to fill the custom fields with
        /// </param>
        private void AddOtherCostCustomFields(Dictionary<string, object> record, VisitReportOtherCostModel otherCost)
        {
            // Travel of the CoutCharge type shows its frequency as the quantity, or empty when no
            // frequency is set.
            if (otherCost.OtherCostType == OtherCost.CostType.Travel
             && otherCost.OtherCostTravelType == OtherCost.TravelType.CoutCharge)
            {
                // A null frequency gives an empty quantity rather than the text of a null value.
                record.Add("Quantity", otherCost.ActualFrequency == null ? "" : otherCost.ActualFrequency.ToString());
            }
            // if mileage is selected and frequency is set then the quantity will be added with frequency included in brackets
            else if (otherCost.OtherCostType == OtherCost.CostType.Travel
                  && otherCost.OtherCostTravelType == OtherCost.TravelType.Mileage)
            {
                // Mileage shows the quantity alone, or, when OtherCostBusinessRules reports
                // frequency as applicable, the "QuantityTimesFrequency" message filled with
                // quantity and frequency. A null quantity gives an empty string.
                record.Add("Quantity", otherCost.ActualQuantity == null
                    ? ""
                    : OtherCostBusinessRules.IsFrequencyApplicable(otherCost) ? CommonAppCore.MessageDictionary["QuantityTimesFrequency", otherCost.ActualQuantity.ToString(), otherCost.ActualFrequency.ToString()]
                    : otherCost.ActualQuantity.ToString());
            }
            else
            {
                // Every other cost type shows its actual quantity, or empty when none is set.
                record.Add("Quantity", otherCost.ActualQuantity == null ? "" : otherCost.ActualQuantity.ToString());
            }

            // Cost type text always comes from the label dictionary, keyed differently for travel
            // and other costs.
            string costTypeString = "";
            // Travel costs are labelled by their travel type within the "TravelType" group.
            if (otherCost.OtherCostType == OtherCost.CostType.Travel)
            {
                // Label key is the travel type text as stored on the row.
                costTypeString = _labelDictionary[otherCost.OtherCostTravelTypeString, "TravelType"].LabelText;
            }
            else
            {
                // Non-travel costs use the key "cost.type." followed by the type text, in the
                // "CostType" group.
                costTypeString = _labelDictionary["cost.type." + otherCost.OtherCostTypeString, "CostType"].LabelText;
            }

            // CostType holds the label text, not the stored code.
            record.Add("CostType", costTypeString);
            // Null item code and description become empty strings so templates never receive null
            // here.
            record.Add("Item", otherCost.ItemCode ?? "");
            record.Add("Description", otherCost.Description ?? "");
            // fields used by hours accounting (type time)
            record.Add("TravelStartTime", "");
            // The travel time keys are present but empty, giving plain other cost rows the same
            // key set as travel time rows in the same list.
            record.Add("TravelEndTime", "");
            record.Add("TravelStartDate", "");
            record.Add("TravelEndDate", "");
            record.Add("TravelTimeStartTime", "");
            record.Add("TravelTimeEndTime", "");
            record.Add("TravelDayStartDate", "");

            // Amount keys use the report currency like every other cost row.
            AddAmountAndCoverageFields(record, otherCost);
        }

        /// <summary>
        /// Sets the custom fields for set of watermark fields regarding travel time costs
        /// </summary>
        /// <param name="record">
        /// Where the custom fields will be stored
        /// </param>
        /// <param name="travelCost">
        /// Travel time record to fill the custom fields with
        /// </param>
        private void AddTravelCostCustomFields(Dictionary<string, object> record, VisitReportTravelTimeModel travelCost)
        {
            // Quantity is the duration as hours:minutes text built by TimespanToText, e.g. 1 h 30
            // min gives "1:30".
            record.Add("Quantity", TimespanToText(travelCost.Duration));

            // Every travel time row uses the label for "time" in the TravelType group as its cost
            // type.
            string travelTypeString = _labelDictionary["time", "TravelType"].LabelText;

            record.Add("CostType", travelTypeString);
            record.Add("Item", "");
            // Falls back to the travel type label when the line has no description.
            record.Add("Description", travelCost.Description ?? travelTypeString);
            // Start uses the "G" pattern with seconds, while TravelEndTime below uses "g" without
            // seconds.
            record.Add("TravelStartTime", travelCost.StartTime.HasValue ? travelCost.StartTime.Value.GetDisplayDateTime().ToString("G") : "");
            // End is the start plus the duration, converted to display time. Example: start 08:00
            // with duration 1:30 ends at 09:30.
            record.Add("TravelEndTime", travelCost.StartTime.HasValue ? travelCost.StartTime.Value.Add(travelCost.Duration).GetDisplayDateTime().ToString("g") : "");
            // Date-only keys use the short date pattern of the current culture. A trip that passes
            // midnight gets different start and end dates.
            record.Add("TravelStartDate", travelCost.StartTime.HasValue ? travelCost.StartTime.Value.GetDisplayDateTime().Date.ToString("d") : ""); //Date only
            record.Add("TravelEndDate", travelCost.StartTime.HasValue ? travelCost.StartTime.Value.Add(travelCost.Duration).GetDisplayDateTime().Date.ToString("d") : ""); //Date only
            // Time-only keys use the short time pattern "t". All keys in this group are empty when
            // StartTime is null.
            record.Add("TravelTimeStartTime", travelCost.StartTime.HasValue ? travelCost.StartTime.Value.GetDisplayDateTime().ToString("t") : ""); //Time only
            record.Add("TravelTimeEndTime", travelCost.StartTime.HasValue ? travelCost.StartTime.Value.Add(travelCost.Duration).GetDisplayDateTime().ToString("t") : ""); //Time only
            // The weekday name comes from the label dictionary, keyed by the DayOfWeek enum name,
            // e.g. "Monday".
            record.Add("TravelDayStartDate", travelCost.StartTime.HasValue ? _labelDictionary[travelCost.StartTime.Value.GetDisplayDateTime().DayOfWeek.ToString()].LabelText : ""); //Name of day

            // Amount and coverage keys complete the travel time row, as they do for plain other
            // costs.
            AddAmountAndCoverageFields(record, travelCost);
        }
        #endregion

        #region LabourCostRegion

        /// <summary>
        /// Get a recordList containing labor cost for the specific report
        /// </summary>
        ///<param name="activityPk">(Optional) activityPk, if needed</param>
        ///<param name="documentFields">(Optional) Any eventually already existing report fields (a.k.a header fields)</param>
        /// <param name="detailString">String to determine report fields type</param>
        /// <returns>Returns data of labor cost's</returns>
        public List<Dictionary<string, object>> GetLaborCost(string activityPk, Dictionary<string, object> documentFields = null, string detailString = "")
		{
            // Labor lines of every handled activity are collected in Initialize order.
            List<Dictionary<string, object>> laborCosts = new List<Dictionary<string, object>>();

            // when no activity explicitly Pk is given all related activities must be handled
            // this is useful for the full visit report where all activity related data is collected
            if (string.IsNullOrEmpty(activityPk))
            {
                // retrieve all the labor cost documents related of all the linked activities
                foreach (VisitReportActivity visitReportActivity in _visitReportActivities)
                {
                    // The shared documentFields collects labor totals for the whole visit.
                    laborCosts.AddRange(DoGetLaborCost(visitReportActivity.ActivityPk, documentFields, detailString));
                }
            }
            else
            {
                // only the labor costs related to the given activity are retrieved
                laborCosts.AddRange(DoGetLaborCost(activityPk, documentFields, detailString));
            }

            return laborCosts;
        }

        /// <summary>
        /// Get a recordList containing labor cost for the specific report
        /// </summary>
        ///<param name="activityPk">(Optional) activityPk, if needed</param>
        ///<param name="documentFields">(Optional) Any eventually already existing report fields (a.k.a header fields)</param>
        /// <param name="detailString">String to determine report fields type</param>
        /// <returns>Returns data of labor cost's</returns>
        public List<Dictionary<string, object>> DoGetLaborCost(string activityPk, Dictionary<string, object> documentFields = null, string detailString = "")
        {
            // Rows come from labor cost lines and hours-accounting lines of the activity, one
            // dictionary per line.
            List<Dictionary<string, object>> laborCosts = new List<Dictionary<string, object>>();

            // The activity's assignments supply the engineer filter used in both parts of the
            // union.
            VisitReportActivity visitReportActivity = _visitReportActivities.Where(x => x.ActivityPk == activityPk).FirstOrDefault();

            // laborCost used on the activity
            string laborCostSQL = "SELECT " +
                                  "  LCH.*, " +
                                  "  TYPE.Description AS LaborType," +
                                  "  TYPE.OvertimeCode, " +
                                  "  STK.Description AS ServiceTask " +
                                  "FROM ( " +
                                  "  SELECT  " +
                                  "    LRC.LaborTypeCode, " +
                                  "    NULL AS HoursAccountingStartTime, " +
                                  "    LRC.ActualDuration AS Duration, " +
                                  "    LRC.InvoiceAmountValue, " +
                                  "    LRC.InvoiceAmountCurrencyCode, " +
                                  "    LRC.InvoiceAmountDisplayFormat, " +
                                  "    LRC.CoveredBy, " +
                                  "    LRC.TaxAmountValue, " +
                                  "    LRC.ServiceTaskCode, " +
                                  "    LRC.LaborLineNumber " +
                                  "  FROM LaborCost AS LRC " +
                                  "  WHERE LRC.Pk LIKE ?1" +
                                  "    AND" + visitReportActivity.GetServiceEngineersSqlString("LRC.HandledByCode") + " " +
                                  "    AND LRC.ActualDuration <> 0 " +
                                  "    AND NOT EXISTS ( SELECT * FROM HoursAccounting AS HRA" +
                                  "                     WHERE HRA.Pk LIKE ?1" +
                                  "                     AND HRA.ServiceEngineerId = LRC.HandledByCode " +
                                  "                     AND HRA.CostType = ?2 " +
                                  "                     AND HRA.LaborLineNumber = LRC.LaborLineNumber " +
                                  "                     AND HRA.ServiceTaskCode = LRC.ServiceTaskCode ) " +
                                  "  UNION " +
                                  "  SELECT  " +
                                  "    HRA.LaborTypeCode, " +
                                  "    HRA.StartTime AS HoursAccountingStartTime, " +
                                  "    HRA.Duration, " +
                                  "    HRA.InvoiceAmountValue, " +
                                  "    HRA.InvoiceAmountCurrencyCode, " +
                                  "    HRA.InvoiceAmountDisplayFormat, " +
                                  "    HRA.CoveredBy, " +
                                  "    HRA.TaxAmountValue, " +
                                  "    HRA.ServiceTaskCode, " +
                                  "    HRA.LaborLineNumber " +
                                  "  FROM HoursAccounting AS HRA " +
                                  "  WHERE HRA.Pk LIKE ?1" +
                                  "    AND" + visitReportActivity.GetServiceEngineersSqlString("HRA.ServiceEngineerId") + 
                                  "    AND HRA.CostType = ?2 " +
                                  "    AND (HRA.IsChecked > 0 " +
                                  "      OR (HRA.IsChecked IS NULL AND HRA.HoursAccountingLineNumber < ?3 )) " +
                                  ") AS LCH " +
                                  "  LEFT JOIN LaborType AS TYPE ON TYPE.LaborTypeCode = LCH.LaborTypeCode " +
                                  "  LEFT JOIN ServiceTask AS STK ON STK.ServiceTaskCode = LCH.ServiceTaskCode " +
                                  "ORDER BY HoursAccountingStartTime, LaborLineNumber ";
            

            laborCostSQL = string.Format(laborCostSQL, Inspection.Status.Free.EnumToLnString());

            // The first union part lists labor cost lines with a non-zero duration of the
            // activity's engineers that have no Labo hours-accounting line for the same engineer,
            // labor line and task. The second lists those Labo hours lines that carry a check
            // mark, or a null mark and a line number below ?3. Rows sort by hours start time, then
            // labor line.
            var laborCostRecords = CommonAppCore.DataConnection.Query<VisitReportHoursAccountingModel>(laborCostSQL
                , activityPk + PKS.ToString() + "%" 
                , HoursAccountingCostType.Labo.EnumToLnString()
                , CommonAppCore.LOCAL_KEY_OFFSET);

            // Labor keys are seeded after the query, before any total is added.
            InitializeDocumentField(documentFields, "Total" + detailString + "LaborCost");
            InitializeDocumentField(documentFields, "Total" + detailString + "LaborCostTax");

            // An activity without labor lines leaves the seeded zero amounts in place.
            if (laborCostRecords.Count > 0)
            {
                // storing the totals from all labor costs in this service order
                double laborCostTotalValue = 0;
                double laborCostTotalTaxValue = 0;

                // Each labor row becomes one dictionary, in the query's start time order.
                foreach(VisitReportHoursAccountingModel record in laborCostRecords)
                {
                    Dictionary<string, object> laborCostRecord = new Dictionary<string, object>();
                    // Fills start, end, duration, labor type, overtime and task keys plus the
                    // amount keys.
                    AddLaborCostCustomFields(laborCostRecord, record);
                    laborCosts.Add(laborCostRecord);

                    // Null invoice or tax values count as zero.
                    laborCostTotalValue += record.InvoiceAmountValue ?? 0;
                    laborCostTotalTaxValue += record.TaxAmountValue ?? 0;
                }

                // Labor invoice totals go to the LaborCost key and the shared Invoice key.
                LnAmount invoiceAmount = CreateInvoiceAmount(laborCostTotalValue);
                AddToTotal(documentFields, "Total" + detailString + "LaborCost", invoiceAmount);
                AddToTotal(documentFields, "Total" + detailString + "Invoice", invoiceAmount);

                LnAmount taxAmount = CreateInvoiceAmount(laborCostTotalTaxValue);
                AddToTotal(documentFields, "Total" + detailString + "LaborCostTax", taxAmount);
                AddToTotal(documentFields, "Total" + detailString + "Tax", taxAmount);

                // The grand total gains labor invoice plus tax, e.g. 300 + 63 adds 363.
                AddToTotal(documentFields, "Grand" + detailString + "Total", new LnAmount(invoiceAmount, invoiceAmount.Value + taxAmount.Value));
            }

            return laborCosts;
        }

        /// <summary>
        /// Sets the custom fields for set of watermark fields regarding laborcosts
        /// </summary>
        /// <param name="record">
        /// Where the custom fields will be stored
        /// </param>
        /// <param name="hoursAccounting">
        /// Hours accounting record to fill the custom fields with
        /// </param>
        private void AddLaborCostCustomFields(Dictionary<string, object> record, VisitReportHoursAccountingModel hoursAccounting)
        {

            // Labor cost lines have no start time, so all start and end keys stay empty for them.
            // Only hours-accounting lines fill these keys.
            record.Add("StartTime", hoursAccounting.HoursAccountingStartTime.HasValue ? hoursAccounting.HoursAccountingStartTime.Value.GetDisplayDateTime().ToString("G") : "");
            // End is start plus duration, converted to display time. Example: 13:00 plus 2:15
            // gives 15:15.
            record.Add("EndTime", hoursAccounting.HoursAccountingStartTime.HasValue ? hoursAccounting.HoursAccountingStartTime.Value.Add(hoursAccounting.Duration).GetDisplayDateTime().ToString("G") : "");
            // Date-only and time-only variants use the "d" and "t" patterns of the current
            // culture.
            record.Add("StartDate", hoursAccounting.HoursAccountingStartTime.HasValue ? hoursAccounting.HoursAccountingStartTime.Value.GetDisplayDateTime().Date.ToString("d") : ""); //date only
            record.Add("EndDate", hoursAccounting.HoursAccountingStartTime.HasValue ? hoursAccounting.HoursAccountingStartTime.Value.Add(hoursAccounting.Duration).GetDisplayDateTime().Date.ToString("d") : ""); //date only
            record.Add("TimeStartTime", hoursAccounting.HoursAccountingStartTime.HasValue ? hoursAccounting.HoursAccountingStartTime.Value.GetDisplayDateTime().ToString("t") : ""); //time only
            record.Add("TimeEndTime", hoursAccounting.HoursAccountingStartTime.HasValue ? hoursAccounting.HoursAccountingStartTime.Value.Add(hoursAccounting.Duration).GetDisplayDateTime().ToString("t") : ""); //time only
            record.Add("DayStartDate", hoursAccounting.HoursAccountingStartTime.HasValue ? _labelDictionary[hoursAccounting.HoursAccountingStartTime.Value.GetDisplayDateTime().DayOfWeek.ToString()].LabelText : ""); //Name of day

            // The duration text uses the hours:minutes format from TimespanToText, e.g. 2 h 5 min
            // gives "2:05".
            record.Add("Duration", TimespanToText(hoursAccounting.Duration));
            // LaborType holds the labor type description from the LaborType join, or empty when
            // none matched.
            record.Add("LaborType", hoursAccounting.LaborType ?? "");
            // The labor type description is repeated as OvertimeType only when the overtime code
            // is something other than Normal; normal labor leaves the key empty.
            record.Add("OvertimeType", hoursAccounting.OvertimeCode != LaborTypeOvertime.Normal ? hoursAccounting.LaborType ?? "" : "");
            // Task is the service task description from the ServiceTask join.
            record.Add("Task", hoursAccounting.ServiceTask ?? "");

            // The amount keys use the report currency like every other cost row.
            AddAmountAndCoverageFields(record, hoursAccounting);
        }

        #endregion

        #region InspectionsRegion
        /// <summary>
        /// Get a recordList containing Inspection for the specific report
        /// </summary>
        ///<param name="activityPk">(Optional) activityPk, if needed</param>
        ///<param name="documentFields">(Optional) Any eventually already existing report fields (a.k.a header fields)</param>
        /// <param name="detailString">String to determine report fields type</param>
        /// <returns>Returns data of labor inspection's</returns>
        public List<Dictionary<string, object>> GetInspections(string activityPk, Dictionary<string, object> documentFields = null, string detailString = "")
        {
            // Inspections are listed per activity in Initialize order.
            List<Dictionary<string, object>> inspections = new List<Dictionary<string, object>>();

            // when no activity explicitly Pk is given all related activities must be handled
            // this is useful for the full visit report where all activity related data is collected
            if (string.IsNullOrEmpty(activityPk))
            {
                // retrieve all the inspections related of all the linked activities
                foreach (VisitReportActivity visitReportActivity in _visitReportActivities)
                {
                    // Inspections are listed only; they add nothing to the totals in
                    // documentFields.
                    inspections.AddRange(DoGetInspections(visitReportActivity.ActivityPk, documentFields, detailString));
                }
            }
            else
            {
                // only the inspections related to the given activity are retrieved
                inspections.AddRange(DoGetInspections(activityPk, documentFields, detailString));
            }

            return inspections;
        }

        /// <summary>
        /// Get a recordList containing Inspection for the specific report
        /// </summary>
        ///<param name="activityPk">(Optional) activityPk, if needed</param>
        ///<param name="documentFields">(Optional) Any eventually already existing report fields (a.k.a header fields)</param>
        /// <param name="detailString">String to determine report fields type</param>
        /// <returns>Returns data of labor inspection's</returns>
        public List<Dictionary<string, object>> DoGetInspections(string activityPk, Dictionary<string, object> documentFields = null, string detailString = "")
		{
            // One dictionary per inspection line of the activity, ordered by SortLineNumber.
            List<Dictionary<string, object>> inspections = new List<Dictionary<string, object>>();

            // The lookup supplies the engineer filter for the inspection query.
            VisitReportActivity visitReportActivity = _visitReportActivities.Where(x => x.ActivityPk == activityPk).FirstOrDefault();

            // inspections done on the activity
            string measurementsSql = "SELECT INS.*, " +
                                     "       ITM.Description AS ItemDescription, " +
                                     "       MTP.UnitCode AS MeasurementUnitCode," +
                                     "       MTP.Description AS MeasurementTypeDescription," +
                                     "       MTP.Type AS MeasurementValueType," +
                                     "       SIM.Description AS SerializedItemDescription, " +
                                     "       MVL.Description AS MeasuredValueAlphaDescription, " +
                                     "       MPS.Description AS PositionDescription, " +
                                     "       MUT.Description AS MeasurementUnitDescription " +
                                     "FROM Inspection AS INS " +
                                     "LEFT JOIN Item AS ITM ON ITM.ItemCode = INS.ItemCode " +
                                     "LEFT JOIN MeasurementType AS MTP ON MTP.MeasurementCode = INS.MeasurementCode " +
                                     "LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = INS.ItemCode " +
                                     "     AND SIM.SerialNumber = INS.SerialNumber " +
                                     "LEFT JOIN MeasurementValue AS MVL ON MVL.MeasurementCode = INS.MeasurementCode " +
                                     "     AND MVL.Value = INS.MeasuredValueAlphaNumeric " +
                                     "LEFT JOIN MeasurementPosition AS MPS ON MPS.PositionCode = INS.PositionCode " +
                                     "LEFT JOIN MeasurementUnit AS MUT ON MUT.UnitCode = MTP.UnitCode " +
                                     "WHERE INS.Pk LIKE ?1 " +
                                     "  AND " + visitReportActivity.GetServiceEngineersSqlString("INS.HandledByCode") + " " +
                                     "  AND (INS.IsChecked > 0 " +
                                     "    OR (INS.IsChecked IS NULL AND INS.SortLineNumber < ?2 )) " +
                                     "ORDER BY INS.SortLineNumber";

            // Matches inspections by pk prefix, limited to the activity's engineers. An unchecked
            // line (null mark) is kept only when its sort line number is below the bound
            // LOCAL_KEY_OFFSET value.
            var measurementRecords = CommonAppCore.DataConnection.Query<VisitReportInspectionModel>(measurementsSql, activityPk + PKS.ToString() + "%"
                                                                                                , CommonAppCore.LOCAL_KEY_OFFSET);

            // No rows means an empty list for this activity.
            if (measurementRecords.Count > 0)
            {
                foreach (VisitReportInspectionModel record in measurementRecords)
                {
                    Dictionary<string, object> measurementRecord = new Dictionary<string, object>();
                    // Each inspection row is turned into template keys with null texts replaced by
                    // empty strings.
                    AddInspectionsCustomFields(measurementRecord, record);
                    inspections.Add(measurementRecord);
                }
            }

            return inspections;
        }

        /// <summary>
        /// Sets the custom fields for set of watermark fields regarding inspections
        /// </summary>
        /// <param name="record">
        /// Where the custom fields will be stored
        /// </param>
        /// <param name="inspection">
        /// Inspection record to fill the custom fields with
        /// </param>
        private void AddInspectionsCustomFields(Dictionary<string, object> record, VisitReportInspectionModel inspection)
        {
            // Code and description pairs are stored side by side, with null turned into an empty
            // string.
            record.Add("Item", inspection.ItemCode ?? "");
            record.Add("ItemDescription", inspection.ItemDescription ?? "");

            // Serial number and its description come from the inspection and the SerializedItem
            // join.
            record.Add("SerialNumber", inspection.SerialNumber ?? "");
            record.Add("SerialNumberDescription", inspection.SerializedItemDescription ?? "");

            // Measurement type, unit and position each show a code and a joined description.
            record.Add("MeasurementType", inspection.MeasurementCode ?? "");
            record.Add("MeasurementTypeDescription", inspection.MeasurementTypeDescription ?? "");

            record.Add("MeasurementUnit", inspection.MeasurementUnitCode ?? "");
            record.Add("MeasurementUnitDescription", inspection.MeasurementUnitDescription ?? "");

            record.Add("Position", inspection.PositionCode ?? "");
            record.Add("PositionDescription", inspection.PositionDescription ?? "");

            // A missing measured time gives an empty string. Otherwise the display time is
            // formatted with the default DateTime ToString of the current culture.
            record.Add("MeasurementTime", inspection.MeasuredTime == null ? "" : inspection.MeasuredTime.Value.GetDisplayDateTime().ToString());

            record.Add("InspectionText", inspection.Text ?? "");

            // An unparsable or missing value type falls back to Unknown, which is treated like a
            // numeric measurement below.
            var valueType = Utils.ParseLnEnum<MeasuredValueType>(inspection.MeasurementValueType, MeasuredValueType.Unknown);

            // set the respectively measured value
            record.Add("MeasuredValue", valueType == MeasuredValueType.Alphanumeric
                ? inspection.MeasuredValueAlphaNumeric.ToString()
                : inspection.MeasuredValueNumeric.ToString());

            // For alphanumeric values the description of the measured value from the
            // MeasurementValue join is used, which may be null when no description exists. For
            // numeric values both keys carry the same number text.
            record.Add("MeasuredValueOrDescription", valueType == MeasuredValueType.Alphanumeric
                ? inspection.MeasuredValueAlphaDescription
                : inspection.MeasuredValueNumeric.ToString());
        }
        #endregion
        #region ExternalActivityNote
        /// <summary>
        /// Returns list of Visit Documents contaning Activity Notes for the specific activityPk.
        /// </summary>
        /// <param name="activityPk">(Optional) activityPk, if needed</param>
        /// <param name="documentFields">(Optional) Any eventually already existing report fields (a.k.a header fields)</param>
        /// <param name="detailString">String to determine report fields type</param>
        /// <returns>Returns data of external activity note's</returns>
        public List<Dictionary<string, object>> GetExternalActivityNotes(string activityPk, Dictionary<string, object> documentFields = null, string detailString = "")
        {
            // The list stays empty while the ExternalNotes feature is inactive, whatever the pk.
            var externalNotes = new List<Dictionary<string, object>>();
            // Feature switch: when off, no note queries run at all.
            if(FeatureActive.Instance.IsActive("ExternalNotes"))
            {
                // when no activity explicitly Pk is given all related activities must be handled
                // this is useful for the full visit report where all activity related data is collected
                if (string.IsNullOrEmpty(activityPk))
                {
                    // retrieve all the external activity notes related of all the linked activities
                    foreach (VisitReportActivity visitReportActivity in _visitReportActivities)
                    {
                        // Notes of all activities are appended in Initialize order.
                        externalNotes.AddRange(DoGetExternalActivityNotes(visitReportActivity.ActivityPk, documentFields, detailString));
                    }
                }
                else
                {
                    // only the external activity notes related to the given activity are retrieved
                    externalNotes.AddRange(DoGetExternalActivityNotes(activityPk, documentFields, detailString));
                }
            }           

            return externalNotes;
        }

        /// <summary>
        /// Returns list of Visit Documents contaning Activity Notes for the specific activityPk.
        /// </summary>
        /// <param name="activityPk">activityPk, if needed</param>
        /// <param name="documentFields">(Optional) Any eventually already existing report fields (a.k.a header fields)</param>
        /// <param name="detailString">>String to determine report fields type</param>
        /// <returns>Returns data of external activity note's</returns>
        private List<Dictionary<string, object>> DoGetExternalActivityNotes(string activityPk, Dictionary<string, object> documentFields = null, string detailString = "")
        {
            // One dictionary per external note of the activity.
            List<Dictionary<string, object>> externalNotes = new List<Dictionary<string, object>>();

            // sorting the activity notes field from internal to external, last activity ones first
            string activityNoteSql = "SELECT ANT.* " +
                                     "FROM ActivityNote AS ANT " +
                                     "WHERE ANT.Pk LIKE ?1 " +
                                     "  AND ANT.IsExternalNote = 1 " +
                                     "ORDER BY ANT.BusinessObjectDetailReference DESC, ANT.LastModificationDate ASC";

            // Matches every note whose pk starts with the activity pk and separator. No engineer
            // filter applies, so notes of every engineer appear, and only rows marked
            // IsExternalNote = 1 are returned. Ordering is by BusinessObjectDetailReference
            // descending, then oldest modification first.
            var externalNoteRecords = CommonAppCore.DataConnection.Query<VisitReportExternalActivityNoteModel>(activityNoteSql, activityPk + PKS.ToString() + "%" );
            // No external notes means an empty list.
            if (externalNoteRecords.Count > 0)
            {
                foreach (VisitReportExternalActivityNoteModel record in externalNoteRecords)
                {
                    var activityNote = new Dictionary<string, object>();

                    // Each note is exposed under the two text keys set by the helper.
                    AddExternalActivityNoteCustomFields(activityNote,record);
                    // external notes
                    externalNotes.Add(activityNote);
                }
            }

            return externalNotes;
        }

        /// <summary>
        /// Sets the custom fields for set of watermark fields regarding external activity notes
        /// </summary>
        /// <param name="record">
        /// Where the custom fields will be stored
        /// </param>
        /// <param name="externalNote">
        /// External note record to fill the custom fields with
        /// </param>
        private void AddExternalActivityNoteCustomFields(Dictionary<string, object> record, VisitReportExternalActivityNoteModel externalNote)
        {
            // The same note text is stored under two keys, ExternalNote and NoteText.
            record.Add("ExternalNote", externalNote.Text);
            // backward compatibibility
            record.Add("NoteText", externalNote.Text);
        }
        #endregion
        #region DiagnosisRegion

        /// <summary>
        /// Get a recordList containing diagnosis for the specific report
        /// </summary>
        ///<param name="activityPk">activityPk</param>
        /// <returns>Returns data of report summary fields</returns>
        public Dictionary<string, object> GetDiagnosis(string activityPk)
        {
            // Stays empty when no activity row matches.
            Dictionary<string, object> record = new Dictionary<string, object>();

            // One activity row with the text fields and the descriptions of reported, expected and
            // actual problem and solution. Each description comes from a LEFT JOIN and is null
            // when its code is missing.
            string diagnoseSQL = "SELECT " +
                                 "  ACT.ActivityText AS ActivityText, " +
                                 "  ACT.ProblemText AS ActualProblemComment, " +
                                 "  ACT.SolutionText AS ActualSolutionComment, " +
                                 "  RPB.Description AS ReportedProblem, " +
                                 "  EPB.Description AS ExpectedProblem, " +
                                 "  ESL.Description AS ExpectedSolution, " +
                                 "  PRB.Description AS ActualProblem, " +
                                 "  SOL.Description AS ActualSolution " +
                                 "FROM Activity AS ACT " +
                                 "LEFT JOIN Problem AS RPB ON RPB.ProblemCode = ACT.ReportedProblemCode " +
                                 "LEFT JOIN Solution AS ESL ON ESL.SolutionCode = ACT.ExpectedSolutionCode " +
                                 "LEFT JOIN Problem AS EPB ON EPB.ProblemCode = ACT.ExpectedProblemCode " +
                                 "LEFT JOIN Solution AS SOL ON SOL.SolutionCode = ACT.ActualSolutionCode " +
                                 "LEFT JOIN Problem AS PRB ON PRB.ProblemCode = ACT.ActualProblemCode " +
                                 "WHERE ACT.Pk LIKE ?1";

            // The pk is passed to LIKE without a wildcard, so it matches exactly unless the pk
            // itself contains % or _.
            var diagnosis = CommonAppCore.DataConnection.Query<VisitReportDiagnosesModel>(diagnoseSQL, activityPk).FirstOrDefault();

            // Without a matching activity the empty dictionary is returned.
            if (diagnosis != null)
            {
                // Every alias of the diagnosis query becomes a string key of the result.
                record = ConvertPropertyBagToReportDictionary(diagnosis.PropertyBag.Properties);
            }

            return record;
        }

        #endregion

        #region TotalHoursPerLabourTypeRegion

        /// <summary>
        /// Get a recordList containing total hours per labour type for the specific report
        /// </summary>
        ///<param name="activityPk">(Optional) activityPk, if needed</param>
        ///<param name="documentFields">(Optional) Any eventually already existing report fields (a.k.a header fields)</param>
        /// <param name="detailString">String to determine report fields type</param>
        /// <returns>Returns data of total hour per labour type</returns>
        public List<Dictionary<string, object>> GetTotalHoursPerLabourType(string activityPk, Dictionary<string, object> documentFields = null, string detailString = "")
		{
            // One dictionary per distinct labor type code, holding the summed duration.
            List<Dictionary<string, object>> totalHoursPeLabourTypes = new List<Dictionary<string, object>>();

			// Rows of all handled activities are gathered first so that the grouping spans the
			// whole visit.
			List<VisitReportHoursAccountingModel> hoursAccountingRecords = new List<VisitReportHoursAccountingModel>();
            // Null or empty pk means every grouped activity.
            if (string.IsNullOrEmpty(activityPk))
            {
                foreach (VisitReportActivity visitReportActivity in _visitReportActivities)
                {
                    // documentFields and detailString are passed along, but the rows come back as
                    // models and no totals are written.
                    hoursAccountingRecords.AddRange(DoGetActivityHoursAccountingModels(visitReportActivity.ActivityPk, documentFields, detailString));
                }
            }
            else
            {
                hoursAccountingRecords.AddRange(DoGetActivityHoursAccountingModels(activityPk, documentFields, detailString));
            }

            // With no hours rows, the result is an empty list.
            if (hoursAccountingRecords.Count > 0)
            {
                // Groups by LaborTypeCode with a linear search over the groups built so far. Rows
                // with a null code all fall into one group.
                List<VisitReportTotalHoursPerLabourTypeModel> queryRecords = new List<VisitReportTotalHoursPerLabourTypeModel>();
                foreach(VisitReportHoursAccountingModel queryRecord in hoursAccountingRecords)
                {
                    // Query the record
                    VisitReportTotalHoursPerLabourTypeModel record = queryRecords.Where(x => x.LaborTypeCode == queryRecord.LaborTypeCode).FirstOrDefault();
                    // A new group takes its LaborType description from the first row seen with
                    // that code.
                    if (record == null)
                    {
                        // Each group starts at zero and adds the duration of every row with its
                        // code. Example: 1:30 and 2:45 sum to 4:15.
                        record = new VisitReportTotalHoursPerLabourTypeModel()
                        {
                            LaborTypeCode = queryRecord.LaborTypeCode,
                            Duration = TimeSpan.Zero,
                            LaborType = queryRecord.LaborType
                        };
                        queryRecords.Add(record);
                    }
                    // Save duration to query
                    record.Duration += queryRecord.Duration;
                }
                // Groups are emitted in order of first appearance, not sorted.
                foreach(VisitReportTotalHoursPerLabourTypeModel queryRecord in queryRecords)
                {
                    // Set field value
                    var record = new Dictionary<string, object>();
                    // The helper writes the code, the summed duration as hours:minutes and the
                    // labor type description.
                    AddTotalHoursPerLabourTypeCustomFields(record, queryRecord);
                    totalHoursPeLabourTypes.Add(record);
                }

            }

            return totalHoursPeLabourTypes;
        }

        /// <summary>
        /// Returns the rows for one activity, read from three union parts. The first part holds
        /// labor cost lines with a positive duration that have no Labo hours-accounting line. The
        /// second holds time-type travel other cost lines with a positive duration that have no
        /// Trav hours-accounting line. The third holds the Labo and Trav hours-accounting lines
        /// with a check mark, or a null mark and a line number below the bound value.
        /// </summary>
        private List<VisitReportHoursAccountingModel> DoGetActivityHoursAccountingModels(string activityPk = null, Dictionary<string, object> documentFields=null, string detailString = "")
        {
            // The grouped activity for this pk supplies the engineer filter for each union part.
            VisitReportActivity visitReportActivity = _visitReportActivities.Where(x => x.ActivityPk == activityPk).FirstOrDefault();

            // laborCost used on the activity
            string laborCostSQL = "SELECT   LCH.*, " +
                                  "         TYPE.Description AS LaborType, " +
                                  "         TYPE.OvertimeCode, " +
                                  "         STK.Description AS ServiceTask " +
                                  "FROM ( " +
                                  "         SELECT  LRC.LaborTypeCode, " +
                                  "                 NULL AS HoursAccountingStartTime, " +
                                  "                 LRC.ActualDuration AS Duration, " +
                                  "                 LRC.InvoiceAmountValue, " +
                                  "                 LRC.InvoiceAmountCurrencyCode, " +
                                  "                 LRC.InvoiceAmountDisplayFormat, " +
                                  "                 LRC.CoveredBy, " +
                                  "                 LRC.TaxAmountValue, " +
                                  "                 LRC.ServiceTaskCode, " +
                                  "                 LRC.LaborLineNumber " +
                                  "         FROM LaborCost AS LRC " +
                                  "         WHERE LRC.Pk LIKE ?1 AND" + visitReportActivity.GetServiceEngineersSqlString("LRC.HandledByCode") + " " +
                                  "           AND LRC.ActualDuration > 0 " +
                                  "           AND NOT EXISTS ( SELECT * FROM HoursAccounting AS HRA " +
                                  "                            WHERE HRA.Pk LIKE ?1 " +
                                  "                              AND HRA.ServiceEngineerId = LRC.HandledByCode " +
                                  "                              AND HRA.CostType = ?2 " +
                                  "                              AND HRA.LaborLineNumber = LRC.LaborLineNumber " +
                                  "                              AND HRA.ServiceTaskCode = LRC.ServiceTaskCode ) " +
                                  "         UNION " +
                                   "         SELECT  HRA.LaborTypeCode, " +
                                   "                 NULL AS HoursAccountingStartTime, " +
                                   "                 OTC.ActualDuration AS Duration, " +
                                   "                 OTC.InvoiceAmountValue, " +
                                   "                 OTC.InvoiceAmountCurrencyCode, " +
                                   "                 OTC.InvoiceAmountDisplayFormat, " +
                                   "                 OTC.CoveredBy, " +
                                   "                 OTC.TaxAmountValue, " +
                                   "                 HRA.ServiceTaskCode, " +
                                   "                 OTC.OtherCostLineNumber " +
                                   "         FROM OtherCost AS OTC " +
                                   "         LEFT JOIN HoursAccounting AS HRA ON OTC.ServiceOrderCode = HRA.ServiceOrderCode " +
                                   "           AND OTC.ActivityLineNumber = HRA.ActivityLineNumber " +
                                   "           AND OTC.OtherCostLineNumber = HRA.TravelLineNumber " +
                                   "         WHERE OTC.Pk LIKE ?1 AND" + visitReportActivity.GetServiceEngineersSqlString("OTC.HandledByCode") + " " +
                                   "           AND OTC.ActualDuration > 0 " +
                                   "           AND OTC.OtherCostType = '" + OtherCost.CostType.Travel.EnumToLnString() + "' " +
                                   "           AND OTC.OtherCostTravelType = '" + OtherCost.TravelType.Time.EnumToLnString() + "' " +
                                   "           AND NOT EXISTS ( SELECT * FROM HoursAccounting AS HR2 " +
                                   "                            WHERE HR2.Pk LIKE ?1 " +
                                   "                              AND HR2.ServiceEngineerId = OTC.HandledByCode " +
                                   "                              AND HR2.CostType = ?3 " +
                                   "                              AND HR2.TravelLineNumber = OTC.OtherCostLineNumber ) " +
                                   "         UNION " +
                                   "         SELECT  HRA.LaborTypeCode, " +
                                   "                 HRA.StartTime AS HoursAccountingStartTime, " +
                                   "                 HRA.Duration, " +
                                   "                 HRA.InvoiceAmountValue, " +
                                   "                 HRA.InvoiceAmountCurrencyCode, " +
                                   "                 HRA.InvoiceAmountDisplayFormat, " +
                                   "                 HRA.CoveredBy, " +
                                   "                 HRA.TaxAmountValue, " +
                                   "                 HRA.ServiceTaskCode, " +
                                   "                 HRA.LaborLineNumber " +
                                   "         FROM HoursAccounting AS HRA " +
                                   "         WHERE HRA.Pk LIKE ?1 AND" + visitReportActivity.GetServiceEngineersSqlString("HRA.ServiceEngineerId") + " " +
                                   "           AND (HRA.CostType = ?2 " +
                                   "             OR HRA.CostType = ?3) " +
                                   "           AND (HRA.IsChecked " +
                                   "             OR (HRA.IsChecked IS NULL AND HRA.HoursAccountingLineNumber < ?4 )) " +
                                   ") AS LCH " +
                                   "  LEFT JOIN LaborType AS TYPE ON TYPE.LaborTypeCode = LCH.LaborTypeCode " +
                                   "  LEFT JOIN ServiceTask AS STK ON STK.ServiceTaskCode = LCH.ServiceTaskCode";

            // ?1 is the child pk prefix, ?2 and ?3 are the Labo and Trav cost types, and ?4 is the
            // line number bound for unchecked hours lines. Rows are returned unsorted.
            return CommonAppCore.DataConnection.Query<VisitReportHoursAccountingModel>(laborCostSQL, activityPk + PKS.ToString() + "%",
                                                                            HoursAccountingCostType.Labo.EnumToLnString(),
                                                                            HoursAccountingCostType.Trav.EnumToLnString(),
                                                                            CommonAppCore.LOCAL_KEY_OFFSET
                                                                        );
        }

        /// <summary>
        /// Formats one labor type group as template keys.
        /// </summary>
        private void AddTotalHoursPerLabourTypeCustomFields(Dictionary<string, object> record, VisitReportTotalHoursPerLabourTypeModel labourTypeTotal)
        {
            // The code is stored as is, and may be null for rows that had no labor type code.
            record.Add("LaborTypeCode", labourTypeTotal.LaborTypeCode);
            // Hours are the truncated TotalHours, so durations past one day keep counting; seconds
            // are dropped. Example: 1 day 3 h 5 min gives "27:05", and 45 min gives "0:45".
            record.Add("Duration", string.Format("{0:###0}:{1:00}", (int)labourTypeTotal.Duration.TotalHours, labourTypeTotal.Duration.Minutes));
            // The description taken from the first row of the group.
            record.Add("LaborType", labourTypeTotal.LaborType);
        }

        #endregion

        #region Helpers
        /// <summary>
        /// A key is filled only when it is absent, so an existing total is never reset.
        /// A null documentFields is left alone.
        /// </summary>
        public void InitializeDocumentField(Dictionary<string, object> documentFields, string fieldName)
        {
            // The seed is an LnAmount carrying the currency fields stored by GetDocumentData. The
            // value stays an object until the first AddToTotal for that key replaces it with
            // formatted text.
            if (documentFields == null)
            {
                return;
            }
            // Prefill the grand total fields in case there are no cost entries to ensure documents, that don't block if fields are missing, generating
            if (!documentFields.Keys.Contains(fieldName))
            {              
                // Needed since DocumentTotals cast the LnAmounts to its type...
                documentFields[fieldName] = new LnAmount(0, _salesCurrencyCode, _salesCurrencyDisplayFormat);
            }        
        }

        /// <summary>
        /// Appends fields in the report with the fields from a given contact. Sets empty contact if no contact is found.
        /// </summary>
        /// <param name="record">The report dictionary to be extended</param>
        /// <param name="contactCode">The contact to get from the database</param>
        /// <param name="contactField">Prefix to use for fields in the report results</param>
        private void AddContactFields(Dictionary<string, object> record, string contactCode, string contactField)
        {
            // Stays null when no code is given, which leads to the empty-field branch.
            Contact contact = null;

            // Null or empty codes skip the database lookup.
            if (!string.IsNullOrEmpty(contactCode))
            {
                contact = Contact.GetContact(CommonAppCore.DataConnection, contactCode);
            }

            // A found contact fills the four keys from its data; otherwise they are added empty.
            if (contact != null)
            {
				// ContactSOC is a local -> global translated code
                string contactSOC = contactField + "Contact";
				// An existing key is kept, so a code placed in the record earlier, for instance by
				// the property bag, is not replaced.
				if (! record.ContainsKey(contactSOC))
				{
					record.Add(contactSOC, contact.Code);
				}

				// ContactName
                string contactName = (contact.Title + ' ' + contact.Description).Trim();
                // Title and description are joined with a space and trimmed, so an empty title
                // leaves just the description.
                record.Add(contactField + "ContactName", contactName);

                // Contact telephone
                string contactTelephone = null;
                // The contact's primary phone value selects which stored number is shown.
                string primaryContactTelephoneType = contact.PrimaryPhone;
                switch (primaryContactTelephoneType)
                {
                    case "office":
                        contactTelephone = contact.OfficePhone;
                        break;
                    case "home":
                        contactTelephone = contact.HomePhone;
                        break;
                    case "mobile":
                        contactTelephone = contact.MobilePhone;
                        break;
                    // Any other or null primary phone value gives an empty telephone. The name,
                    // telephone and e-mail keys use Add, so calling twice with the same prefix on
                    // one record throws.
                    default:
                        contactTelephone = "";
                        break;
                }
                // The telephone key is added under the given prefix, e.g. ShipToContactTelephone.
                record.Add(contactField + "ContactTelephone", contactTelephone);

                // ContactEmail
                record.Add(contactField + "ContactEmail", contact.Email);
            }
            else // Got no contact so we add empty record
            {
                // The empty branch adds the same four keys, so templates find them whether or not
                // the contact exists.
                string contactSOC = contactField + "Contact";
				if (!record.ContainsKey(contactSOC))
				{
					record.Add(contactSOC, "");
				}

				// Empty strings rather than nulls fill the contact keys.
				record.Add(contactField + "ContactName", "");
                record.Add(contactField + "ContactTelephone", "");
                record.Add(contactField + "ContactEmail", "");
            }
        }

        /// <summary>
        /// Make amount and coverage fields out of cost
        /// </summary>
        /// <param name="record"></param>
        /// <param name="cost"></param>
        private void AddAmountAndCoverageFields(Dictionary<string, object> record, IInvoiceAmount cost)
        {
            // The row's invoice value is rewrapped in the report currency; a missing amount
            // becomes zero.
            LnAmount amount = CreateInvoiceAmount(cost.InvoiceAmount?.Value ?? 0);
            // The coverage label comes from the "CostCoverageType" group and is empty when the row
            // has no CoveredBy text.
            string coverageAmountLabel = string.IsNullOrEmpty(cost.CoveredByString) ? "" : _labelDictionary[cost.CoveredByString, "CostCoverageType"].LabelText;
            // AmountOrCoverage starts as the amount text, or empty when the row has no invoice
            // amount at all.
            string amountOrCoverageString = cost.InvoiceAmount == null ? "" : amount.ToString();
            // A zero amount with a coverage label shows the label instead. Example: a zero-value
            // line covered by contract prints the coverage label rather than the zero amount.
            if (amount == null || amount.Value == 0)
            {
                if (!string.IsNullOrEmpty(coverageAmountLabel))
                {
                    amountOrCoverageString = coverageAmountLabel;
                }
            }

            // Amount is empty only when the row has no invoice amount object. A zero amount still
            // prints as formatted zero.
            record.Add("Amount", cost.InvoiceAmount == null ? "" : amount.ToString());
            record.Add("Coverage", coverageAmountLabel);
            record.Add("AmountOrCoverage", amountOrCoverageString);
        }

        /// <summary>
        /// Adds an amount to a grand total field in the provided record using existing records with the same code
        /// </summary>
        /// <param name="documentFields"></param>
        /// <param name="grandTotalCode"></param>
        /// <param name="amount"></param>
        public void AddToTotal(Dictionary<string, object> documentFields, string grandTotalCode, LnAmount amount)
        {
            // Without a dictionary nothing happens, and the running sum in _amountGrandTotals is
            // not updated either.
            if (documentFields == null)
            {
                return;
            }
            // Sums live in the model, not in documentFields, and persist until Initialize runs
            // again. A second dictionary written with the same key continues from the visit-wide
            // sum.
            if (!_amountGrandTotals.Keys.Contains(grandTotalCode))
            {
                _amountGrandTotals.Add(grandTotalCode, amount);
            }
            else
            {
                // Later contributions build a new LnAmount from the stored one, so the first
                // contribution's currency and format are kept. Example: 100 then 50 gives 150.
                _amountGrandTotals[grandTotalCode] = new LnAmount(_amountGrandTotals[grandTotalCode], _amountGrandTotals[grandTotalCode].Value + amount.Value);
            }
            
            // The key receives formatted text, replacing any LnAmount seed from
            // InitializeDocumentField.
            documentFields[grandTotalCode] = _amountGrandTotals[grandTotalCode].ToString();
        }

        /// <summary>
        /// Creates an invoice amount with the correct currency code and formatting
        /// </summary>
        /// <param name="amountValue">The value to be converted</param>
        /// <returns>An invoice amount with the correct currency code and formatting</returns>
        private LnAmount CreateInvoiceAmount(double amountValue)
        {
            // Every amount built here uses the order currency stored by GetDocumentData, or null
            // before that call.
            return new LnAmount(amountValue, _salesCurrencyCode, _salesCurrencyDisplayFormat);
        }

        /// <summary>
        /// Creates a readable timespan text value
        /// </summary>
        /// <param name="duration">The timespan</param>
        /// <returns>The value of the timespan in the format H:mm</returns>
        private string TimespanToText(TimeSpan duration)
        {
            // Only round to seconds since there should be no milliseconds
            duration = DateTimeUtils.RoundTimeSpan(duration, DateTimeUtils.TimeSpanRoundingType.Seconds);

            // The sign is handled separately so the hour and minute parts are computed on a
            // positive span.
            bool isNegative;
            TimeSpan description;

            // A negative span is negated and marked, producing a leading minus in the result.
            if (duration.Ticks < 0)
            {
                isNegative = true;
                // The absolute span is used for the hour and minute arithmetic below.
                description = new TimeSpan(duration.Negate().Ticks);
            }
            else
            {
                isNegative = false;
                description = new TimeSpan(duration.Ticks);
            }
            
            // Removing days and hours leaves minutes and seconds; the int cast truncates. Example:
            // 1 day 2 h 5 min 40 s leaves 5 min 40 s, so 5 minutes.
            int totalMinutes = (int)description.Subtract(new TimeSpan(description.Days, description.Hours, 0, 0, 0)).TotalMinutes;
            // Removing minutes, seconds and milliseconds leaves days and hours, whose TotalHours
            // counts days as 24 hours. The same example gives 26.
            int totalHours = (int)description.Subtract(new TimeSpan(0, 0, description.Minutes, description.Seconds, description.Milliseconds)).TotalHours;

            // Joins sign, hours and two-digit minutes. The example above gives "26:05", and minus
            // 45 minutes gives "-0:45".
            return (isNegative? "-": "") + totalHours.ToString("0") + ":" + totalMinutes.ToString("00");
        }

        /// <summary>
        /// Converts the propertybag of a model to a dictionary that can be used in reports
        /// </summary>
        /// <param name="properties">The property bag properties</param>
        /// <param name="reportProperties">(Optional) An existing dictionary to add the record to</param>
        /// <returns></returns>
        private Dictionary<string, object> ConvertPropertyBagToReportDictionary(Dictionary<string, Property> properties, Dictionary<string, object> reportProperties = null)
        {
            // When an existing dictionary is passed, entries are added to it instead of a new one.
            Dictionary<string, object> record = reportProperties == null ? new Dictionary<string, object>() : reportProperties;

            foreach(KeyValuePair<string, Property> property in properties)
            {
                // Each property value is stored as its ToString text. Add throws if a key already
                // exists in a reused dictionary.
                record.Add(property.Key, property.Value.ToString());
            }
            
            return record;
        }
        #endregion

        /// <summary>
        /// Sub class of VisitActivityListItemModel to get all extra fields required for visit report
        /// </summary>
        public class VisitReportActivityModel : VisitActivityListItemModel
        {
            /// <summary>
            /// These property names match the column aliases of the GetActivities query, e.g.
            /// ACT.ServiceTypeCode AS ServiceType.
            /// </summary>
            public string ServiceType
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string ServiceTypeDescription
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string ProblemPriorityDescription
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string CustomerPriorityDescription
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string SerializedItemPriorityDescription
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string CoverageType
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string CoverageTypeDescription
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string Call
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string ShipToContact
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string Contract
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string ContractDescription
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            /// <summary>
            /// The text form and the enum property below both read and write the "WarrantyType"
            /// entry, so setting one changes what the other returns.
            /// </summary>
            [Column("WarrantyType")]
            public string WarrantyTypeString
            {
                get { return GetValue<string>("WarrantyType"); }
                set { SetValue("WarrantyType", value); }
            }
            /// <summary>
            /// [Ignore] keeps this enum view out of the SQLite column mapping; only the text form
            /// is mapped.
            /// </summary>
            [Ignore]
            public WarrantyType WarrantyType
            {
                get { return GetEnum<WarrantyType>("WarrantyType"); }
                set { SetEnum("WarrantyType", value, "WarrantyTypeString"); }
            }
            public string Warranty
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string GenericWarrantyDescription
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string SerializedItemWarrantyDescription
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }            
            public string SerialNumberDescription
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public DateTime? InstallationTime
            {
                get { return GetValue<DateTime?>(); }
                set { SetNewValue(value); }
            }
            public string LocationInformation
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }
            public string SerializedItemSoldToContact
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string SerializedItemTechnicalContact
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string SerializedItemInUseByContact
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string SerializedItemOperatorContact
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            // the highest activity priority is deteremined from all the existing priority values
            // empty strings will be used, if none of these values are set.
            public string Priority
            {
                // Computed from the three priority values and their joined descriptions; no column
                // backs it.
                get
                {
                    // The business rule picks one value among the problem, customer and serialized
                    // item priorities.
                    var activityPriority = ActivityBusinessRules.DetermineActivityPriority(ProblemPriorityValue, CustomerPriorityValue, SerializedItemPriorityValue);

                    // The chosen value is compared in the order problem, customer, serialized
                    // item. When two priorities hold the same value, the earlier one's description
                    // wins.
                    if (activityPriority == ProblemPriorityValue)
                    {
                        return ProblemPriorityDescription;
                    }
                    
                    if (activityPriority == CustomerPriorityValue)
                    {
                        return CustomerPriorityDescription;
                    }
                    
                    if (activityPriority == SerializedItemPriorityValue)
                    {
                        return SerializedItemPriorityDescription;
                    }
                    
                    // No match yields an empty string rather than null.
                    return "";
                }
            }
            // the warranty description is determined from the warranty type and using the appropriate CodeInfo
            public string WarrantyDescription
            {
                get
                {
                    // General warranties show the generic warranty description and Serial
                    // warranties the serialized item warranty description.
                    if (WarrantyType == WarrantyType.General)
                    {
                        return GenericWarrantyDescription;
                    }
                    if (WarrantyType == WarrantyType.Serial)
                    {
                        return SerializedItemWarrantyDescription;
                    }

                    // Other warranty types give an empty string.
                    return "";
                }
            }
        }

        /// <summary>
        /// Row type of the GetDocumentData header query; its property bag becomes the header
        /// fields.
        /// </summary>
        public class VisitReportServiceOrderModel : Model
        {
            /// <summary>
            /// Property names match the header query's column aliases, e.g. SOR.ServiceOrderCode AS
            /// ServiceOrder.
            /// </summary>
            public string ServiceOrder
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }

            public string CustomerOrder
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }

            public string SoldToContact
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }

            public string InvoiceToAddress
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }

            public string ReferenceA
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }

            public string DepartmentName
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }

            public string Item
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }

            public string SerialNumber
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }

            public string ItemDescription
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }    

            public string SerialNumberDescription
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }
 
            public string Project
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }

            public string ProjectDescription
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }

            public string ServiceType
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }

            public string OrderText
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }

            public string InstallationGroup
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }

            public string InstallationGroupDescription
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }

	        public string ServiceTypeDescription
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }

            public string SalesCurrencyCode
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }

            public string SalesCurrencyDisplayFormat
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }

            public string SerializedItemSoldToContact
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string SerializedItemTechnicalContact
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string SerializedItemInUseByContact
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            public string SerializedItemOperatorContact
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }
            /// <summary>
            /// A plain auto-property, unlike the others, which go through GetValue and SetValue.
            /// GetDocumentData reads it to look up the department address.
            /// </summary>
            public string DepartmentCode { get; set; }
        }

        /// <summary>
        /// Row type with planned assignment times and their display-time views.
        /// </summary>
        public class VisitReportAssignmentModel : Model
        {
            public DateTime? AssignmentPlannedStartTime
            {
                get { return GetValue<DateTime?>(); }
                set { SetValue ( value ); }
            }
            public DateTime? AssignmentPlannedFinishTime
            {
                get { return GetValue<DateTime?>(); }
                set { SetValue ( value ); }
            }

            /// <summary>
            /// Reads the stored AssignmentPlannedStartTime through GetDisplayDateTime, and writes
            /// it back through SetUtcDateTime.
            /// </summary>
            public DateTime? AssignmentPlannedStartDisplayTime
            {
                get { return GetDisplayDateTime( "AssignmentPlannedStartTime" ); }
                set { SetUtcDateTime ( "AssignmentPlannedStartTime", value ); }
            }
            public DateTime? AssignmentPlannedFinishDisplayTime
            {
                get { return GetDisplayDateTime( "AssignmentPlannedFinishTime" ); }
                set { SetUtcDateTime ( "AssignmentPlannedFinishTime", value ); }
            }
            public string DepartmentCode { get; set; }
        }

        /// <summary>
        /// Material cost row extended with the columns of the Item and SerializedItem joins and the
        /// serial number code.
        /// </summary>
        public class VisitReportMaterialCostModel : MaterialCostModel
        {
            public string ItemDescription { get; set; }
            /// <summary>
            /// Also used with ItemDescription and SerializedItemDescription when filling the
            /// material report row.
            /// </summary>
            public string SerialNumberCode { get; set; }
            public string SerializedItemDescription { get; set; }
        }

        /// <summary>
        /// Declares no members of its own; the other cost query maps its rows onto the members
        /// inherited from OtherCostModel.
        /// </summary>
        public class VisitReportOtherCostModel : OtherCostModel
        {

        }

        /// <summary>
        /// Row type of the travel time union query, covering fields of both the other cost and the
        /// hours-accounting source.
        /// </summary>
        public class VisitReportTravelTimeModel : HoursAccountingModel, IInvoiceAmount
        {
            /// <summary>
            /// Overrides Id to read and write the explicit "Id" entry.
            /// </summary>
            public override int? Id
            {
                get { return GetValue<int?>("Id"); }
                set { SetValue ( "Id", value ); }
            }
            /// <summary>
            /// Set only on rows from the other cost part of the union; hours rows give null, and
            /// HoursAccountingPk works the other way round.
            /// </summary>
            public string OtherCostPk
            {
                get { return GetValue<string>("OtherCostPk"); }
                set { SetValue("OtherCostPk", value); }
            }
            public string HoursAccountingPk
            {
                get { return GetValue<string>("HoursAccountingPk"); }
                set { SetValue("HoursAccountingPk", value); }
            }
            public int OtherCostLineNumber
            {
                get { return GetValue<int>("OtherCostLineNumber"); }
                set { SetValue("OtherCostLineNumber", value); }
            }
            /// <summary>
            /// On hours rows this comes from the joined other cost, or 0 when none matched.
            /// </summary>
            public bool IsEstimated
            {
                get { return GetValue<bool>("IsEstimated"); }
                set { SetValue("IsEstimated", value); }
            }
            public DateTime? AssignmentPlannedTravelStartTime
            {
                get { return GetValue<DateTime?>("AssignmentPlannedTravelStartTime"); }
                set { SetValue("AssignmentPlannedTravelStartTime", value, "AssignmentPlannedTravelStartDisplayTime"); }
            }
            public DateTime? AssignmentPlannedTravelStartDisplayTime
            {
                get { return GetDisplayDateTime("AssignmentPlannedTravelStartTime"); }
                set { SetUtcDateTime("AssignmentPlannedTravelStartTime", value); }
            }
            public string Description
            {
                get { return GetValue<string>("Description"); }
                set { SetValue("Description", value); }
            }
            public DateTime? StartDisplayTime
            {
                get { return GetDisplayDateTime("StartTime"); }
                set { SetUtcDateTime("StartTime", value); }
            }
            public double? EstimatedTravelTimeInHours
            {
                get { return GetValue<double?>("EstimatedTravelTimeInHours"); }
                set { SetValue("EstimatedTravelTimeInHours", value); }
            }
            public double? ActualTravelTimeInHours
            {
                get { return GetValue<double?>("ActualTravelTimeInHours"); }
                set { SetValue("ActualTravelTimeInHours", value); }
            }
            public TimeSpan AssignmentTravelDuration
            {
                get { return GetValue<TimeSpan>("AssignmentTravelDuration"); }
                set { SetValue("AssignmentTravelDuration", value); }
            }
            /// <summary>
            /// True when a lock indicator row exists for the hours line.
            /// </summary>
            public bool HasLock
            {
                get { return GetValue<bool>("HasLock"); }
                set { SetValue("HasLock", value); }
            }
            public bool IsApprovedHoursAccountingLine
            {
                get { return GetValue<bool>("IsApprovedHoursAccountingLine"); }
                set { SetValue("IsApprovedHoursAccountingLine", value); }
            }
            /// <summary>
            /// For other cost rows this is 1 when the line has a duration or a processed travel
            /// hours line exists.
            /// </summary>
            public bool IsProcessedHoursAccountingLine
            {
                get { return GetValue<bool>("IsProcessedHoursAccountingLine"); }
                set { SetValue("IsProcessedHoursAccountingLine", value); }
            }
        }

        /// <summary>
        /// Row type of the labor and total-hours queries; it implements IInvoiceAmount for the
        /// shared amount helper.
        /// </summary>
        public class VisitReportHoursAccountingModel : Model, IInvoiceAmount
        {
            /// <summary>
            /// Plain auto-properties hold join results such as LaborType and ServiceTask directly.
            /// </summary>
            public string LaborTypeCode{ get; set; }

            /// <summary>
            /// Null for rows that come from labor cost lines instead of hours accounting.
            /// </summary>
            public DateTime? HoursAccountingStartTime { get; set; }

            public TimeSpan Duration{ get; set; }

            public string LaborType{ get; set; }
    
            /// <summary>
            /// Column text of the overtime code; the enum view below reads and writes the same
            /// entry.
            /// </summary>
            [Column("OvertimeCode"), MaxLength(8)]
            public string OvertimeCodeString
            {
                get { return GetValue<string>("OvertimeCode"); }
                set { SetValue("OvertimeCode", value, "OvertimeCodeString"); }
            }
            /// <summary>
            /// Excluded from SQLite mapping; AddLaborCostCustomFields compares it with Normal.
            /// </summary>
            [Ignore]
            public LaborTypeOvertime OvertimeCode
            {
                get { return GetEnum<LaborTypeOvertime> ( "OvertimeCode" ); }
                set { SetEnum ( "OvertimeCode", value, "OvertimeCodeString" ); }
            }
    
            public string ServiceTask{ get; set; }    
            
            /// <summary>
            /// Wraps the value of InvoiceAmount. The setter skips when both the new value and the
            /// amount are null, so no empty amount object is created, and otherwise rebuilds the
            /// LnAmount with the new value.
            /// </summary>
            public double? InvoiceAmountValue
            {
                get { return InvoiceAmount == null ? (double?)null : InvoiceAmount.Value; }
                // Together with the currency and format setters below, this lets the three mapped
                // columns fill one LnAmount piece by piece.
                set { if (value != null || InvoiceAmount != null) InvoiceAmount = new LnAmount(InvoiceAmount, value); }
            }
    
            /// <summary>
            /// Setting the currency rebuilds the amount with only the currency argument changed.
            /// </summary>
            [MaxLength(3)]
            public string InvoiceAmountCurrencyCode
            {
                get { return InvoiceAmount?.Currency; }
                // Same null guard as the value setter.
                set { if (value != null || InvoiceAmount != null) InvoiceAmount = new LnAmount(InvoiceAmount, null, value); }
            }
    
            [MaxLength(20)]
            public string InvoiceAmountDisplayFormat
            {
                get { return InvoiceAmount?.DisplayFormat; }
                // Setting the display format rebuilds the amount with only the format argument
                // changed.
                set { if (value != null || InvoiceAmount != null) InvoiceAmount = new LnAmount(InvoiceAmount, null, null, value); }
            }
            /// <summary>
            /// Excluded from column mapping; filled through the three wrapper properties above.
            /// </summary>
            [Ignore]
            public LnAmount InvoiceAmount
            {
                get { return GetValue<LnAmount> ( "InvoiceAmount" ); }
                set { SetValue ( "InvoiceAmount", value ); }
            }
    
            /// <summary>
            /// Mapped CoveredBy text; AddAmountAndCoverageFields looks up its coverage label.
            /// </summary>
            [Column("CoveredBy"), MaxLength(15)]
            public string CoveredByString
            {
                get { return GetValue<string>("CoveredBy"); }
                set { SetValue("CoveredBy", value); }
            }
            /// <summary>
            /// Enum view of the same CoveredBy entry.
            /// </summary>
            [Ignore]
            public Cost.CoveredByEnum CoveredBy
            {
                get { return GetEnum<Cost.CoveredByEnum>("CoveredBy"); }
                set { SetEnum("CoveredBy", value, true); }
            }
    
            /// <summary>
            /// The tax properties follow the same pattern as the invoice amount properties: three
            /// mapped columns rebuild one ignored LnAmount.
            /// </summary>
            public double? TaxAmountValue
            {
                get { return TaxAmount == null ? (double?)null : TaxAmount.Value; }
                set { if (value != null || TaxAmount != null) TaxAmount = new LnAmount(TaxAmount, value); }
            }
    
            [MaxLength(3)]
            public string TaxAmountCurrencyCode
            {
                get { return TaxAmount?.Currency; }
                set { if (value != null || TaxAmount != null) TaxAmount = new LnAmount(TaxAmount, null, value); }
            }
    
            [MaxLength(20)]
            public string TaxAmountDisplayFormat
            {
                get { return TaxAmount?.DisplayFormat; }
                set { if (value != null || TaxAmount != null) TaxAmount = new LnAmount(TaxAmount, null, null, value); }
            }
            [Ignore]
            public LnAmount TaxAmount
            {
                get { return GetValue<LnAmount> ( "TaxAmount" ); }
                set { SetValue ( "TaxAmount", value ); }
            }
        }

        /// <summary>
        /// Inspection row extended with the descriptions and unit data from the joins in
        /// DoGetInspections.
        /// </summary>
        public class VisitReportInspectionModel : Inspection
        {
            public string ItemDescription { get;set; }
            public string MeasurementUnitCode { get; set; }
            public string MeasurementTypeDescription { get; set; }
            public string MeasurementValueType { get; set; }
            public string SerializedItemDescription { get; set; }
            public string MeasuredValueAlphaDescription { get; set; }
            public string PositionDescription { get; set; }
            public string MeasurementUnitDescription { get; set; }
        }

        /// <summary>
        /// Declares no members of its own; the note query maps its rows onto ActivityNoteModel.
        /// </summary>
        public class VisitReportExternalActivityNoteModel : ActivityNoteModel
        {

        }

        /// <summary>
        /// Sub class of Model to get total hours per labour type extra fields required for visit report
        /// </summary>
        public class VisitReportTotalHoursPerLabourTypeModel : Model
        {
            /// <summary>
            /// Plain properties; GetTotalHoursPerLabourType accumulates Duration on these objects
            /// in memory.
            /// </summary>
            public string LaborTypeCode
            {
                get; set;
            }
            public TimeSpan Duration
            {
                get; set;
            }
            public string LaborType
            {
                get; set;
            }
        }

        /// <summary>
        /// Sub class of Model to get diagnose, solution and custom problem fields required for visit report
        /// </summary>
        public class VisitReportDiagnosesModel : Model
        {
            /// <summary>
            /// Property names match the aliases of the GetDiagnosis query, e.g. ACT.ProblemText AS
            /// ActualProblemComment.
            /// </summary>
            public string ActivityText
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }
            public string ActualProblemComment
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }
            public string ActualSolutionComment
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }
            public string ReportedProblem
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }
            public string ExpectedProblem
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }
            public string ExpectedSolution
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }
            public string ActualProblem
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }
            public string ActualSolution
            {
                get { return GetValue<string>(); }
                set { SetValue(value); }
            }
        }
        #endregion
    }
}
