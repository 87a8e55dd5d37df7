/*
 * View driven by a view model of type T; it shows an add view, an edit view by key, or hides the
 * detail.
 */
namespace Dorveren.MobileX.Common.Interfaces
{
    public interface IControllerView<T> where T : IViewModel
    {
        T ViewModel { get; set; }

        void ShowDetailAddView();

        void ShowDetailEditView(string pk);

        void HideDetailView();
    }
}
