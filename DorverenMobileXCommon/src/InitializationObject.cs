/*
 * Holds the settings a caller fills in before initialization: text values for the application name
 * and theme resources, plus references to services, templates and callbacks. Every public member
 * is a plain get/set pair with no checks, so any value, including null, is stored as given and
 * read back unchanged.
 */
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.MobileX.Common.Migration;
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common
{
    public class InitializationObject
    {
        private string _applicationName;
        private string _themeResource;
        private string _themeResourceImages;
        private IAppDatabaseMaintenance _appDatabaseMaintenance;
        private bool _updateDatabase;
        private PreLoginLabels _preLoginLabels;
        private IMigrationConfigurator _migrationConfigurator;

        public String ApplicationName
        {
            set { _applicationName = value; }
            get { return _applicationName; }
        }

        public String ThemeResource
        {
            set { _themeResource = value; }
            get { return _themeResource; }
        }

        public String ThemeResourceImages
        {
            set { _themeResourceImages = value; }
            get { return _themeResourceImages; }
        }

        public IAppDatabaseMaintenance AppDatabaseMaintenance
        {
            set { _appDatabaseMaintenance = value; }
            get { return _appDatabaseMaintenance; }
        }

        public PreLoginLabels PreLoginLabels
        {
            set { _preLoginLabels = value; }
            get { return _preLoginLabels; }
        }

        /// <summary>
        /// Maps one string to another and starts as null, so readers must handle the case where
        /// none was assigned.
        /// </summary>
        public Func<string, string> ImageSelectorCallBack { get; set; } = null;

        /// <summary>
        /// Stored as a function rather than a list, so the templates are built each time it is
        /// invoked.
        /// </summary>
        public Func<List<DownSyncJobTemplate>> DownSyncJobTemplatesProvider { set; get; }

        public List<DocumentTypeTemplate> DocumentTypeTemplates { set; get; }

        public LnWebConnection<InitializeDataParameters> LnWebConnection { get; set; }

        public ISyncService SyncService { set; get; }

        public IMigrationConfigurator AppSpecificTablesMigrationConfigurator { set; get; }

        /// <summary>
        /// Starts as null, like the image selector.
        /// </summary>
        public Action ParseBlockChanged { set; get; } = null;
    }
}
