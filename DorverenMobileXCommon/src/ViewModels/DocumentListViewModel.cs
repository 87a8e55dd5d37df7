/*
 * Shows and manages the documents attached to one business object. Initialize must run first: it
 * stores the identity and the two data callbacks, builds the sort options, restores the saved sort
 * order and queues a refresh. Refresh and the other public actions run as jobs on the shared job
 * queue: a refresh reloads Documents from the callback, then derives FilteredDocuments by search
 * text and the selected sort order. The constructor subscribes to four sync messages that start a
 * metadata down sync or a refresh, and Dispose releases them. SaveUpSyncStream stores a picked
 * file and records it for upload, and DeleteList deletes items and then refreshes.
 */
namespace Dorveren.MobileX.Common.ViewModels
{
    using Entities;
    using Interfaces;
    using Lib;
    using Models;
    using Sync;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;

    public class DocumentListViewModel : ListViewModel
    {
        #region Constants
        /// <summary>
        /// Keys of the sort options. DocumentComparer treats each ascending/descending pair alike
        /// and negates the result for the descending key.
        /// </summary>
        public const string BUSINESS_OBJECT_HIERARCHY_ASCENDING = "BusinessObjectHierarchyAscending";
        public const string BUSINESS_OBJECT_HIERARCHY_DESCENDING = "BusinessObjectHierarchyDescending";
        public const string DOCUMENT_NAME_ASCENDING = "DocumentNameeAscending";
        public const string DOCUMENT_NAME_DESCENDING = "DocumentNameDescending";
        public const string DOCUMENT_TYPE_ASCENDING = "DocumentTypeAscending";
        public const string DOCUMENT_TYPE_DESCENDING = "DocumentTypeDescending";
        public const string LAST_MODIFICATION_DATE_ASCENDING = "LastModificationDateAscending";
        public const string LAST_MODIFICATION_DATE_DESCENDING = "LastModificationDateDescending";
        #endregion

        #region Private fields
        /// <summary>
        /// Combined with "LastSortOrder" to look up the sort order saved for this view.
        /// </summary>
        private string _viewName;
        private BusinessObjectIdentity _businessObjectIdentity;
        private TinyMessenger.WeakSubscription<DocumentMetaDataDownSyncCommand> _documentMetaDataDownSyncCommandSubscription;
        private TinyMessenger.WeakSubscription<DocumentMetaDataDownSyncFinished> _documentMetaDataDownSyncFinishedSubscription;
        private TinyMessenger.WeakSubscription<DocumentDownSyncFinished> _documentDownSyncFinishedSubscription;
        private TinyMessenger.WeakSubscription<DocumentUpSyncFinished> _documentUpSyncFinishedSubscription;
        /// <summary>
        /// When non-null, this enables the hierarchy sort options. DocumentComparer ranks business
        /// object types by their index in this list.
        /// </summary>
        private List<string> _businessObjectOrder;
        /// <summary>
        /// Saved sort-order record for the view; SelectedSortOrder writes each non-null choice into
        /// its StringValue.
        /// </summary>
        private LastSelectedValue _lastSortOrder;
        private string _sortOrder = DOCUMENT_NAME_ASCENDING;
        #endregion

        #region Constructor methods
        public DocumentListViewModel() : base()
        {
            // A metadata down-sync command message starts a queued down sync for this list's
            // business objects.
            _documentMetaDataDownSyncCommandSubscription = new TinyMessenger.WeakSubscription<DocumentMetaDataDownSyncCommand>(x =>
            {
                DownSyncDocumentMetaData();
            });

            _documentMetaDataDownSyncFinishedSubscription = new TinyMessenger.WeakSubscription<DocumentMetaDataDownSyncFinished>(x =>
            {
                // Refreshes only when the finished sync reports a positive count, so a sync that
                // changed nothing does not reload the list.
                if (x.Content > 0)
                {
                    this.Refresh();
                }
            });

            _documentDownSyncFinishedSubscription = new TinyMessenger.WeakSubscription<DocumentDownSyncFinished>(x =>
            {
                // A manually started download also refreshes on a zero count, so the list is
                // reloaded after the user's request even when nothing arrived.
                if (x.Content > 0 || x.IsManuallyStarted)
                {
                    this.Refresh();
                }
            });

            _documentUpSyncFinishedSubscription = new TinyMessenger.WeakSubscription<DocumentUpSyncFinished>(x =>
            {
                if (x.Content > 0)
                {
                    this.Refresh();
                }
            });
        }
        #endregion

        #region Public methods
        /// <summary>
        /// The order of steps matters: _businessObjectOrder must be stored before
        /// SetOrderByOptions, because the hierarchy options depend on it. _lastSortOrder must be
        /// loaded before SelectedSortOrder is set, so that the setter writes the choice back into
        /// it.
        /// </summary>
        public void Initialize(BusinessObjectIdentity businessObjectIdentity,
                               string viewName,
                               Func<List<DocumentBusinessObject>> getDocumentBusinessObjectsCallback,
                               Func<List<DocumentListItemViewModel>> getDocumentMetaDataCallback,
                               List<string> businessObjectOrder = null)
        {
            _businessObjectIdentity = businessObjectIdentity;
            _viewName = viewName;
            // IsUploadAllowed is computed from _businessObjectIdentity, so bindings are told to
            // read it again now that the identity has been set.
            this.RaisePropertyChanged("IsUploadAllowed");
            this.GetDocumentBusinessObjectsCallback = getDocumentBusinessObjectsCallback;
            this.GetDocumentsCallback = getDocumentMetaDataCallback;
            _businessObjectOrder = businessObjectOrder;

            // Also resets _sortOrder to the first option, which is name ascending.
            this.SetOrderByOptions();

            _lastSortOrder = CommonAppCore.LastSelectedValues.GetLastSelectedValue(_viewName, "LastSortOrder");
            if (!string.IsNullOrEmpty(_lastSortOrder.StringValue))
            {
                // A saved key is used only if it is among the current options. Example: a saved
                // hierarchy key in a view initialized without businessObjectOrder finds no match,
                // so null reaches the setter. The setter then falls back to name ascending and
                // leaves the saved value untouched.
                this.SelectedSortOrder = this.SortOrderOptions.Where(x => x.Key == _lastSortOrder.StringValue).FirstOrDefault()?.Key;
            }

            this.Refresh();
        }

        /// <summary>
        /// Each subscription is disposed only if it is present, before the base class cleans up.
        /// </summary>
        public override void Dispose()
        {
            if (_documentMetaDataDownSyncCommandSubscription != null)
            {
                _documentMetaDataDownSyncCommandSubscription.Dispose();
            }

            if (_documentMetaDataDownSyncFinishedSubscription != null)
            {
                _documentMetaDataDownSyncFinishedSubscription.Dispose();
            }

            if (_documentDownSyncFinishedSubscription != null)
            {
                _documentDownSyncFinishedSubscription.Dispose();
            }

            if (_documentUpSyncFinishedSubscription != null)
            {
                _documentUpSyncFinishedSubscription.Dispose();
            }

            base.Dispose();
        }

        #region Document meta data methods
        /// <summary>
        /// Queues the reload under the "DocumentsRefresh" name, tagged "DocumentMetaData" like
        /// DeriveFilteredDocuments.
        /// </summary>
        public void Refresh()
        {
            CommonAppCore.JobQueue.AddJob("DocumentsRefresh", s =>
            {
                return BeginRefresh(s);
            },
            new string[] { "DocumentMetaData" });
        }

        /// <summary>
        /// Replaces Documents with a fresh collection from GetDocumentsCallback and filters it
        /// within the same job. BeginDeleteList also calls it, so a deletion reloads the list in
        /// its own job.
        /// </summary>
        private JobResult BeginRefresh(JobResult jobResult)
        {
            this.Documents = new ObservableCollection<DocumentListItemViewModel>(GetDocumentsCallback());

            BeginDeriveFilteredDocuments(jobResult);

            return jobResult;
        }
        #endregion

        /// <summary>
        /// Re-filters and re-sorts the current Documents without reloading them.
        /// </summary>
        public void DeriveFilteredDocuments()
        {
            CommonAppCore.JobQueue.AddJob("DeriveFilteredDocuments", s =>
            {
                return BeginDeriveFilteredDocuments(s);
            },
            new string[] { "DocumentMetaData" });
        }

        /// <summary>
        /// Runs on the caller's thread and requires Documents to be set by an earlier refresh. An
        /// empty or null SearchText keeps every document. The result is sorted with
        /// DocumentComparer on each item's inner Document model and published as a new
        /// FilteredDocuments collection.
        /// </summary>
        public JobResult BeginDeriveFilteredDocuments(JobResult jobResult)
        {
            List<DocumentListItemViewModel> filteredDocumentList = new List<DocumentListItemViewModel>();

            foreach (DocumentListItemViewModel document in this.Documents)
            {
                if (string.IsNullOrEmpty(this.SearchText) ||
                    DocumentMatchesSearchText(document, this.SearchText))
                {
                    filteredDocumentList.Add(document);
                }
            }

            Utils.SortList(filteredDocumentList, (itemViewModelA, itemViewModelB) =>
            {
                return DocumentComparer(itemViewModelA.Document, itemViewModelB.Document, this.SelectedSortOrder);
            });

            this.FilteredDocuments = new ObservableCollection<DocumentListItemViewModel>(filteredDocumentList);

            return jobResult;
        }

        /// <summary>
        /// A document matches when the search text matches its filename, document type, translated
        /// business object type or business object display value.
        /// </summary>
        private bool DocumentMatchesSearchText(DocumentListItemViewModel document, string searchText)
        {
            if (Utils.MatchesSearchText(document.Document.Filename, searchText) ||
                Utils.MatchesSearchText(document.Document.DocumentType, searchText) ||
                Utils.MatchesSearchText(document.BusinessObjectTypeTranslated, searchText) ||
                Utils.MatchesSearchText(document.BusinessObjectDisplayValue, searchText))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This method returns an integer that indicates the relative position to the other one, for the parameters to be sorted.
        /// </summary>
        /// <param name="itemModelA">The first document to be compared.</param>
        /// <param name="itemModelB">The second document to be compared.</param>
        /// <param name="statusFilter">The sort order used to sort the documents.</param>
        /// <returns>The integer that indicates the relative position to the other one, for the parameters to be sorted.</returns>
        private int DocumentComparer(DocumentListItemModel itemModelA, DocumentListItemModel itemModelB, string statusFilter)
        {
            // Stays 0 for a sort key not handled below, so every pair compares equal.
            int returnValue = 0;

            if (BUSINESS_OBJECT_HIERARCHY_ASCENDING == statusFilter ||
                BUSINESS_OBJECT_HIERARCHY_DESCENDING == statusFilter)
            {
                // Documents of the same business object type are ordered by filename.
                if (itemModelA.BusinessObjectType == itemModelB.BusinessObjectType)
                {
                    returnValue = string.Compare(itemModelA.Filename, itemModelB.Filename);
                }
                else if (_businessObjectOrder.IndexOf(itemModelA.BusinessObjectType) > _businessObjectOrder.IndexOf(itemModelB.BusinessObjectType))
                {
                    // The type with the higher index in _businessObjectOrder comes first. Example:
                    // with order [X, Y], a Y document (index 1) sorts before an X document (index
                    // 0). A type missing from the list has index -1 and so sorts after the listed
                    // types. This branch needs _businessObjectOrder to be non-null, which holds
                    // when the hierarchy options are offered.
                    returnValue = -1;
                }
                else
                {
                    returnValue = 1;
                }
            }
            else if (DOCUMENT_NAME_ASCENDING == statusFilter ||
                     DOCUMENT_NAME_DESCENDING == statusFilter)
            {
                // string.Compare with two arguments uses the current culture.
                returnValue = string.Compare(itemModelA.Filename, itemModelB.Filename);
            }
            else if (DOCUMENT_TYPE_ASCENDING == statusFilter ||
                     DOCUMENT_TYPE_DESCENDING == statusFilter)
            {
                // Compares the file extensions first and breaks ties by filename.
                returnValue = string.Compare(FileSystem.Current.GetFileExtension(itemModelA.Filename), FileSystem.Current.GetFileExtension(itemModelB.Filename));
                if (returnValue == 0)
                {
                    returnValue = string.Compare(itemModelA.Filename, itemModelB.Filename);
                }
            }
            else if (LAST_MODIFICATION_DATE_ASCENDING == statusFilter ||
                     LAST_MODIFICATION_DATE_DESCENDING == statusFilter)
            {
                // A missing date counts as DateTime.MinValue, so undated documents come first in
                // ascending order.
                returnValue = DateTime.Compare(
                    itemModelA.LastModificationDate != null ? itemModelA.LastModificationDate.GetValueOrDefault() : DateTime.MinValue,
                    itemModelB.LastModificationDate != null ? itemModelB.LastModificationDate.GetValueOrDefault() : DateTime.MinValue);
                if (returnValue == 0)
                {
                    returnValue = string.Compare(itemModelA.Filename, itemModelB.Filename);
                }
            }

            // The negation also reverses the filename tie-breaks, so equal keys are listed in
            // reverse filename order in descending mode.
            if (BUSINESS_OBJECT_HIERARCHY_DESCENDING == statusFilter ||
                DOCUMENT_NAME_DESCENDING == statusFilter ||
                DOCUMENT_TYPE_DESCENDING == statusFilter ||
                LAST_MODIFICATION_DATE_DESCENDING == statusFilter)
            {
                returnValue *= -1;
            }

            return returnValue;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Business object that contains this document list.
        /// </summary>
        public BusinessObjectIdentity BusinessObjectIdentity => _businessObjectIdentity;

        /// <summary>
        /// Supplies the business objects whose document metadata BeginDownSyncDocumentMetaData
        /// requests.
        /// </summary>
        public Func<List<DocumentBusinessObject>> GetDocumentBusinessObjectsCallback { get; set; }

        /// <summary>
        /// Supplies the full document list on each refresh; it must be set before Refresh runs.
        /// </summary>
        public Func<List<DocumentListItemViewModel>> GetDocumentsCallback { get; set; }

        /// <summary>
        /// The unfiltered list as last loaded. It is stored through the base class's value store
        /// and replaced as a whole on each refresh.
        /// </summary>
        public ObservableCollection<DocumentListItemViewModel> Documents
        {
            get
            {
                return this.GetValue<ObservableCollection<DocumentListItemViewModel>>(() => this.Documents);
            }

            set
            {
                this.SetValue(() => this.Documents, value);
            }
        }

        /// <summary>
        /// The searched and sorted list, rebuilt as a new collection on every derive.
        /// </summary>
        public ObservableCollection<DocumentListItemViewModel> FilteredDocuments
        {
            get
            {
                return this.GetValue<ObservableCollection<DocumentListItemViewModel>>(() => this.FilteredDocuments);
            }

            set
            {
                this.SetValue(() => this.FilteredDocuments, value);
            }
        }

        /// <summary>
        /// Queries the document hub upload parameter for the business object type on every read. It
        /// is false before Initialize, and its setter ignores assignments.
        /// </summary>
        public bool IsUploadAllowed
        {
            get
            {
                bool isUploadAllowed = false;

                if (_businessObjectIdentity != null)
                {
                    isUploadAllowed = DocumentHubParameter.GetDocumentHubUploadParameter(CommonAppCore.DataConnection, _businessObjectIdentity.BusinessObjectType);
                }

                return isUploadAllowed;
            }

            set { }
        }

        /// <summary>
        /// Read by BeginDeriveFilteredDocuments; empty or null means no filtering.
        /// </summary>
        public string SearchText
        {
            get
            {
                return this.GetValue<string>(() => this.SearchText);
            }

            set
            {
                this.SetNewValue(value, () => this.SearchText);
            }
        }

        /// <summary>
        /// Null falls back to name ascending without changing the saved value. The setter does not
        /// re-sort the list itself; DeriveFilteredDocuments applies a new order.
        /// </summary>
        public string SelectedSortOrder
        {
            get
            {
                return _sortOrder;
            }

            set
            {
                if (value == null)
                {
                    _sortOrder = DOCUMENT_NAME_ASCENDING;
                }
                else
                {
                    _sortOrder = value;
                    if (_lastSortOrder != null)
                    {
                        _lastSortOrder.StringValue = _sortOrder;
                    }
                }
                this.RaisePropertyChanged("SelectedStatusFilter");
            }
        }

        /// <summary>
        /// Six name, type and date options, plus two hierarchy options when a business object order
        /// was given.
        /// </summary>
        public ObservableCollection<OptionSetItem> SortOrderOptions
        {
            get
            {
                return this.GetValue<ObservableCollection<OptionSetItem>>(() => this.SortOrderOptions);
            }

            set
            {
                this.SetValue(() => this.SortOrderOptions, value);
            }
        }

        /// <summary>
        /// Always true; its setter ignores assignments.
        /// </summary>
        public bool IsStatusFilterVisible
        {
            get
            {
                return true;
            }

            set { }
        }
        #endregion

        #region Up sync
        /// <summary>
        /// Uses _businessObjectIdentity, so Initialize must have run. The file is copied into the
        /// up-sync area first. Three records sharing one FileUUId and one fileId follow: an upload
        /// queue entry, document metadata and a document state. If the copy fails, an error message
        /// is shown instead.
        /// </summary>
        public void SaveUpSyncStream(Stream stream, string fileName)
        {
            // Shared by the copied file, the queue entry and the state record.
            Guid fileUUId = Guid.NewGuid();
            bool usePrimaryKeyInFilename = true;
            // A template matching the business object type decides whether the primary key goes
            // into the filenames; without a template the default is true.
            DocumentTypeTemplate template = CommonAppCore.DocumentTypeTemplates.FirstOrDefault(x => x.DocumentType == _businessObjectIdentity.BusinessObjectType);
            if (template != null)
            {
                usePrimaryKeyInFilename = template.UsePrimaryKeyInFilename;
            }

            // A null name means the copy failed and leads to the error branch.
            string localUniqueUploadFilename = FileSystem.Current.CopyToDocumentUpSyncMap(stream, _businessObjectIdentity.BusinessObject, _businessObjectIdentity.BusinessObjectLineReference, fileUUId, fileName, usePrimaryKeyInFilename);
            if (localUniqueUploadFilename != null)
            {
                // Identifies the local file in the metadata and state records.
                string fileId = "LocalFile_" + Guid.NewGuid().ToString();

                // Up sync queue
                DocumentUpSyncQueue documentUpSyncQueue = Entity.New<DocumentUpSyncQueue>();
                documentUpSyncQueue.BusinessObjectType = _businessObjectIdentity.BusinessObjectType;
                documentUpSyncQueue.BusinessObject = _businessObjectIdentity.BusinessObject;
                documentUpSyncQueue.BusinessObjectLineReference = _businessObjectIdentity.BusinessObjectLineReference;
                documentUpSyncQueue.BusinessObjectDetailReference = _businessObjectIdentity.BusinessObjectDetailReference;
                documentUpSyncQueue.Filename = FileSystem.Current.GetFileName(fileName);
                documentUpSyncQueue.FileUUId = fileUUId;
                documentUpSyncQueue.LocalUniqueUploadFilename = localUniqueUploadFilename;
                // Local instances have no server record yet, so their entries wait instead of being
                // queued for upload until the record has its remote key.
                documentUpSyncQueue.Status = _businessObjectIdentity.IsLocalInstance ? DocumentUpSyncQueue.DocumentStatus.Wait : DocumentUpSyncQueue.DocumentStatus.ToProcess;
                // Metadata and state are written only when the queue write returns a positive id.
                // The metadata keeps that id as DocumentUpSyncQueueId.
                int? documentUpSyncQueueId = documentUpSyncQueue.Write(CommonAppCore.DataConnection);

                if (documentUpSyncQueueId != null && documentUpSyncQueueId > 0)
                {
                    // The path is used only to read the stored file's size for the metadata.
                    string downSyncQueueEntryFilePath = FileSystem.Current.GetDocumentFilePath(documentUpSyncQueue.BusinessObjectType, localUniqueUploadFilename, fileId);

                    // Meta data
                    DocumentMetaData documentMetaData = Entity.New<DocumentMetaData>();
                    // Starts from the queue entry's values; the following lines overwrite the id
                    // and file fields.
                    documentMetaData.Fill(documentUpSyncQueue);
                    documentMetaData.Id = null; // Will be set to AUTO VALUE, because it will be a new record
                    documentMetaData.FileId = fileId;
                    // Creation and last modification get the same UTC time; the state record below
                    // reuses it.
                    documentMetaData.CreationDate = DateTimeUtils.GetUtcNow();
                    documentMetaData.LastModificationDate = documentMetaData.CreationDate;
                    documentMetaData.FileSize = (int?)FileSystem.Current.GetFileSize(downSyncQueueEntryFilePath);
                    documentMetaData.DocumentUpSyncQueueId = documentUpSyncQueueId;
                    documentMetaData.Write(CommonAppCore.DataConnection);

                    // State
                    DocumentState state = Entity.New<DocumentState>();
                    state.BusinessObjectType = documentUpSyncQueue.BusinessObjectType;
                    state.BusinessObject = documentUpSyncQueue.BusinessObject;
                    state.BusinessObjectLineReference = documentUpSyncQueue.BusinessObjectLineReference;
                    state.BusinessObjectDetailReference = _businessObjectIdentity.BusinessObjectDetailReference;
                    state.Filename = documentUpSyncQueue.Filename;
                    state.FileUUId = documentUpSyncQueue.FileUUId;
                    state.FileId = fileId;
                    state.CreationDate = documentMetaData.CreationDate;
                    state.LastModificationDate = documentMetaData.CreationDate;
                    // Built with the same usePrimaryKeyInFilename flag as the copy above.
                    state.UniqueFilename = FileSystem.Current.GetUniqueDocumentFilename(state.Filename, state.BusinessObject, state.BusinessObjectLineReference, state.FileUUId, usePrimaryKeyInFilename);
                    state.Write(CommonAppCore.DataConnection);
                }
            }
            else
            {
                // The error message offers a single Ok option and names the file that failed to
                // save.
                MessageReplyOptions messageReplyOptions = new MessageReplyOptions();
                messageReplyOptions.Options.Add(new MessageReplyOption(CommonAppCore.LabelDictionary["Ok"].LabelText, OptionType.Ok, null, null, true));

                CommonAppCore.EventBus.Publish(new ShowMessage(this, "", CommonAppCore.MessageDictionary["FailedToSave", fileName], null, null, null, ShowMessage.Type.Error, messageReplyOptions));
            }
        }
        #endregion

        #region Delete methods
        /// <summary>
        /// The optional callback receives the DeleteResult once the queued job completes.
        /// </summary>
        public void DeleteList(List<DocumentListItemModel> deletionList, Action<DeleteResult> callBack = null)
        {
            CommonAppCore.JobQueue.AddJob<DeleteResult>("DeleteDocumentList", (jobResult) =>
            {
                return BeginDeleteList(jobResult, deletionList);
            },
            result =>
            {
                // If callback is supplied call it
                callBack?.Invoke(result.Value);
            },
            new string[] { "Document" });
        }

        /// <summary>
        /// Each deletion overwrites result, so only the last item's DeleteResult is returned; an
        /// empty list returns a new DeleteResult. The list is then reloaded in the same job.
        /// </summary>
        private JobResult<DeleteResult> BeginDeleteList(JobResult<DeleteResult> jobResult, List<DocumentListItemModel> deletionList)
        {
            DeleteResult result = new DeleteResult();

            foreach (DocumentListItemModel item in deletionList)
            {
                result = DocumentMetaDataModel.Delete(CommonAppCore.DataConnection, item);
            }

            jobResult.Value = result;

            this.BeginRefresh(jobResult);

            return jobResult;
        }
        #endregion

        #region Down sync methods
        /// <summary>
        /// Queued under the "Document" tag, like DeleteList.
        /// </summary>
        public void DownSyncDocumentMetaData()
        {
            CommonAppCore.JobQueue.AddJob("DownSyncDocumentMetaData", s =>
            {
                return BeginDownSyncDocumentMetaData(s);
            },
            new string[] { "Document" });
        }

        /// <summary>
        /// Builds one ToProcess queue entry per business object from the callback and publishes
        /// them asynchronously. The job returns without waiting; the list is refreshed later by the
        /// DocumentMetaDataDownSyncFinished subscription when that message reports a positive
        /// count.
        /// </summary>
        private JobResult BeginDownSyncDocumentMetaData(JobResult jobResult)
        {
            List<DocumentMetaDataDownSyncQueue> metaDataDownSyncQueueEntryList = new List<DocumentMetaDataDownSyncQueue>();

            List<DocumentBusinessObject> list = this.GetDocumentBusinessObjectsCallback();
            foreach (DocumentBusinessObject documentBusinessObject in list)
            {
                DocumentMetaDataDownSyncQueue metaDataDownSyncQueue = new DocumentMetaDataDownSyncQueue();
                metaDataDownSyncQueue.BusinessObjectType = documentBusinessObject.BusinessObjectType;
                metaDataDownSyncQueue.BusinessObject = documentBusinessObject.BusinessObject;
                // Null line and detail references become empty strings in the queue entry.
                metaDataDownSyncQueue.BusinessObjectLineReference = documentBusinessObject.BusinessObjectLineReference ?? "";
                metaDataDownSyncQueue.BusinessObjectDetailReference = documentBusinessObject.BusinessObjectDetailReference ?? "";
                metaDataDownSyncQueue.Status = DocumentMetaDataDownSyncQueue.DocumentStatus.ToProcess;
                metaDataDownSyncQueueEntryList.Add(metaDataDownSyncQueue);
            }

            CommonAppCore.EventBus.PublishAsync(new DocumentMetaDataDownSync(this, metaDataDownSyncQueueEntryList));

            return jobResult;
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Each label is formed from the SortByAscShort or SortByDescShort message with the
        /// translated column label.
        /// </summary>
        private void SetOrderByOptions()
        {
            ObservableCollection<OptionSetItem> optionSetList = new ObservableCollection<OptionSetItem>();
            optionSetList.Add(new OptionSetItem(DOCUMENT_NAME_ASCENDING, CommonAppCore.MessageDictionary["SortByAscShort", this.Labels["DocumentName"].LabelText]));
            optionSetList.Add(new OptionSetItem(DOCUMENT_NAME_DESCENDING, CommonAppCore.MessageDictionary["SortByDescShort", this.Labels["DocumentName"].LabelText]));
            optionSetList.Add(new OptionSetItem(DOCUMENT_TYPE_ASCENDING, CommonAppCore.MessageDictionary["SortByAscShort", this.Labels["DocumentType"].LabelText]));
            optionSetList.Add(new OptionSetItem(DOCUMENT_TYPE_DESCENDING, CommonAppCore.MessageDictionary["SortByDescShort", this.Labels["DocumentType"].LabelText]));
            optionSetList.Add(new OptionSetItem(LAST_MODIFICATION_DATE_ASCENDING, CommonAppCore.MessageDictionary["SortByAscShort", this.Labels["LastModificationDate"].LabelText]));
            optionSetList.Add(new OptionSetItem(LAST_MODIFICATION_DATE_DESCENDING, CommonAppCore.MessageDictionary["SortByDescShort", this.Labels["LastModificationDate"].LabelText]));
            // Hierarchy sorting is offered only when a business object order was given, since
            // DocumentComparer relies on that list.
            if (_businessObjectOrder != null)
            {
                optionSetList.Add(new OptionSetItem(BUSINESS_OBJECT_HIERARCHY_ASCENDING, CommonAppCore.MessageDictionary["SortByAscShort", this.Labels["BusinessObjectHierarchy"].LabelText]));
                optionSetList.Add(new OptionSetItem(BUSINESS_OBJECT_HIERARCHY_DESCENDING, CommonAppCore.MessageDictionary["SortByDescShort", this.Labels["BusinessObjectHierarchy"].LabelText]));
            }

            // Assigns the field directly instead of going through SelectedSortOrder, so the saved
            // sort order is not overwritten. The first option is name ascending.
            _sortOrder = optionSetList.FirstOrDefault()?.Key;

            this.SortOrderOptions = optionSetList;
        }
        #endregion
    }
}
