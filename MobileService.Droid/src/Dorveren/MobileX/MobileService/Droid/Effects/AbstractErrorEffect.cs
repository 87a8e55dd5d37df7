/*
 * Base for Android effects that tint a native view to mark an error. OnAttached casts the
 * renderer's control to T and, if the cast succeeds, calls the subclass's SetErrorColor(true).
 * OnDetached calls SetErrorColor(false) and drops the reference. Exceptions during attach are
 * swallowed.
 */
using Android.Views;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Dorveren.MobileX.MobileService.Droid.effects
{
    internal abstract class AbstractErrorEffect<T> : PlatformEffect where T : Android.Views.View
    {
        private T _control;

        protected abstract void SetErrorColor(bool set);

        protected override void OnAttached()
        {
            try
            {
                // get correct type
                _control = base.Control as T;
                // A failed cast leaves Control null, so no tint is applied and OnDetached later
                // does nothing.
                if (Control != null)
                {
                    SetErrorColor(true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This hides the base Control with the typed reference, which is null before a successful
        /// attach and after detach.
        /// </summary>
        public T Control { get { return _control; } }

        protected override void OnDetached()
        {
            if (_control != null)
            {
                SetErrorColor(false);
                _control = null;
            }
        }
    }
}
