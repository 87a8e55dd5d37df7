/*
 * Drives the activity page for one assignment: it reports how many documents the assignment has
 * and lazily builds a document list view model for the service order activity. Initialize stores
 * the assignment and calls Refresh. Refresh re-initializes the document view model if one already
 * exists, then queues a job in which BeginRefresh counts the document metadata. The job's
 * completion callback then raises change notifications. Messenger subscriptions trigger a refresh
 * when the selected service order syncs or when document metadata arrives, and they apply
 * translated keys to the assignment. Initialize must come first, because BeginRefresh returns
 * early without an assignment and the business object identity reads the assignment's fields.
 */
using System;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using System.Collections.Generic;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.ViewModels;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ActivityPageViewModel : ViewModel
    {
        /// <summary>
        /// Passed as the context name to the document list in InitializeDocumentViewModel.
        /// </summary>
        const string ACTIVITY_DOCUMENT = "ActivityDocument";
        private WeakSubscription<SelectedServiceOrderSynced> _selectedServiceOrderSyncedSubscription;
        private WeakSubscription<AutoLogicalKeyTranslationExecuted> _autoLogicalKeyTranslatedSubscription;
        private WeakSubscription<DocumentMetaDataDownSyncFinished> _documentMetaDataDownSyncFinished;
        /// <summary>
        /// Set by Initialize and read by the refresh job, the identity builder and the key
        /// translation handler.
        /// </summary>
        private AssignmentModel _assignment;
        private DocumentListViewModel _documentViewModel;

        public ActivityPageViewModel() : base()
        {
            // Passes true for areVisitsRebuild, but BeginRefresh receives the flag without reading
            // it.
            _selectedServiceOrderSyncedSubscription = new WeakSubscription<SelectedServiceOrderSynced>(m => Refresh(true));
            _autoLogicalKeyTranslatedSubscription = new WeakSubscription<AutoLogicalKeyTranslationExecuted>(UpdateWithNewKey);
            _documentMetaDataDownSyncFinished = new WeakSubscription<DocumentMetaDataDownSyncFinished>(m =>
            {
                // Content is treated as a count, so zero or a negative value leaves the page as it
                // is.
                if (m.Content > 0)
                {
                    Refresh();
                }
            });
        }

        /// <summary>
        /// Sets as well as refreshes the assignment
        /// </summary>
        /// <param name="assignment">Assignment object</param>
        public void Initialize(AssignmentModel assignment)
        {
            _assignment = assignment;
            Refresh(false);
        }

        /// <summary>
        /// Disposes of resources
        /// </summary>
        public override void Dispose()
        {
            // The null-conditional calls release only the subscriptions that were actually
            // created.
            _selectedServiceOrderSyncedSubscription?.Dispose();
            _autoLogicalKeyTranslatedSubscription?.Dispose();
            _documentMetaDataDownSyncFinished?.Dispose();
        }

        /// <summary>
        /// Gets the assignment
        /// </summary>
        public AssignmentModel Assignment
        {
            get { return _assignment; }
        }

        /// <summary>
        /// Gets the document viewmodel
        /// </summary>
        public DocumentListViewModel DocumentViewModel
        {
            get
            {
                // Created on first read. InitializeDocumentViewModel then sees a non-null instance
                // and initializes it, so later Refresh calls re-initialize this same instance.
                if (_documentViewModel == null)
                {
                    _documentViewModel = new DocumentListViewModel();
                    InitializeDocumentViewModel();
                }

                return _documentViewModel;
            }
        }

        /// <summary>
        /// Gets or sets a flag specifying if the assignment has any documents
        /// </summary>
        public bool HasDocuments { get; set; }

        /// <summary>
        /// Gets or sets the document count displayed
        /// </summary>
        public string DocumentCountDisplayText { get; set; }

        /// <summary>
        /// Kicks off a job to refresh the assignment child viewmodels
        /// </summary>
        /// <param name="areVisitsRebuild">A flag specifying whether the assignment's visits rebuilt</param>
        public void Refresh(bool areVisitsRebuild = false)
        {
            // Runs on the caller's thread before the job is queued, and does nothing until
            // DocumentViewModel has been read at least once.
            InitializeDocumentViewModel();

            // The completion callback runs after BeginRefresh has set the values, so the
            // notifications carry the new count.
            CommonAppCore.JobQueue.AddJob(
                "ActivityContainerRefresh",
                s => this.BeginRefresh(s, this.Assignment, areVisitsRebuild),
                r =>
                {
                    RefreshDerivedProperties();
                },
                    "Activity",
                    "DocumentMetaData");
        }

        /// <summary>
        /// Job step to possibly refresh
        /// </summary>
        /// <param name="jobResult">The ongoing job result</param>
        /// <param name="assignment">The assignment this model instance represents</param>
        /// <param name="areVisitsRebuild">A flag specifying whether th assignment's visits are rebuilt</param>
        /// <returns>Returns a job result where whether the step continued or not is encapsulated</returns>
        public JobResult BeginRefresh(JobResult jobResult, AssignmentModel assignment, bool areVisitsRebuild = false)
        {
            // Checks the stored assignment rather than the assignment parameter; the query below
            // also uses the stored one.
            if (this.Assignment == null)
            {
                return jobResult;
            }

            var documentsData = FieldServiceDocuments.GetDocumentMetaData(CommonAppCore.DataConnection, Assignment);

            var numberOfDocuments = documentsData.Count();
            // These auto-properties raise no notification themselves, so RefreshDerivedProperties
            // announces them once the job completes.
            HasDocuments = numberOfDocuments > 0;

            // Counts above nine are capped for display: 3 shows "3", 9 shows "9", and 12 shows
            // "9+".
            DocumentCountDisplayText = numberOfDocuments <= 9 ? numberOfDocuments.ToString() : "9+";

            return jobResult;
        }

        private void RefreshDerivedProperties()
        {
            this.RaisePropertyChanged("HasDocuments");
            this.RaisePropertyChanged("DocumentCountDisplayText");
        }

        private BusinessObjectIdentity GetDocumentBusinessObjectIndentity()
        {
            // Identifies the activity by its service order code and activity line number, leaves
            // the detail reference empty, and marks it local based on the line number.
            return new BusinessObjectIdentity()
            {
                BusinessObjectType = Utils.EnumToLnString(DocumentBusinessObjectType.ServiceOrderActivity),
                BusinessObject = Assignment.ServiceOrderCode,
                BusinessObjectLineReference = Assignment.ActivityLineNumber.ToString(),
                BusinessObjectDetailReference = "",  // for this screen pass empty 
                IsLocalInstance = Model.IsLocallyCreated(Assignment.ActivityLineNumber)
            };
        }

        private void UpdateWithNewKey(AutoLogicalKeyTranslationExecuted m)
        {
            List<AutoLogicalKeyTranslation> translations = m.Content;
            // A null or empty translation list returns early, so the assignment is updated only
            // when keys were translated.
            if (translations == null || translations.Count == 0)
            {
                return;
            }

            _assignment.UpdateWithNewKey(translations);
        }

        private void InitializeDocumentViewModel()
        {
            if (_documentViewModel != null)
            {
                // The two lambdas rerun their queries each time the document view model calls
                // them, and five business object type strings are passed along with the identity.
                _documentViewModel.Initialize(GetDocumentBusinessObjectIndentity(), ACTIVITY_DOCUMENT,
                    () => { return FieldServiceDocuments.GetDocumentBusinessObjects(CommonAppCore.DataConnection, Assignment); },
                    () => { return FieldServiceDocuments.GetDocumentMetaData(CommonAppCore.DataConnection, Assignment); },
                    new List<string>(){  Dorveren.MobileX.Common.Utils.EnumToLnString(DocumentBusinessObjectType.ServiceOrderActivity),
                                     Dorveren.MobileX.Common.Utils.EnumToLnString(DocumentBusinessObjectType.ReferenceActivity),
                                     Dorveren.MobileX.Common.Utils.EnumToLnString(DocumentBusinessObjectType.Inspection),
                                     Dorveren.MobileX.Common.Utils.EnumToLnString(DocumentBusinessObjectType.Item),
                                     Dorveren.MobileX.Common.Utils.EnumToLnString(DocumentBusinessObjectType.SerializedItem) });
            }
        }
    }
}
