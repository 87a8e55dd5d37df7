using System.Collections.Generic;
using System.IO;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A business object's documents (DocumentListViewModel): a row opens its document or deletes
    /// it; where uploads are allowed, a chosen file (its path) is attached for the next sync.
    /// </summary>
    public class DocumentsPage : ContentPage
    {
        private readonly DocumentListViewModel _viewModel;
        private readonly Entry _file = new Entry { Placeholder = Text("File") };

        public DocumentsPage(DocumentListViewModel viewModel)
        {
            _viewModel = viewModel;
            Title = Text("Documents");
            BindingContext = viewModel;
            Content = new StackLayout
            {
                Children =
                {
                    new StackLayout { Children = { _file, Button("Add", Attach) } }.VisibleWhen(nameof(DocumentListViewModel.IsUploadAllowed)),
                    List(nameof(DocumentListViewModel.FilteredDocuments), null, Tapped, "Document.Filename",
                        nameof(DocumentListItemViewModel.BusinessObjectDisplayText), nameof(DocumentListItemViewModel.LastModificationDateDisplayValue))
                }
            };
        }

        private void Attach()
        {
            using (var file = File.OpenRead(_file.Text))
            {
                _viewModel.SaveUpSyncStream(file, Path.GetFileName(_file.Text));
            }

            _file.Text = null;
            _viewModel.Refresh();
        }

        private void Tapped(object item)
        {
            var document = (DocumentListItemViewModel)item;
            Menu(this, document.Document.Filename,
                ("Open", true, document.OpenDocument),
                ("Delete", true, () => _viewModel.DeleteList(new List<DocumentListItemModel> { document.Document })));
        }
    }
}
