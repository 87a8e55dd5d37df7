/*
 * Uploads queued local documents to the backend and records the outcome locally.
 * StartUpSyncDocument walks the pending queue entries one at a time: it uploads the file, then
 * sends the document data through the v2 or the older BDE, chosen by a backend feature flag. On
 * success it stores the returned unique identifier, moves the file into a folder per
 * business-object type and writes a DocumentState row. A server-side failure copies error details
 * onto the entry, and a lost connection ends the run. Initialize must run first, since the loop
 * reads the connection it stores.
 */
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.MobileX.Common.Lib;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Dorveren.LN.WebClient.Bde;

namespace Dorveren.MobileX.Common.Sync {
  /// <summary>
  /// Pairs a document type with key fields and a UsePrimaryKeyInFilename flag, which the
  /// two-argument constructor defaults to true.
  /// </summary>
  public class DocumentTypeTemplate {
    public DocumentTypeTemplate() { }
    public DocumentTypeTemplate(string documentType, bool usePrimaryKeyInFilename = true) {
      DocumentType = documentType;
      UsePrimaryKeyInFilename = usePrimaryKeyInFilename;
    }
    /// <summary>
    /// Always returns a new template for documentType. Only when the list holds one with the same
    /// DocumentType (the first match wins) are the keys assigned and its flag copied; otherwise
    /// Keys stays null and the flag stays true. Example: a list holding {"X", false} gives Keys =
    /// keys and flag false for "X", but Keys null and flag true for "Y".
    /// </summary>
    public static DocumentTypeTemplate CreateTemplate(List<DocumentTypeTemplate> templates, string documentType, TableFields keys) {
      var template = new DocumentTypeTemplate(documentType);
      var applicableTemplate = templates.FirstOrDefault(x => x.DocumentType == documentType);
      if (applicableTemplate != null) {
        template.Keys = keys;
        template.UsePrimaryKeyInFilename = applicableTemplate.UsePrimaryKeyInFilename;
      }
      return template;
    }
    public string DocumentType { get; set; }
    public TableFields Keys { get; set; }
    public bool UsePrimaryKeyInFilename { get; set; }
  }

  public class DocumentUpSyncWorker {
    bool _isDocumentUpSyncWorkerBusy;
    /// <summary>
    /// Set by Initialize and used here to read the queue and DocumentState rows, while metadata and
    /// queue status writes go through CommonAppCore.DataConnection.
    /// </summary>
    IDataConnection _dataConnection;
    List<DocumentTypeTemplate> _documentTypeTemplates;

    public DocumentUpSyncWorker() {
      this.IsInitialLoad = false;
    }
    
    public void Initialize(IDataConnection dataConnection, List<DocumentTypeTemplate> documentTypeTemplates) {
      _dataConnection = dataConnection;
      _documentTypeTemplates = documentTypeTemplates;
      this.IsInitialized = true;
    }
    public bool IsInitialized { get; set; }

    public void Dispose() {
    }

    public bool IsInitialLoad { get; set; }

    /// <summary>
    /// Returns false at once, without adding a job, when DMS is not implemented. Otherwise it adds
    /// one UploadDocuments job to jobResult and returns that job's IsSuccess after the loop. Each
    /// entry finishes its upload, BDE call and local bookkeeping before the next starts, because
    /// every backend call blocks on .Result.
    /// </summary>
    public bool StartUpSyncDocument(JobResult<List<BackgroundSyncServiceResult>> jobResult) {
      if (!CommonAppCore.CommonCompanyPreferences.IsDmsImplemented) {
        return false;
      }

      var job = new BackgroundSyncServiceResult(JobTitle.UploadDocuments);
      jobResult.Value.Add(job);
      var documentsForUpload = DocumentUpSyncQueue.GetToProcessDocuments(_dataConnection);
      var documentDirectoryPath = FileSystem.Current.DocumentsUpSyncPath;
      // Read once per run, so every entry in this pass goes through the same BDE version.
      var isDocumentV2Available = BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "MFS_Document_v2_Available");
      foreach (var entry in documentsForUpload) {

        // Checked before each entry, so cancelling takes effect between documents and never
        // partway through one. Entries not yet reached get no status update in this run.
        if (jobResult.CancellationToken != null && jobResult.CancellationToken.IsCancelled) {
          jobResult.IsCancelled = true;
          break;
        }

        var documentFileName = FileSystem.Current.CombinePath(documentDirectoryPath, entry.LocalUniqueUploadFilename);
        // A missing local file leaves the entry's status untouched, so it is neither marked
        // processed nor failed here.
        if (!FileSystem.Current.FileExists(documentFileName)) {
          continue; //file doesnt excist, try next.
        }

        // The file goes up before the BDE call because the remote file name returned here is sent
        // with the document data and stored on the entry.
        var uploadFileResult = CommonAppCore.LnWebConnection.UploadToServerAsync(documentFileName).Result;

        var remoteFileName = uploadFileResult.RemoteFilename;

        // Both branches run the same bookkeeping and differ only in whether DocumentBdeV2 or
        // DocumentBde sends the upload data.
        if (isDocumentV2Available) {
          var uploadResult = DocumentBdeV2.SendDocumentUploadData(entry, remoteFileName);

          var document = new DocumentBde {
            BusinessObjectType = entry.BusinessObjectType,
            BusinessObject = entry.BusinessObject,
            BusinessObjectLineReference = entry.BusinessObjectLineReference,
            BusinessObjectDetailReference = entry.BusinessObjectDetailReference,
            Filename = entry.Filename,
            RemoteFilename = remoteFileName,
          };

          // In both branches the stored XML describes the document with the plain DocumentBde
          // model, built from the entry and the remote file name.
          entry.Data = GetXmlRepresentation(document);

          // Starts as Processed and becomes Error only on a server-side failure. The no-connection
          // case leaves the loop before this status is written.
          var documentStatus = DocumentUpSyncQueue.DocumentStatus.Processed;
          // Success needs both a successful call and a returned UniqueIdent. A successful call
          // without one falls to the insertion error below.
          if (uploadResult.IsSuccess && uploadResult.QueryResponse.BdeModel.UniqueIdent != null) {
            job.ProcessedRecords++;

            // The local file id is read before UpdateUniqueIdent changes the metadata row, and it
            // is used below to find an existing DocumentState. A null entry Id is looked up as 0.
            var localFileId = DocumentMetaData.GetFileId(CommonAppCore.DataConnection, entry.Id ?? 0);

            UniqueIdent qResUid = uploadResult.QueryResponse.BdeModel.UniqueIdent;

            DocumentMetaData.UpdateUniqueIdent(CommonAppCore.DataConnection, entry.Id ?? 0, qResUid);

            // Moves the file out of the upload folder into DocumentsPath, in a sub-folder named by
            // the PascalCase form of the business-object type, keeping its unique upload name.
            // After the move, the existence check above no longer finds it in the upload folder.
            var toFilename = FileSystem.Current.CombinePath(FileSystem.Current.GetPath(FileSystem.Current.DocumentsPath, document.BusinessObjectType.LnEnumToPascalCaseString()), entry.LocalUniqueUploadFilename);
            FileSystem.Current.MoveFile(documentFileName, toFilename, false);

            var documentState = DocumentState.GetDocumentStateByFileId(_dataConnection, localFileId);

            // New and existing state rows get identical values: references from the queue entry
            // and server metadata from the returned UniqueIdent. The creation date is also used as
            // the downloaded time.
            if (documentState == null) {
              documentState = Entity.New<DocumentState>();
              documentState.BusinessObjectType = entry.BusinessObjectType;
              documentState.BusinessObject = entry.BusinessObject;
              documentState.BusinessObjectLineReference = entry.BusinessObjectLineReference;
              documentState.BusinessObjectDetailReference = entry.BusinessObjectDetailReference;
              documentState.Filename = entry.Filename;
              documentState.FileUUId = entry.FileUUId;
              documentState.Pid = qResUid.Pid;
              documentState.FileId = qResUid.FileId;
              documentState.DocumentType = qResUid.DocumentType;
              documentState.MimeType = qResUid.MimeType;
              documentState.FileSize = qResUid.FileSize;
              documentState.CreationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(qResUid.CreationDate);
              documentState.LastModificationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(qResUid.LastModificationDate);
              documentState.DocumentDownloadedTime = DateTimeUtils.ParseDateTimeIncludingZoneInfo(qResUid.CreationDate); ;
              documentState.UniqueFilename = entry.LocalUniqueUploadFilename;
              documentState.Write(_dataConnection);
            } else {
              documentState.BusinessObjectType = entry.BusinessObjectType;
              documentState.BusinessObject = entry.BusinessObject;
              documentState.BusinessObjectLineReference = entry.BusinessObjectLineReference;
              documentState.BusinessObjectDetailReference = entry.BusinessObjectDetailReference;
              documentState.Filename = entry.Filename;
              documentState.FileUUId = entry.FileUUId;
              documentState.Pid = qResUid.Pid;
              documentState.FileId = qResUid.FileId;
              documentState.DocumentType = qResUid.DocumentType;
              documentState.MimeType = qResUid.MimeType;
              documentState.FileSize = qResUid.FileSize;
              documentState.CreationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(qResUid.CreationDate);
              documentState.LastModificationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(qResUid.LastModificationDate);
              documentState.DocumentDownloadedTime = DateTimeUtils.ParseDateTimeIncludingZoneInfo(qResUid.CreationDate);
              documentState.UniqueFilename = entry.LocalUniqueUploadFilename;
              documentState.Write(_dataConnection);
            }

            // Marks the entry Processed at once; the call after this branch writes the same status
            // again.
            entry.SetDocumentUploadedInfo(CommonAppCore.DataConnection, DocumentUpSyncQueue.DocumentStatus.Processed, remoteFileName);
          } else {
            // Any failure first sets LogicalError, and a failed connection then replaces it with
            // NoConnection.
            job.SyncStatus = SyncServiceStatus.LogicalError;
            if (uploadResult.ConnectionResult.IsSuccess) {
              // The server answered with a model but no UniqueIdent; this case is logged as an
              // insertion error.
              if (uploadResult.QueryResponse != null && uploadResult.QueryResponse.BdeModel != null && uploadResult.QueryResponse.BdeModel.UniqueIdent == null) {
                var errorMessage = string.Format("Error inserting document {0} into document system.", document.Filename);
                Logger.Error("DocumentTransfer", errorMessage);
                documentStatus = DocumentUpSyncQueue.DocumentStatus.Error;
                job.Messages.Add(errorMessage);
              } else {
                Logger.Error("DocumentTransfer", string.Format("Error uploading document {0}", document.Filename));
                documentStatus = DocumentUpSyncQueue.DocumentStatus.Error;
                // Code, text, details and XML are copied to the entry only when the response
                // carries an ErrorResult. Otherwise only the Error status and a log line record
                // the failure.
                if (uploadResult.QueryResponse != null && uploadResult.QueryResponse.ErrorResult != null) {
                  entry.ErrorCode = uploadResult.QueryResponse.ErrorResult.MessageCode;
                  entry.ErrorText = MessageResult.GetMessageResult(uploadResult.QueryResponse.ErrorResult).ToString();
                  entry.ErrorDetails = Utils.ComposeErrorDetails(uploadResult.QueryResponse.ErrorResult);
                  entry.ErrorXml = Utils.ComposeErrorXml(uploadResult.QueryResponse.ErrorResult);
                  Logger.Error("DocumentTransfer, Error Xml: ", entry.ErrorXml);
                  job.Messages.Add(entry.ErrorText);
                }
              }
            } else {
              job.SyncStatus = SyncServiceStatus.NoConnection;
              // With no connection the remaining entries are not tried, and this entry's status is
              // not written because the break skips the update below.
              break;
            }
          }

          // Stores the final status, Processed or Error, together with the remote file name.
          entry.SetDocumentUploadedInfo(CommonAppCore.DataConnection, documentStatus, remoteFileName);
        } else {
          // Used when the backend does not report the v2 feature; the steps match the v2 branch
          // above.
          var uploadResult = DocumentBde.SendDocumentUploadData(entry, remoteFileName);

          var document = new DocumentBde {
            BusinessObjectType = entry.BusinessObjectType,
            BusinessObject = entry.BusinessObject,
            BusinessObjectLineReference = entry.BusinessObjectLineReference,
            BusinessObjectDetailReference = entry.BusinessObjectDetailReference,
            Filename = entry.Filename,
            RemoteFilename = remoteFileName,
          };

          entry.Data = GetXmlRepresentation(document);

          var documentStatus = DocumentUpSyncQueue.DocumentStatus.Processed;
          if (uploadResult.IsSuccess && uploadResult.QueryResponse.BdeModel.UniqueIdent != null) {
            job.ProcessedRecords++;

            var localFileId = DocumentMetaData.GetFileId(CommonAppCore.DataConnection, entry.Id ?? 0);

            UniqueIdent qResUid = uploadResult.QueryResponse.BdeModel.UniqueIdent;

            DocumentMetaData.UpdateUniqueIdent(CommonAppCore.DataConnection, entry.Id ?? 0, qResUid);

            var toFilename = FileSystem.Current.CombinePath(FileSystem.Current.GetPath(FileSystem.Current.DocumentsPath, document.BusinessObjectType.LnEnumToPascalCaseString()), entry.LocalUniqueUploadFilename);
            FileSystem.Current.MoveFile(documentFileName, toFilename, false);

            var documentState = DocumentState.GetDocumentStateByFileId(_dataConnection, localFileId);

            if (documentState == null) {
              documentState = Entity.New<DocumentState>();
              documentState.BusinessObjectType = entry.BusinessObjectType;
              documentState.BusinessObject = entry.BusinessObject;
              documentState.BusinessObjectLineReference = entry.BusinessObjectLineReference;
              documentState.BusinessObjectDetailReference = entry.BusinessObjectDetailReference;
              documentState.Filename = entry.Filename;
              documentState.FileUUId = entry.FileUUId;
              documentState.Pid = qResUid.Pid;
              documentState.FileId = qResUid.FileId;
              documentState.DocumentType = qResUid.DocumentType;
              documentState.MimeType = qResUid.MimeType;
              documentState.FileSize = qResUid.FileSize;
              documentState.CreationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(qResUid.CreationDate);
              documentState.LastModificationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(qResUid.LastModificationDate);
              documentState.DocumentDownloadedTime = DateTimeUtils.ParseDateTimeIncludingZoneInfo(qResUid.CreationDate); ;
              documentState.UniqueFilename = entry.LocalUniqueUploadFilename;
              documentState.Write(_dataConnection);
            } else {
              documentState.BusinessObjectType = entry.BusinessObjectType;
              documentState.BusinessObject = entry.BusinessObject;
              documentState.BusinessObjectLineReference = entry.BusinessObjectLineReference;
              documentState.BusinessObjectDetailReference = entry.BusinessObjectDetailReference;
              documentState.Filename = entry.Filename;
              documentState.FileUUId = entry.FileUUId;
              documentState.Pid = qResUid.Pid;
              documentState.FileId = qResUid.FileId;
              documentState.DocumentType = qResUid.DocumentType;
              documentState.MimeType = qResUid.MimeType;
              documentState.FileSize = qResUid.FileSize;
              documentState.CreationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(qResUid.CreationDate);
              documentState.LastModificationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(qResUid.LastModificationDate);
              documentState.DocumentDownloadedTime = DateTimeUtils.ParseDateTimeIncludingZoneInfo(qResUid.CreationDate);
              documentState.UniqueFilename = entry.LocalUniqueUploadFilename;
              documentState.Write(_dataConnection);
            }

            entry.SetDocumentUploadedInfo(CommonAppCore.DataConnection, DocumentUpSyncQueue.DocumentStatus.Processed, remoteFileName);
          } else {
            job.SyncStatus = SyncServiceStatus.LogicalError;
            if (uploadResult.ConnectionResult.IsSuccess) {
              if (uploadResult.QueryResponse != null && uploadResult.QueryResponse.BdeModel != null && uploadResult.QueryResponse.BdeModel.UniqueIdent == null) {
                var errorMessage = string.Format("Error inserting document {0} into document system.", document.Filename);
                Logger.Error("DocumentTransfer", errorMessage);
                documentStatus = DocumentUpSyncQueue.DocumentStatus.Error;
                job.Messages.Add(errorMessage);
              } else {
                Logger.Error("DocumentTransfer", string.Format("Error uploading document {0}", document.Filename));
                documentStatus = DocumentUpSyncQueue.DocumentStatus.Error;
                if (uploadResult.QueryResponse != null && uploadResult.QueryResponse.ErrorResult != null) {
                  entry.ErrorCode = uploadResult.QueryResponse.ErrorResult.MessageCode;
                  entry.ErrorText = MessageResult.GetMessageResult(uploadResult.QueryResponse.ErrorResult).ToString();
                  entry.ErrorDetails = Utils.ComposeErrorDetails(uploadResult.QueryResponse.ErrorResult);
                  entry.ErrorXml = Utils.ComposeErrorXml(uploadResult.QueryResponse.ErrorResult);
                  Logger.Error("DocumentTransfer, Error Xml: ", entry.ErrorXml);
                  job.Messages.Add(entry.ErrorText);
                }
              }
            } else {
              job.SyncStatus = SyncServiceStatus.NoConnection;
              // As in the v2 branch, a lost connection stops the loop before this entry's status
              // is written.
              break;
            }
          }

          entry.SetDocumentUploadedInfo(CommonAppCore.DataConnection, documentStatus, remoteFileName);
        }
      }

      // Published after the loop, including after a cancel or a lost connection, with the number
      // of documents processed successfully. The returned task is not awaited.
      CommonAppCore.EventBus.PublishAsync(new DocumentUpSyncFinished(this, job.ProcessedRecords));

      return job.IsSuccess;
    }

    /// <summary>
    /// Wraps the serialized model as
    /// &lt;UploadFileRequest&gt;&lt;DataArea&gt;…model…&lt;/DataArea&gt;&lt;/UploadFileRequest&gt;
    /// and returns the XML text.
    /// </summary>
    string GetXmlRepresentation<T>(T bde) {
      var xmlString = "";

      using (var sww = new StringWriter()) {
        using (XmlWriter writer = XmlWriter.Create(sww)) {
          writer.WriteStartElement("UploadFileRequest");
          writer.WriteStartElement("DataArea");
          // Passing an empty default namespace keeps the model's elements outside any namespace.
          var dataAreaSerializer = new XmlSerializer(typeof(T), "");          
          dataAreaSerializer.Serialize(writer, bde);
          writer.WriteEndElement();
          writer.WriteEndElement();
          writer.WriteEndDocument();
        }
        // Read only after the XmlWriter is disposed, because disposing flushes its buffered output
        // into the StringWriter. Reading earlier could return incomplete XML.
        xmlString = sww.ToString();
      }

      return xmlString;
    }
  }
}
