/*
 * Turns changed image fields of synced records into download or delete entries in an image queue,
 * then works through that queue to fetch or remove image files on the device.
 * CreateChangedImageDownSyncQueueItems and GetImageDownSyncQueueItems run while records are
 * parsed: they find the UUID, standard UUID and modification-date fields a table marks by special
 * value type, and compare incoming values with those already stored. DownloadImagesAsync later
 * reads pending queue items and looks up the sizes each entity's job templates configure. For
 * every item it downloads or deletes one file per size. Outcomes go into a
 * BackgroundSyncServiceResult added to the job result and into the stored sync status and job
 * status records.
 */
using Dorveren.LN.WebClient;
using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.LnConnection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dorveren.MobileX.Common.Sync
{
    /// <summary>
    /// Background job worker for downloading images
    /// </summary>
    public class ImageWorker
    {            
        /// <summary>
        /// Initializes a new instance of the <see cref="ImageWorker"/> class.
        /// </summary>
        public ImageWorker()
        {
            IsInitialLoad = false;
        }

        public void Dispose()
        {

        }

        public IDataConnection DataConnection { get; set; }
        public List<DownSyncJobTemplate> DownSyncJobTemplateList { get; set; }
        public bool IsInitialLoad { get; set; }

        /// <summary>
        /// Set on entry to DownloadImagesAsync and cleared in its finally block, so a call made
        /// while a run is still going returns false at once, without adding a result to its job
        /// result.
        /// </summary>
        private bool _isImageWorkerBusy = false; //To make sure the ImageWorker doesn't get called while executing

        /// <summary>
        /// Downloads images from queue.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> DownloadImagesAsync(IDataConnection connection, JobResult<List<BackgroundSyncServiceResult>> jobResult, List<DownSyncJobTemplate> syncJobTemplates, bool isInitialLoad = false)
        {
            // Returning here also skips creating a service result, so the caller's jobResult gets
            // no entry for this rejected call.
            if (_isImageWorkerBusy)
            {
                return false;
            }

            _isImageWorkerBusy = true;

            var serviceResult= new BackgroundSyncServiceResult(JobTitle.DownloadImages);
            jobResult.Value.Add(serviceResult);

            SyncStatus syncStatus = null;
            SyncJobStatus syncImagesJobStatus = null;

            try
            {
                Logger.Info("BlockingQueueEnDeQueue", $"Process {nameof(DownloadImagesAsync)} started with cancellation token {jobResult.CancellationToken.Guid}");

                // Clean up documents if it is initial load
                if (isInitialLoad)
                {
                    // Only the parameter triggers the wipe; every image file is removed before the
                    // queue is read, so the loop below rebuilds them from scratch.
                    FileSystem.Current.DeleteAllImages();
                    IsInitialLoad = false;
                }

                var imagesToProcess = ImageDownSyncQueue.GetToProcessImages(connection);

                if (imagesToProcess.Count > 0)
                {
                    serviceResult.SyncStatus = SyncServiceStatus.InProgress;

                    // Passing null creates a new sync status record; the same object is passed
                    // again at the end of the run so that record is updated rather than
                    // duplicated.
                    syncStatus = SyncStatus.UpdateSyncStatus(connection, null, SyncStatus.Type.ImageSync, "", serviceResult.SyncStatus);
                    // The job status starts with the queue length as its expected record count;
                    // the processed count and final status are filled in after the loop.
                    syncImagesJobStatus = SyncJobStatus.WriteInitialSyncJobStatus(connection, syncStatus.Id.Value, SyncJobStatus.Type.ImageSync, metaDataRecordCount: imagesToProcess.Count);

                    List<ImageSize> entityImageSizes = GetEntityImageSizes(syncJobTemplates);

                    // The sizes list is cached per object name and only refiltered when the object
                    // name differs from the previous item's; a queue ordered A, A, B filters
                    // twice, not three times.
                    string currentDownloadingImageObject = null;
                    List<ImageSize> currentImageSizes = null;

                    CommonAppCore.PublishStartBackgroundSync(this, null, IsInitialLoad);

                    foreach (var image in imagesToProcess)
                    {
                        // Cancellation is checked before each item, so an item already being
                        // downloaded finishes, and the remaining items stay in the queue for a
                        // later run.
                        if (jobResult.CancellationToken != null && jobResult.CancellationToken.IsCancelled)
                        {
                            Logger.Info("BlockingQueueEnDeQueue", $"Cancel event catched by: {nameof(DownloadImagesAsync)}, { jobResult.CancellationToken.Guid.ToString() + Environment.NewLine}");
                            jobResult.IsCancelled = true;
                            break;
                        }

                        if (currentDownloadingImageObject != image.ObjectName)
                        {
                            currentDownloadingImageObject = image.ObjectName;
                            currentImageSizes = entityImageSizes.Where(x => { return x.Entity == image.ObjectName; }).ToList();
                        }

                        if (image.Action == ImageDownSyncQueue.ImageAction.Update)
                        {
                            // Waits for the download of every configured size of this item before
                            // judging the outcome from the last response returned.
                            var downloadResult = DownloadImageAsync(connection, syncImagesJobStatus, currentImageSizes, image).Result;
                            Logger.Info("BlockingQueueEnDeQueue", $"Image downloaded.");

                            // An item counts as processed only when the last response succeeded
                            // and carried a picture in its first data entry.
                            if (downloadResult.IsSuccess && downloadResult.QueryResponse.DataArea != null && downloadResult.QueryResponse.DataArea.First() != null && downloadResult.QueryResponse.DataArea.First().Picture != null)
                            {
                                image.SaveStatus(connection, ImageDownSyncQueue.ImageStatus.Processed);
                                serviceResult.ProcessedRecords++;
                            }
                            else if (downloadResult.QueryResponse == null && !downloadResult.ConnectionResult.IsSuccess)
                            {
                                serviceResult.SyncStatus = SyncServiceStatus.NoConnection;
                                break;
                            }                           
                            else if (image.Status != ImageDownSyncQueue.ImageStatus.Error)
                            {
                                image.SaveStatus(connection, ImageDownSyncQueue.ImageStatus.Error);
                                serviceResult.Messages.Add(syncImagesJobStatus.ErrorText);
                            }
                        }
                        else if (image.Action == ImageDownSyncQueue.ImageAction.Delete)
                        {
                            // Removes the file of each configured size for this entity; the call
                            // returns true, so every delete item is marked processed.
                            var deleteResult = DeleteImageAsync(connection, currentImageSizes, image).Result;
                            if (deleteResult)
                            {
                                image.SaveStatus(connection, ImageDownSyncQueue.ImageStatus.Processed);
                                serviceResult.ProcessedRecords++;
                            }
                        }

                    }
                    // Any message collected from failed downloads turns the run into a logical
                    // error, overriding InProgress but also replacing a NoConnection status set by
                    // the break above.
                    if (serviceResult.Messages.Count() > 0)
                    {
                        serviceResult.SyncStatus = SyncServiceStatus.LogicalError;
                    }

                    // Still InProgress means no failure branch changed the status, so the run
                    // counts as successful.
                    if (serviceResult.SyncStatus==SyncServiceStatus.InProgress)
                    {
                        serviceResult.SyncStatus = SyncServiceStatus.Success;
                    }

                    // Cancellation wins over every other outcome, and the queue is only cleaned up
                    // when the run was not cancelled, keeping unfinished items.
                    if (jobResult.CancellationToken != null && jobResult.CancellationToken.IsCancelled)
                    {
                        serviceResult.SyncStatus = SyncServiceStatus.ImageSyncCancelledByNewSync;
                    }
                    else
                    {
                        // Old queue entries are purged using the profile's sync log retention
                        // days.
                        ImageDownSyncQueue.CleanUpQueue(connection, CommonAppCore.CommonProfileEnvironmentSettings.SyncLogRetentionDays);
                    }

                    syncImagesJobStatus.ProcessedRecords = serviceResult.ProcessedRecords;
                    syncImagesJobStatus.Status = serviceResult.SyncStatus;
                    syncImagesJobStatus.FinishTime = DateTimeUtils.GetUtcNow();
                    syncImagesJobStatus.Write(connection);

                    SyncStatus.UpdateSyncStatus(connection, syncStatus, SyncStatus.Type.ImageSync, "", serviceResult.SyncStatus);
                }

                // Reached for an empty queue too; in that case no status records are written and
                // the result keeps the status its constructor gave it.
                return serviceResult.IsSuccess;

            }
            catch (Exception ex)
            {
                // The failure is recorded on the service result already in jobResult before the
                // exception is rethrown to the caller; the finally block still clears the busy
                // flag.
                serviceResult.SyncStatus = SyncServiceStatus.SystemError;
                serviceResult.Exception = ex;

                Logger.Error(ex);
                _isImageWorkerBusy = false;
                throw;
            }
            finally
            {
                _isImageWorkerBusy = false;
            }
        }

        /// <summary>
        /// Creates ImageDownSyncQueue items for the changed image fields.
        /// </summary>
        /// <param name="tableFields"></param>
        /// <param name="objectName"></param>
        /// <param name="deletedImages"></param>
        /// <returns></returns>
        public static List<ImageDownSyncQueue> CreateChangedImageDownSyncQueueItems(string objectName, TableFields tableFields, List<ImageDownSyncQueue> deletedImages)
        {
            // Builds the queue entries for one record. The caller's deletedImages list (the
            // entries already stored for the record) is changed: matched entries are removed, and
            // the ones left become Delete entries. Example: stored A and B, record now has A with
            // the same modification date and a new C; A gives no entry and is removed, C gives a
            // new entry, B gives a Delete entry.
            var images = new List<ImageDownSyncQueue>();

            // <Field Name="FileUUID" Type="Character" TypeLength="60" SpecialValueType="ImageUUId" />
            // <Field Name="FileModificationDate" Value="2017-04-10T17:19:20" Type="DateTime" SpecialValueType="ImageModificationDate" />
            var imageUUIdFields = tableFields.GetFieldsUsingSpecialValueType(Field.SpecialValueType.ImageUUId);
            foreach (var field in imageUUIdFields)
            {
                // Empty or null UUID fields mean the record has no image in that field and produce
                // no entry; an old image stored for that field is then left in deletedImages and
                // deleted below.
                if (field.Value != null && !string.IsNullOrEmpty(field.Value.ToString()))
                {
                    var imageUUId = field.Value.ToString();
                    // The modification date field paired with this UUID field is the one sharing
                    // its XML name; its value is parsed as text, so a missing or unparsable value
                    // throws here.
                    var imageModificationDate = DateTime.Parse(tableFields.GetFieldUsingSpecialValueType(Field.SpecialValueType.ImageModificationDate, field.XmlName).Value.ToString());

                    var deletedImageDownSyncQueueItem = deletedImages.FirstOrDefault(x => x.ImageUUId == imageUUId);

                    // A new entry is created when the image is new, or when the same UUID carries
                    // a different modification date, meaning the file has to be fetched again.
                    if (deletedImageDownSyncQueueItem == null || deletedImageDownSyncQueueItem.ImageModificationDate != imageModificationDate)
                    {
                        // The action is not set, so new entries keep the default action of
                        // ImageDownSyncQueue.
                        var imageDownSyncQueueItem = new ImageDownSyncQueue();
                        images.Add(imageDownSyncQueueItem);
                        imageDownSyncQueueItem.ObjectName = objectName;
                        imageDownSyncQueueItem.ImageUUId = imageUUId;
                        imageDownSyncQueueItem.ImageStandardUUId = tableFields.GetFieldUsingSpecialValueType(Field.SpecialValueType.ImageStandardUUId, field.XmlName).Value.ToString();
                        imageDownSyncQueueItem.ImageModificationDate = imageModificationDate;
                    }
                    if (deletedImageDownSyncQueueItem != null)
                    {
                        deletedImages.Remove(deletedImageDownSyncQueueItem);
                    }
                }
            }

            // Whatever is still in deletedImages no longer appears in the record, so each becomes
            // a Delete entry carrying the stored standard UUID that names its files.
            foreach (var deletedImage in deletedImages)
            {
                var imageDownSyncQueueItem = new ImageDownSyncQueue();
                images.Add(imageDownSyncQueueItem);
                imageDownSyncQueueItem.ObjectName = objectName;
                imageDownSyncQueueItem.ImageUUId = deletedImage.ImageUUId;
                imageDownSyncQueueItem.ImageStandardUUId = deletedImage.ImageStandardUUId;
                imageDownSyncQueueItem.ImageModificationDate = deletedImage.ImageModificationDate;
                imageDownSyncQueueItem.Action = ImageDownSyncQueue.ImageAction.Delete;
            }

            return images;

        }

        /// <summary>
        /// Gets existing ImageDownSyncQueue items that match with the table's primary keys
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="xmlParseJob">The xml parse job</param>
        /// <param name="primaryKeys">The primary key values from the table</param>
        /// <returns></returns>
        public static List<ImageDownSyncQueue> GetImageDownSyncQueueItems(IDataConnection connection, XmlParseJobTemplate xmlParseJob, TableFields primaryKeys)
        {
            // One lookup is made per image UUID field of the table; fields with no stored image
            // add nothing, so the result may be shorter than the field count.
            var images = new List<ImageDownSyncQueue>();
            var imageFieldDefinitions = CreateImageDefinitions(xmlParseJob.TableFields);
            foreach (var imageFieldDefinition in imageFieldDefinitions)
            {
                var imageDownSyncQueueItem = DoGetImageDownSyncQueueItems(connection, xmlParseJob, primaryKeys, imageFieldDefinition);
                if (imageDownSyncQueueItem != null)
                {
                    images.Add(imageDownSyncQueueItem);
                }
            }
            return images;
        }

        /// <summary>
        /// Gets existing ImageDownSyncQueue items that match with the table's primary keys
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="xmlParseJob">The xml parse job</param>
        /// <param name="primaryKeys">The primary key values from the table</param>
        /// <returns></returns>
        private static ImageDownSyncQueue DoGetImageDownSyncQueueItems(IDataConnection connection, XmlParseJobTemplate xmlParseJob, TableFields primaryKeys, ImageFieldDefinition imageFieldDefinition)
        {
            var imageDownSyncQueueItem = new ImageDownSyncQueue();

            // Reads the three image columns of one definition for the row whose primary key
            // matches, aliasing them to the ImageDownSyncQueue property names so the query maps
            // straight onto that type.
            var sql = $"SELECT [{imageFieldDefinition.ImageUUIdField}] AS [ImageUUId], [{imageFieldDefinition.ImageStandardUUIdField}] AS [ImageStandardUUId], " +
                $"[{imageFieldDefinition.ImageModificationDateField}] AS [ImageModificationDate] FROM {xmlParseJob.TableName} WHERE [{primaryKeys.List[0].SqlName}] = ?";
            if (primaryKeys.List.Count() > 1)
            {
                // Each further key adds a positional parameter; with keys K1 and K2 the filter
                // becomes [K1] = ? AND [K2] = ?, matching the values array built below in the same
                // list order.
                for (var i = 1; i < primaryKeys.List.Count(); i++)
                {
                    sql += $" AND [{primaryKeys.List[i].SqlName}] = ?";
                }
            }
            var values = primaryKeys.List.Select(x => x.Value).ToArray();

            var imageDownSyncQueueItems = connection.Query<ImageDownSyncQueue>(sql, values);
            // Rows whose UUID column is empty are skipped; null comes back when no row has an
            // image in this field.
            return imageDownSyncQueueItems.FirstOrDefault(x => !string.IsNullOrEmpty(x.ImageUUId));
        }

        /// <summary>
        /// Creates the image field definitions for each image UUID field of the table.
        /// </summary>
        /// <param name="tableFields">The table fields.</param>
        /// <returns></returns>
        private static List<ImageFieldDefinition> CreateImageDefinitions(TableFields tableFields)
        {
            var imageFieldDefinitions = new List<ImageFieldDefinition>();
            var imageUUIdFields = tableFields.GetFieldsUsingSpecialValueType(Field.SpecialValueType.ImageUUId);
            foreach (var field in imageUUIdFields)
            {
                var imageFieldDefinition = new ImageFieldDefinition();
                imageFieldDefinitions.Add(imageFieldDefinition);
                imageFieldDefinition.ImageUUIdField = field.SqlName;
                // The standard UUID and modification-date fields belonging to a UUID field are
                // found by that field's XML name, and the definition stores their SQL column names
                // for the query above.
                imageFieldDefinition.ImageStandardUUIdField = tableFields.GetFieldUsingSpecialValueType(Field.SpecialValueType.ImageStandardUUId, field.XmlName).SqlName;
                imageFieldDefinition.ImageModificationDateField = tableFields.GetFieldUsingSpecialValueType(Field.SpecialValueType.ImageModificationDate, field.XmlName).SqlName;
            }
            return imageFieldDefinitions;
        }

        class ImageDownSyncQueueWithSizes
        {
            public ImageDownSyncQueueWithSizes()
            {
                ImageSizes = new List<ImageSize>();
                ImageDownSyncQueue = new List<ImageDownSyncQueue>();
            }
            public List<ImageSize> ImageSizes { get; set; }
            public List<ImageDownSyncQueue> ImageDownSyncQueue { get; set; }
        }

        /// <summary>
        /// A configured width and height tagged with the table name it belongs to, matched against
        /// a queue item's object name.
        /// </summary>
        class ImageSize : SizeInt
        {
            public ImageSize(string entity, int width, int height) : base(width, height)
            {
                Entity = entity;
            }

            public string Entity { get; set; }
        }

        /// <summary>
        /// Gets the image sizes of each entity from the job templates.
        /// </summary>
        /// <param name="syncJobTemplates">The synchronize job templates.</param>
        /// <returns></returns>
        private List<ImageSize> GetEntityImageSizes(List<DownSyncJobTemplate> syncJobTemplates)
        {
            // Get sizes for each entity from the job templates
            var entityImageSizes = new List<ImageSize>();
            // Templates without an XML parse job contribute no sizes; one entity may receive
            // several sizes, and each becomes a separate file.
            foreach (var syncJobTemplate in syncJobTemplates)
            {
                if (syncJobTemplate.XmlParseJobTemplate != null)
                {
                    entityImageSizes.AddRange(DoGetEntityImageSizes(syncJobTemplate.XmlParseJobTemplate));
                }
            }
            return entityImageSizes;
        }

        /// <summary>
        /// Walks the parse job and all its sub-jobs recursively, so images of child tables get
        /// their sizes under their own table names.
        /// </summary>
        private List<ImageSize> DoGetEntityImageSizes(XmlParseJobTemplate xmlParseJobTemplate)
        {
            var entityImageSizes = new List<ImageSize>();
            if (xmlParseJobTemplate.ImageSizes != null)
            {
                foreach (var imageSize in xmlParseJobTemplate.ImageSizes)
                {
                    entityImageSizes.Add(new ImageSize(xmlParseJobTemplate.TableName, imageSize.Width, imageSize.Height));
                }
            }
            if (xmlParseJobTemplate.SubJobs != null)
            {
                foreach (var subJob in xmlParseJobTemplate.SubJobs)
                {
                    entityImageSizes.AddRange(DoGetEntityImageSizes(subJob));
                }
            }
            return entityImageSizes;
        }

        /// <summary>
        /// Downloads the given image.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="imageSyncJobStatus">The image synchronize job status.</param>
        /// <param name="imageSizes">The image sizes.</param>
        /// <param name="image">The image.</param>
        /// <returns>The response data of the last image request.</returns>
        async Task<LnBdeResponseData<ImagesBde>> DownloadImageAsync(IDataConnection connection, SyncJobStatus imageSyncJobStatus, List<ImageSize> imageSizes, ImageDownSyncQueue image)
        {
            // With no sizes configured, no request is made and this empty response is returned to
            // the caller.
            var imagesBdeResponseData = new LnBdeResponseData<ImagesBde>();
            foreach (var imageSize in imageSizes)
            {
                // NOTE: Source image size is double of required image size!!!
                string picture = null;
                // The server is asked for twice the configured size: for 100 x 80 it requests 200
                // x 160, while the file is still stored under 100 x 80.
                imagesBdeResponseData = await ImagesBde.RequestImageAsync(image.ObjectName, image.ImageUUId, imageSize.Width * 2, imageSize.Height * 2);
                if (imagesBdeResponseData.IsSuccess)
                {
                    if (imagesBdeResponseData.QueryResponse.DataArea == null || imagesBdeResponseData.QueryResponse.DataArea.First() == null)
                    {
                        // An empty data area skips only this size; the loop goes on to the next
                        // size.
                        continue;
                    }
                    picture = imagesBdeResponseData.QueryResponse.DataArea.First().Picture;
                    if (picture == null)
                    {
                        imageSyncJobStatus.ErrorText = $"No image returned for {image.ObjectName} {image.ImageUUId}";
                        break;
                    }

                    // The file is named by object name, standard UUID and configured size, which
                    // DeleteImageAsync uses to find it again.
                    if (!FileSystem.Current.CreateImage(picture, image.ObjectName, image.ImageStandardUUId, imageSize.Width, imageSize.Height))
                    {
                        imageSyncJobStatus.ErrorText = $"Image couldn't be created on the file system.";
                        break;
                    }
                }
                else if (imagesBdeResponseData.QueryResponse == null && !imagesBdeResponseData.ConnectionResult.IsSuccess)
                {
                    break;
                }
                else if (imagesBdeResponseData.QueryResponse != null && image.Status != ImageDownSyncQueue.ImageStatus.Error)
                {
                    // A server error is recorded as text only for items not already in Error, and
                    // the loop continues with the next size.
                    var messageResult = MessageResult.GetMessageResult(imagesBdeResponseData.QueryResponse.ErrorResult);
                    imageSyncJobStatus.ErrorText = messageResult.Message + messageResult.InnerMessage;
                }
            }
            return imagesBdeResponseData;
        }

        async Task<bool> DeleteImageAsync(IDataConnection connection, List<ImageSize> imageSizes, ImageDownSyncQueue image)
        {
            foreach(var imageSize in imageSizes)
            {
                // One file per configured size is removed.
                FileSystem.Current.DeleteImage(image.ObjectName, image.ImageStandardUUId, imageSize.Width, imageSize.Height);
            }
            return true;
        }        
    }
}
