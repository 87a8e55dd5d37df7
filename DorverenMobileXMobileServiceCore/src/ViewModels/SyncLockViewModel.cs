/*
 * Keeps the current profile environment settings taken from AppCore, plus two public flags that
 * record whether the down or up sync setting changed. In design mode the constructor returns
 * early, so the settings field stays null. Dispose does nothing and does not call the base
 * implementation.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using System.Linq;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Represents the ViewModel type that holds the necessary work for down and up sync availability
    /// </summary>
    public class SyncLockViewModel : DetailViewModel
    {
        #region Private Members
        private ProfileEnvironmentSettings _ProfileEnvironmentSettings;
        #endregion

        #region Public Members


        /// <summary>
        /// Plain public fields with no change notification; nothing in this class reads or writes
        /// them.
        /// </summary>
        public bool HasDownSyncSettingChanged;
        public bool HasUpSyncSettingChanged;

        #endregion
        #region Constructors

        public SyncLockViewModel()
        {
            if (CommonAppCore.IsInDesignMode)
            {
                return;
            }
            _ProfileEnvironmentSettings = AppCore.ProfileEnvironmentSettings;
            
        }

        #endregion

        #region Overrides from DetailViewModel

        public override void Dispose()
        {
            
        }
        #endregion
    }
}
