/*
 * Fetches, for one LN user code, the business object types and their upload and download switches
 * through the remote "GetSettings" method. The request model carries only the login code. The list
 * from the response model is returned, or an empty list when the response has no query response.
 */
using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Dorveren.MobileX.Common.Sync
{
    [XmlType("MFS_Document")]
    public class DocumentDmsSettingBde : AbstractBDEModel
    {
        private const string DOCUMENT_DMS_SETTINGS_BDE = "MFS_Document";

        public string LoginCode { get; set; }

        /// <summary>
        /// Alias of BusinessObjects that maps the list as repeated BusinessObjectType elements with
        /// no wrapping element; both properties read and write the same list.
        /// </summary>
        [XmlElement("BusinessObjectType")]
        public List<DocumentDmsBusinessObjectType> BusinessObjectType { get => BusinessObjects; set => BusinessObjects = value; }

        public List<DocumentDmsBusinessObjectType> BusinessObjects { get; set; }

        public static async Task<List<DocumentDmsBusinessObjectType>> RequestBusinessObjectSettings(string lnUserCode)
        {
            return await DoRequestBusinessObjectSettings<DocumentDmsSettingBde>(lnUserCode, DOCUMENT_DMS_SETTINGS_BDE);
        }

        protected static async Task<List<DocumentDmsBusinessObjectType>> DoRequestBusinessObjectSettings<T>(string lnUserCode, string dataType) where T : DocumentDmsSettingBde, new()
        {
            CommonAppCore.EventBus.PublishAsync(new DownSyncDataRequestStarted(nameof(DocumentDmsSettingBde), nameof(RequestBusinessObjectSettings),
                nameof(DocumentHubParameter)));
            var businessObjectTypes = new List<DocumentDmsBusinessObjectType>();
            var queryData = new BDERequestData<T>(dataType);
            queryData.BdeModel = new T() { LoginCode = lnUserCode };

            var response = await CommonAppCore.LnWebConnection.ExecuteMethodAsync(queryData, "GetSettings");
            // With no query response, the empty list created above is returned rather than null.
            if (response.QueryResponse != null)
            {
                businessObjectTypes = response.QueryResponse.BdeModel.BusinessObjects;
            }

            return businessObjectTypes;
        }
    }
}
