/*
 * Returns the current MDM settings and registers a callback for updated settings.
 */
using System;

namespace Dorveren.MobileX.Common.Interfaces
{
    public interface IMDMRetriever
    {
        MDMSettings GetSettings();
        
        void SetUpdatedSettingsAction(Action<MDMSettings> settingsUpdated);
    }
}
