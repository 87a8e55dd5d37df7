/*
 * Base class for change notification: each notification goes to PropertyChanged subscribers and
 * then to an optional single RefreshCallBack. Model uses that callback to learn of changes in
 * child objects.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using SQLite;

namespace Dorveren.MobileX.Common
{
    public class NotificationClass : INotifyPropertyChanged
    {
        [XmlIgnore, Ignore]
        public Action<string> RefreshCallBack
        {
            get; set;

        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = "", string referencePropertyName = null)
        {

            // Skips notifying when both names match. With the default null reference name, this
            // only happens when propertyName is passed as null.
            if (referencePropertyName == propertyName)
                return;

            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }

            if (RefreshCallBack != null)
            {
                RefreshCallBack(propertyName);
            }
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            RaisePropertyChanged(((MemberExpression)property.Body).Member.Name);
        }
    }
}
