/*
 * Builds one scrolling column of labels from the report: a section for the order's document data,
 * then, for each activity, its own fields followed by its labour, material, other cost, inspection
 * and note rows fetched by the activity's key. Add gives a section a caption only when it has
 * rows. It flattens the rows' fields and keeps only keys named in Captions, so any other key, such
 * as filterKey, never shows. A key captioned null shows its value alone.
 */
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A past order of a serial number's history as its report tells it
    /// (SerialHistoryOrderReportViewModel): the order, then each activity with its labour,
    /// material, other costs, inspections and notes, a line per field with its caption.
    /// </summary>
    public class SerialHistoryOrderPage : ContentPage
    {
        // The report's fields and the caption each is shown with. filterKey (the activity's key
        // for its detail lists) is not for display; ExternalNoteLabel is its own caption.
        private static readonly Dictionary<string, string> Captions = new Dictionary<string, string>
        {
            ["OrderTypeDisplayValue"] = "OrderType", ["OrderCode"] = "Order", ["OrderPlannedStartTimeDisplayValue"] = "PlannedStartDateTime",
            ["SoldToBusinessPartnerNameDisplayValue"] = "Customer", ["ItemDisplayValue"] = "Item", ["SerializedItemDisplayValue"] = "SerialNumber",
            ["ServiceTypeNameDisplayValue"] = "ServiceType", ["ProjectDisplayValue"] = "Project", ["ServiceEngineers"] = "ServiceEngineers",
            ["OrderText"] = "OrderText", ["ActivityPlannedStartTimeDisplayValue"] = "PlannedStartDateTime", ["ActivityDescription"] = "Description",
            ["ServiceEngineerName"] = "ServiceEngineer", ["ActivityText"] = "ActivityText", ["ContractDisplayValue"] = "Contract",
            ["WarrantyDisplayValue"] = "Warranty", ["ServiceTaskDisplayValue"] = "Task", ["ActualDurationDisplayValue"] = "Duration",
            ["MaterialItemDisplayValue"] = "Item", ["ActualQuantityDisplayValue"] = "Quantity", ["SourceGroup"] = "SourceGroup",
            ["OtherCostDescription"] = "Description", ["OtherCostDisplayValue"] = "OtherCost", ["MeasurementTypeDisplayValue"] = "MeasurementType",
            ["MeasurementPositionDisplayValue"] = "MeasurementPosition", ["MeasurementTimeDisplayValue"] = "MeasuredTime",
            ["MeasurementDisplayValue"] = "MeasuredValue", ["InspectionText"] = "InspectionText", ["Subject"] = "Subject", ["NoteText"] = "NoteText",
            ["ExternalNoteLabel"] = null
        };

        public SerialHistoryOrderPage(SerialHistoryListItemViewModel order)
        {
            var report = new SerialHistoryOrderReportViewModel(order);
            Title = report.OrderNumber;
            var lines = new StackLayout();
            // The document data is wrapped in a one-row list so Add treats it like the detail
            // lists.
            Add(lines, "Order", new List<Dictionary<string, object>> { report.GetDocumentData() });
            foreach (var activity in report.GetActivities())
            {
                // The detail lists narrowed to this activity by its key.
                var activityPk = (string)activity["filterKey"];
                Add(lines, "Activity", new List<Dictionary<string, object>> { activity });
                // Each activity's detail sections follow its own section, so the page reads
                // activity by activity.
                Add(lines, "LaborCosts", report.GetLaborCost(activityPk, null, null));
                Add(lines, "MaterialCosts", report.GetMaterialCost(activityPk, null, null));
                Add(lines, "OtherCosts", report.GetOtherCost(activityPk, null, null));
                Add(lines, "Inspections", report.GetInspections(activityPk, null, null));
                Add(lines, "Notes", report.GetNotes(activityPk, null, null));
            }

            Content = new ScrollView { Content = lines };
        }

        private static void Add(StackLayout lines, string captionKey, List<Dictionary<string, object>> rows)
        {
            // An empty list adds neither caption nor labels.
            if (rows.Count == 0)
            {
                return;
            }

            lines.Children.Add(Caption(captionKey));
            // A field is kept when its key is in Captions and it either has a caption or a
            // non-null value. A null ExternalNoteLabel is therefore skipped, since its text is its
            // value. The fields of all rows run together under the one caption, with nothing
            // between rows.
            foreach (var field in rows.SelectMany(row => row).Where(x => Captions.ContainsKey(x.Key) && (Captions[x.Key] != null || x.Value != null)))
            {
                // For example, the pair OrderCode = "123" becomes the translated Order caption
                // followed by ": 123"; a captioned field with a null value shows its caption and
                // an empty value.
                lines.Children.Add(new Label { Text = Captions[field.Key] == null ? field.Value.ToString() : Text(Captions[field.Key]) + ": " + field.Value });
            }
        }
    }
}
