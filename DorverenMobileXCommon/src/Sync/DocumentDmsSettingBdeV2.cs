/*
 * Settings request variant that uses the "MFS_Document_v2" data type and reads the types from a
 * wrapping BusinessObjectTypes element, still backed by the shared BusinessObjects list.
 */
using Dorveren.LN.WebClient.Bde;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Dorveren.MobileX.Common.Sync
{
    [XmlType("MFS_Document_v2")]
    public class DocumentDmsSettingBdeV2 : DocumentDmsSettingBde
    {
        private const string DOCUMENT_DMS_SETTINGS_BDE_V2 = "MFS_Document_v2";
        [XmlArray("BusinessObjectTypes"), XmlArrayItem("BusinessObjectType")]
        public List<DocumentDmsBusinessObjectType> BusinessObjectTypes { get => BusinessObjects; set => BusinessObjects = value; }

        /// <summary>
        /// Hides the base method of the same name, so which data type is sent depends on the class
        /// named at the call site.
        /// </summary>
        public static async Task<List<DocumentDmsBusinessObjectType>> RequestBusinessObjectSettings(string lnUserCode)
        {
            return await DocumentDmsSettingBde.DoRequestBusinessObjectSettings<DocumentDmsSettingBdeV2>(lnUserCode, DOCUMENT_DMS_SETTINGS_BDE_V2);
        }
    }
}
