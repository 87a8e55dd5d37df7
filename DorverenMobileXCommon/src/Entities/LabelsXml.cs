/*
 * Downloads the labels for the application through a "WorkBenchLabels" show request and stores
 * them in the local Label table. RequestLabelsAsync builds the request from the application name
 * and, if set, the application language. It then goes through LabelsRequestAsync, which saves a
 * successful response through SaveLabels. Afterwards it passes the response to PreLoginLabel and
 * may set the application language. RequestLabels is a blocking variant that takes the language as
 * an argument and saves nothing.
 */
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.LN.WebClient.Bde;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// The XML type name and the request name passed to BDERequestData come from the same constant.
    /// </summary>
    [XmlType(WORKBENCH_LABELS_BDE)]
    public class LabelsBde : AbstractBDEModel
    {
        private const string WORKBENCH_LABELS_BDE = "WorkBenchLabels";

        [XmlElement("WorkBench")]
        public string Application { get; set; }

        [XmlElement("Language")]
        public string LanguageCode { get; set; }

        [XmlElement("Labels")]
        public LabelList Labels { get; set; }

        /// <summary>
        /// When ApplicationLanguage is empty, LanguageCode stays null and XmlSerializer leaves it
        /// out of the request.
        /// </summary>
        public async static Task<LnBdeResponseData<LabelsBde>> RequestLabelsAsync()
        {
            var labelsRequest = new BDERequestData<LabelsBde>(WORKBENCH_LABELS_BDE);
            labelsRequest.BdeModel = new LabelsBde { Application = CommonAppCore.ApplicationName };

            LnBdeResponseData<LabelsBde> response = null;
            if (!string.IsNullOrEmpty(CommonAppCore.ApplicationLanguage))
            {
                labelsRequest.BdeModel.LanguageCode = CommonAppCore.ApplicationLanguage;
            }

            response = await LabelsRequestAsync(labelsRequest);
            // Both checks must pass before anything is saved. Otherwise the response is returned
            // as it is.
            if (response.IsSuccess && response.QueryResponse.DataArea != null)
            {
                PreLoginLabel.SaveLabelsResponse(response);

                // Check if CommonAppCore.ApplicationLanguage is not set
                // The language of the labels just downloaded is set as the app language
                if (string.IsNullOrEmpty(CommonAppCore.ApplicationLanguage))
                {
                    // Each entry overwrites the one before it, so if several languages come back,
                    // the last one in DataArea becomes the application language.
                    foreach (LabelsBde labels in response.QueryResponse.DataArea)
                    {
                        CommonAppCore.ApplicationLanguage = labels.LanguageCode;
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Only a successful response with data reaches SaveLabels. A failed response is returned
        /// to the caller without any change to the table.
        /// </summary>
        private async static Task<LnBdeResponseData<LabelsBde>> LabelsRequestAsync(BDERequestData<LabelsBde> labelsRequest)
        {
            LnBdeResponseData<LabelsBde> response = null;
            response = await CommonAppCore.LnWebConnection.ExecuteShowAsync<LabelsBde>(labelsRequest, "labels");
            if (response.IsSuccess && response.QueryResponse.DataArea != null)
            {
                SaveLabels(response);
            }
                
            return response;
        }

        /// <summary>
        /// Each returned language has all its rows deleted and its downloaded labels inserted,
        /// inside a single RunInTransaction call. Labels are replaced, not merged, and languages
        /// missing from the response keep their rows.
        /// </summary>
        public static void SaveLabels(LnBdeResponseData<LabelsBde> labelsResponse)
        {
            CommonAppCore.DataConnection.RunInTransaction(() =>
            {
                foreach (LabelsBde labels in labelsResponse.QueryResponse.DataArea)
                {
                    Label.DeleteAllLabelsForLanguage(CommonAppCore.DataConnection, labels.LanguageCode);
                    foreach (Label label in labels.Labels.Labels)
                    {
                        label.Insert(CommonAppCore.DataConnection, labels.LanguageCode);
                    }
                }
            });
        }

        /// <summary>
        /// GetAwaiter().GetResult() blocks the calling thread and throws the task's own exception.
        /// This path does not save the labels or set the language, so the caller must pass the
        /// response to SaveLabels itself.
        /// </summary>
        public static LnBdeResponseData<LabelsBde> RequestLabels(string languageCode)
        {
            var labelsRequest = new BDERequestData<LabelsBde>(WORKBENCH_LABELS_BDE);
            labelsRequest.BdeModel = new LabelsBde { Application = CommonAppCore.ApplicationName };
            if (!string.IsNullOrEmpty(languageCode))
            {
                labelsRequest.BdeModel.LanguageCode = languageCode;
            }
            return CommonAppCore.LnWebConnection.ExecuteShowAsync<LabelsBde>(labelsRequest, "labels").GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// The list items are written as repeated "Label" elements directly inside the element that
    /// holds this object.
    /// </summary>
    public class LabelList
    {
        [XmlElement("Label")]
        public List<Label> Labels { get; set; }
    }
}
