/*
 * Names the document, image and label transfer jobs.
 */
namespace Dorveren.MobileX.Common.Sync
{
    public enum JobTitle
    {
        DownloadDocumentMetaData,
        DownloadDocuments,
        UploadDocuments,
        DownloadImages,
        DownloadLabels
    }
}
