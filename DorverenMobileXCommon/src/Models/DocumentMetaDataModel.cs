/*
 * Deletes a document's metadata together with its up-sync queue entry and its document state,
 * stopping at the first failed step.
 */
using Dorveren.MobileX.Common.Entities;


namespace Dorveren.MobileX.Common.Models
{
    public class DocumentMetaDataModel : DocumentMetaData
    {

        /// <summary>
        /// Delete a DocumentMetaDataModel 
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="documentMetaDataModel"></param>
        /// <returns></returns>
        public new static DeleteResult Delete(IDataConnection connection, DocumentMetaDataModel documentMetaDataModel)
        {
            DeleteResult result = new DeleteResult();

            DeleteResult documentUpSyncQueueResult = null;

            if (documentMetaDataModel.DocumentUpSyncQueueId.HasValue)
            {
                documentUpSyncQueueResult = DocumentUpSyncQueue.Delete(connection, documentMetaDataModel.DocumentUpSyncQueueId.Value);
            }

            // A null result means no queue entry was linked, and that counts as success.
            if(documentUpSyncQueueResult == null || documentUpSyncQueueResult.IsSuccessful)
            {
                result = DocumentMetaData.Delete(connection, documentMetaDataModel);
                if (result.IsSuccessful)
                {
                    result = DocumentState.DeleteDocumentByFileId(connection, documentMetaDataModel.FileId);
                }
            }
            else
            {
                result = documentUpSyncQueueResult;
            }

            return result;
        }
    }
}
