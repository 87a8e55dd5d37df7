using System.Collections.Generic;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A past order of a serial number's history as its report tells it
    /// (SerialHistoryOrderReportViewModel): the order, its activities, labour, material, other
    /// costs, inspections and notes, a line per field.
    /// </summary>
    public class SerialHistoryOrderPage : ContentPage
    {
        public SerialHistoryOrderPage(SerialHistoryListItemViewModel order)
        {
            var report = new SerialHistoryOrderReportViewModel(order);
            Title = report.OrderNumber;
            var lines = new StackLayout();
            Add(lines, "Order", new List<Dictionary<string, object>> { report.GetDocumentData() });
            Add(lines, "Activities", report.GetActivities());
            Add(lines, "LaborCosts", report.GetLaborCost(null, null, null));
            Add(lines, "MaterialCosts", report.GetMaterialCost(null, null, null));
            Add(lines, "OtherCosts", report.GetOtherCost(null, null, null));
            Add(lines, "Inspections", report.GetInspections(null, null, null));
            Add(lines, "Notes", report.GetNotes(null, null, null));
            Content = new ScrollView { Content = lines };
        }

        private static void Add(StackLayout lines, string captionKey, List<Dictionary<string, object>> rows)
        {
            lines.Children.Add(Caption(captionKey));
            foreach (var row in rows)
            {
                foreach (var field in row)
                {
                    lines.Children.Add(new Label { Text = field.Key + ": " + field.Value });
                }
            }
        }
    }
}
