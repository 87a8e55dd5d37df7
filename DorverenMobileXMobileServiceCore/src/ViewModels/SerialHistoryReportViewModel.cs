/*
 * Base for serial history report view models, where each subclass supplies a report identifier.
 * GetLabels gathers the application's label texts into a dictionary keyed by label key, for use by
 * a report.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using System.Collections.Generic;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public abstract class SerialHistoryReportViewModel : ViewModel
    {
        public abstract string ReportIdentifier { get; }

        /// <summary>
        /// Keeps only labels with no group whose set is empty or "Default". A later label with the
        /// same key overwrites an earlier one.
        /// </summary>
        public Dictionary<string, object> GetLabels()
        {
            Dictionary<string, object> labels = new Dictionary<string, object>();
            foreach (var label in CommonAppCore.LabelDictionary.Labels)
            {
                if (string.IsNullOrEmpty(label.Group))
                {
                    if ((string.IsNullOrEmpty(label.Set)) || (label.Set == "Default"))
                    {
                        labels[label.Key] = label.LabelText;
                    }
                }
            }
            return labels;
        }
    }
}
