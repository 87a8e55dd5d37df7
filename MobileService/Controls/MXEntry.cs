using System;
using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Controls
{
    /// <summary>
    /// Entry whose renderer hands it the native cursor and reports when the native control loses
    /// focus.
    /// </summary>
    public class MXEntry : Entry
    {
        /// <summary>
        /// Set by the renderer; moves the native cursor to the given position.
        /// </summary>
        public Action<int> SetCurserPostionAction { get; set; }

        /// <summary>
        /// Set by the renderer; returns the native cursor position.
        /// </summary>
        public Func<int> GetCurserPostionAction { get; set; }

        public event EventHandler LostFocus;

        /// <summary>
        /// Called by the renderer when the native control loses focus.
        /// </summary>
        public void OnLostFocus()
        {
            LostFocus?.Invoke(this, EventArgs.Empty);
        }
    }
}
