using System;

namespace Dorveren.MobileX.MobileService.Controls
{
    /// <summary>
    /// Entry that takes no typing; its renderer reports taps, for example to open a selection.
    /// </summary>
    public class PassiveEntry : MXEntry
    {
        public event EventHandler Tapped;

        /// <summary>
        /// Called by the renderer when the native control is tapped.
        /// </summary>
        public void EntryTapped()
        {
            Tapped?.Invoke(this, EventArgs.Empty);
        }
    }
}
