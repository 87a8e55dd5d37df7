/*
 * Shows a DocumentListViewModel's filtered documents, with an optional header view above them. The
 * search box and the sort picker both re-derive the filtered list. A row's menu opens, downloads
 * or deletes that one document, and a download is published on the event bus as a
 * DocumentsDownSync that carries one document. The toolbar attaches a file from a typed path or
 * asks the view model to fetch document metadata again.
 */
using System.Collections.Generic;
using System.IO;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A business object's documents (DocumentListViewModel, rows DocumentListItemViewModel):
    /// a row opens, downloads (again) or deletes its document; Attach adds a file (its path typed,
    /// as a file chooser hands it on), Refresh asks LN which documents there are; they are searched
    /// and sorted.
    /// </summary>
    public class DocumentsPage : ContentPage
    {
        public DocumentsPage(DocumentListViewModel documents, View header = null)
        {
            Title = Text("Documents");
            BindingContext = documents;
            // A null header is replaced by an empty StackLayout, so the search box and list keep
            // their places.
            Content = new StackLayout
            {
                Children =
                {
                    header ?? new StackLayout(),
                    Search(nameof(DocumentListViewModel.SearchText), documents.DeriveFilteredDocuments),
                    CodePicker("SortOrder", nameof(DocumentListViewModel.SortOrderOptions), nameof(DocumentListViewModel.SelectedSortOrder), x => documents.DeriveFilteredDocuments()),
                    Rows<DocumentListItemViewModel>(nameof(DocumentListViewModel.FilteredDocuments), row => Menu(this, row.Document.Filename,
                            ("Open", row.IsDocumentLocallyAvailable(), row.OpenDocument),
                            ("Download", row.IsDocumentDownloadApplicable, () => CommonAppCore.EventBus.Publish(new DocumentsDownSync(this, new List<DocumentMetaData> { row.Document }))),
                            ("Delete", true, () => documents.DeleteList(new List<DocumentListItemModel> { row.Document }))),
                        "Document.Filename", nameof(DocumentListItemViewModel.BusinessObjectTypeTranslated),
                        nameof(DocumentListItemViewModel.LastModificationDateDisplayValue), nameof(DocumentListItemViewModel.ReadableFileSize))
                }
            };
            // Attach prompts for a path; a cancelled prompt gives null, File.Exists(null) is
            // false, and nothing is uploaded.
            ToolbarItems.Add(new ToolbarItem(Text("Attach"), null, async () =>
            {
                var path = await DisplayPromptAsync(Text("Attach"), Text("File"), Text("OK"), Text("Cancel"));
                if (documents.IsUploadAllowed && File.Exists(path))
                {
                    // The stream is disposed once SaveUpSyncStream returns, and only the file name
                    // is passed on, so "/sdcard/a/report.pdf" is saved as "report.pdf".
                    using (var file = File.OpenRead(path))
                    {
                        documents.SaveUpSyncStream(file, Path.GetFileName(path));
                    }

                    // The list is refreshed after the save, so the new document appears.
                    documents.Refresh();
                }
            }));
            // Refresh asks the view model to down-sync the document metadata.
            ToolbarItems.Add(new ToolbarItem(Text("Refresh"), null, documents.DownSyncDocumentMetaData));
        }
    }
}
