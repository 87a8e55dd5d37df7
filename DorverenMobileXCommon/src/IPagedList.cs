/*
 * Paged collection: callers report visible items through ItemInView, reload from an optional start
 * value, and learn of added pages through PagesChanged.
 */
using System;

namespace Dorveren.MobileX.Common
{
    public interface IPagedList
    {
        event EventHandler<PagesChangedEventArgs> PagesChanged;

        object Collection { get; }
        
        void ItemInView(object item);
        
        void Reload(object startValue=null);
        
        void IncludeItem(object value);
        
        void SetViewFilter(object viewFilter);
    }
}
