/*
 * Presents one document as a list row. Display texts come from optional callbacks or from a
 * hyphen-joined fallback. Status flags come from comparing the document's state date with its last
 * modification date, checking whether its Dms value is empty, and asking FileSystem.Current
 * whether the stored file exists. Nothing is cached, so each read of an indicator can touch the
 * file system.
 */
using System;
using System.Linq;
using System.Text;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Models;

namespace Dorveren.MobileX.Common.ViewModels
{
    public class DocumentListItemViewModel : ListItemViewModel
    {
        /// <summary>
        /// Passed unchanged as the second argument to both callbacks; it is null when the caller
        /// omits it.
        /// </summary>
        private readonly object _referenceValue;
        private Func<IDocumentBusinessObject, object, string> _displayValueCallback;
        private Func<IDocumentBusinessObject, object, string> _infoCallback;

        public DocumentListItemViewModel(DocumentListItemModel document, Func<IDocumentBusinessObject, object, string> displayValueCallback, Func<IDocumentBusinessObject, object, string> infoCallback, object referenceValue = null)
        {
            Document = document;
            DisplayValueCallback = displayValueCallback;
            InfoCallback = infoCallback;
            _referenceValue = referenceValue;
        }

        /// <summary>
        /// Only DocumentBusinessObject is set here; Document and both callbacks stay unset, so
        /// members that read Document need it assigned afterwards.
        /// </summary>
        public DocumentListItemViewModel(DocumentBusinessObject documentBusinessObject)
        {
            DocumentBusinessObject = documentBusinessObject;
        }

        private DocumentBusinessObject _DocumentBusinessObject;
        public DocumentBusinessObject DocumentBusinessObject
        {
            get { return _DocumentBusinessObject; }
            set
            {
                // Assigning null always stores it and raises the change notice, even when the
                // field is already null; a non-null value equal to the current one is skipped.
                if (value == null || !value.Equals(_DocumentBusinessObject))
                {
                    _DocumentBusinessObject = value;
                    RaisePropertyChanged("DocumentBusinessObject");
                }
            }
        }

        public DocumentListItemModel Document { get => GetValue<DocumentListItemModel>(); set => SetValue(value); }
        public Func<IDocumentBusinessObject, object, string> DisplayValueCallback { get => GetValue<Func<IDocumentBusinessObject, object, string>>(); set => SetValue(value); }
        public Func<IDocumentBusinessObject, object, string> InfoCallback { get => GetValue<Func<IDocumentBusinessObject, object, string>>(); set => SetValue(value); }
        public DocumentState DocumentState { get => GetValue<DocumentState>(); set => SetValue(value); }

        /// <summary>
        /// Looks up the label keyed by the business object type within the
        /// DocumentBusinessObjectType group.
        /// </summary>
        public string BusinessObjectTypeTranslated => Labels[Document.BusinessObjectType, "DocumentBusinessObjectType"].LabelText;

        public string BusinessObjectDisplayValue
        {
            get
            {
                string businessObjectDisplayValue;
                // A callback, when given, replaces the fallback entirely. Otherwise the three
                // references are joined with hyphens, e.g. "PO1", "10", "2" gives "PO1-10-2", and
                // a null part leaves an empty slot, as in "PO1--2".
                if (DisplayValueCallback != null)
                {
                    businessObjectDisplayValue = DisplayValueCallback(Document, _referenceValue);
                }

                else
                {
                    var businessObjectDisplayValueBuilder = new StringBuilder(Document.BusinessObject);
                    businessObjectDisplayValueBuilder
                        .Append("-")
                        .Append(Document.BusinessObjectLineReference)
                        .Append("-")
                        .Append(Document.BusinessObjectDetailReference);

                    businessObjectDisplayValue = businessObjectDisplayValueBuilder.ToString();
                }

                return businessObjectDisplayValue;
            }
            // Assignments are discarded; the value is recomputed on each read.
            set
            {}
        }

        public string BusinessObjectDisplayText
        {
            // The type label and the display value, separated by one space, e.g. "Order PO1-10-2".
            get { return (BusinessObjectTypeTranslated + " " + BusinessObjectDisplayValue); }
        }

        public string InfoDisplayValue
        {
            get
            {
                string infoDisplayValue = "";

                // Without a callback the info text is empty rather than null.
                if (InfoCallback != null)
                {
                    infoDisplayValue = InfoCallback(Document, _referenceValue);
                }

                return infoDisplayValue;
            }
            set {}
        }

        public string LastModificationDateDisplayValue
        {
            get
            {
                DateTime? lastModificationDisplayDate;

                // While a newer version exists, the earlier document state date of the local copy
                // is shown instead of the latest modification date.
                if (IsNewerDocumentVersionDownloadIndicatorApplicable)
                {
                    lastModificationDisplayDate = Document.DocumentStateLastModificationDisplayDate;
                }
                else
                {
                    lastModificationDisplayDate = Document.LastModificationDisplayDate;
                }


                if (lastModificationDisplayDate == null)
                {
                    return null;
                }

                // "g" is the current culture's short date plus short time pattern.
                return lastModificationDisplayDate.Value.ToString("g");
            }
            set
            {}
        }

        public DateTime? LastModificationDate
        {
            get
            {

                // Makes the same choice of date as LastModificationDateDisplayValue, so the raw
                // date and its text agree.
                if (IsNewerDocumentVersionDownloadIndicatorApplicable)
                {
                    return Document.DocumentStateLastModificationDate;
                }
                else
                {
                    return Document.LastModificationDate;
                }
            }
            set
            {}
        }

        public bool IsDocumentDownloadIndicatorApplicable
        {
            get
            {;
            	// Exactly one of the four indicators is true. Upload wins whenever Dms is empty.
            	// Otherwise, no local file gives download, a local file with a newer version gives
            	// newer-version download, and any other local file gives locally available.
            	return !IsDocumentLocallyAvailable() && !IsDocumentToUpload();
            }
            set
            {}
        }

        public bool IsDocumentLocallyAvailableIndicatorApplicable
        {
            get
            {;
                return IsDocumentLocallyAvailable() && !IsNewerDocumentVersionAvailable() && !IsDocumentToUpload();
            }
        }

        public bool IsNewerDocumentVersionDownloadIndicatorApplicable
        {
            get
            {;
                return IsDocumentLocallyAvailable() && IsNewerDocumentVersionAvailable() && !IsDocumentToUpload();
            }
            set
            {}
        }

        public bool IsDocumentUploadIndicatorApplicable
        {
            get
            {;
                return IsDocumentToUpload();
            }
            set
            {}
        }

        public bool IsDocumentDownloadApplicable
        {
            get
            {
                // True for a missing local copy or an outdated one; both cases exclude a pending
                // upload.
                return IsDocumentDownloadIndicatorApplicable || IsNewerDocumentVersionDownloadIndicatorApplicable;
            }
        }

        public bool IsDocumentLocallyAvailable()
        {
            // A state date alone is not enough: the file must also exist at the path built from
            // type, unique filename and file id.
            bool locallyAvailable = Document.DocumentStateLastModificationDate != null;

            if (locallyAvailable)
            {
                locallyAvailable = FileSystem.Current.FileExists(
                    FileSystem.Current.GetDocumentFilePath(
                    Document.BusinessObjectType,
                    Document.UniqueFilename,
                    Document.FileId));
            }
            return locallyAvailable;
        }

        public bool IsNewerDocumentVersionAvailable()
        {
            // True only when both dates are set and the state date is strictly earlier, so equal
            // dates count as up to date.
            if (Document.DocumentStateLastModificationDate != null)
            {
                if (Document.DocumentStateLastModificationDate != null && Document.LastModificationDate != null)
                {
                    if (Document.DocumentStateLastModificationDate < Document.LastModificationDate)
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public bool IsDocumentToUpload()
        {
            // An empty or null Dms value counts as waiting for upload.
            return string.IsNullOrEmpty(Document.Dms);
        }

        public string ReadableFileSize
        {
            get
            {
                // A null FileSize is formatted as zero.
                return FileSystem.Current.GetReadableFileSize(Document.FileSize.GetValueOrDefault(), 2);
            }
        }

        public void OpenDocument()
        {
            // Resolves the file with the same type, unique filename and file id as
            // IsDocumentLocallyAvailable, and also passes Filename.
            FileSystem.Current.OpenDocumentWithAssociatedApplicaton(
                    Document.BusinessObjectType,
                    Document.UniqueFilename,
                    Document.Filename,
                    Document.FileId);
        }

    }
}
