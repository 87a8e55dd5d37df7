/*
 * Requests document metadata from the LN web connection. It builds a BDE request of the
 * "MFS_Document" data type whose model carries the four business-object references copied from a
 * down-sync queue entry, calls "GetMetaData" and returns the response.
 */
using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.MobileX.Common.Lib;

using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dorveren.MobileX.Common.Sync {
  [XmlType("MFS_Document")]
  public class DocumentMetaDataBde : AbstractBDEModel {
    const string DOCUMENT_META_DATA_BDE = "MFS_Document";

    public string BusinessObjectType { get; set; }
    public string BusinessObject { get; set; }
    [XmlElement("BusinessObjectLine")]
    public string BusinessObjectLineReference { get; set; }
    [XmlElement("BusinessObjectDetail")]
    public string BusinessObjectDetailReference { get; set; }
    [XmlElement("uniqueIdents")]
    public UniqueIdentList UniqueIdents { get; set; }

    public static LnBdeResponseData<DocumentMetaDataBde> RequestDocumentMetaData(DocumentMetaDataDownSyncQueue queueEntry) {
      return DoRequestDocumentMetaData<DocumentMetaDataBde>(queueEntry, DOCUMENT_META_DATA_BDE);
    }

    /// <summary>
    /// The type parameter lets a derived model with its own data-type name reuse this request path.
    /// It needs a parameterless constructor because the request model is created with new T.
    /// </summary>
    protected static LnBdeResponseData<T> DoRequestDocumentMetaData<T>(DocumentMetaDataDownSyncQueue queueEntry, string dataType) where T : DocumentMetaDataBde, new() {
      var request = new BDERequestData<T>(dataType);

      request.BdeModel = new T {
        BusinessObjectType = queueEntry.BusinessObjectType,
        BusinessObject = queueEntry.BusinessObject,
        BusinessObjectLineReference = queueEntry.BusinessObjectLineReference,
        BusinessObjectDetailReference = queueEntry.BusinessObjectDetailReference
      };

      // .Result blocks the calling thread until the asynchronous call completes.
      return CommonAppCore
        .LnWebConnection
        .ExecuteMethodAsync<T>(request, "GetMetaData", null).Result;
    }
  }
  
  public class UniqueIdentList {
    [XmlElement("uniqueIdent")]
    public List<UniqueIdent> UniqueIdents { get; set; }
  }
}
