/*
 * Decides whether a named feature is usable, as a process-wide singleton that caches each answer.
 * Callers register one configurator per database type through AddConfigurator, and each
 * configurator holds the migration steps and stored database version for its connection. IsActive
 * matches the name against every step, checks each matching step's required version and backend
 * feature, then checks for a pending data update. Answers stay cached until Refresh clears them,
 * re-reads stored versions and forces the backend feature list to reload.
 */
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Migration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.Common
{

    public class FeatureActive
    {

        /// <summary>
        /// Lazy creates the single instance on first access to Instance, and its default mode lets
        /// only one thread run the constructor.
        /// </summary>
        private static readonly Lazy<FeatureActive> lazy =
            new Lazy<FeatureActive>(() => new FeatureActive());

        /// <summary>
        /// Answers per feature name, shared by all callers; IsActive fills it and only Refresh
        /// empties it.
        /// </summary>
        private static Dictionary<string, bool> _isActiveCache = new Dictionary<string, bool>();

        private static object _lock = new object();

        public static FeatureActive Instance { get { return lazy.Value; } }
        private List<FeatureConfigurator> _featureConfigurators = new List<FeatureConfigurator>();

        /// <summary>
        /// Null means not yet loaded. The list is loaded on the first uncached IsActive call from
        /// CommonAppCore.DataConnection, not from any configurator's connection, and Refresh resets
        /// it to null.
        /// </summary>
        private List<string> _backendFeatures = null;

        private FeatureActive()
        {

        }

        /// <summary>
        /// Keeps at most one configurator per DatabaseType by replacing an earlier one. It takes no
        /// lock and does not clear the cache, so answers already cached keep their value until
        /// Refresh.
        /// </summary>
        public void AddConfigurator(IMigrationConfigurator migrationConfigurator, IDataConnection dataConnection)
        {
            // Remove duplicate feature configurator...
            var toRemove = _featureConfigurators.Where(x => x.DatabaseType == migrationConfigurator.DatabaseType).FirstOrDefault();
            if (toRemove != null)
                _featureConfigurators.Remove(toRemove);

            // Add feature configurator
            FeatureConfigurator newConfigurator = new FeatureConfigurator(migrationConfigurator, dataConnection);
            _featureConfigurators.Add(newConfigurator);
        }

        public bool IsActive(string feature)
        {
            // One lock guards the cache, the backend feature load and the configurators' version
            // reads, so concurrent callers for one feature compute it once and the rest read the
            // cache.
            lock (_lock)
            {


                //  See if we have already checked this feature
                if (_isActiveCache.ContainsKey(feature))
                {
                    return _isActiveCache[feature];
                }

                // Get the backend features
                if (_backendFeatures == null)
                    _backendFeatures = BackendFeature.GetBackendFeatures(CommonAppCore.DataConnection);


                // A feature named by no step in any configurator counts as active. When steps do
                // name it, every one of them must pass: a step needing database version 12 against
                // a stored version of 11 makes the feature inactive, even if other steps pass.
                bool foundFeature = false;// is on present in code?
                bool databaseVersionAndEnvironmentVersion = true; // Current Database Version is at or beyond requirements

                foreach (FeatureConfigurator configurator in _featureConfigurators)
                {
                    // Get the steps specific to this feature
                    foreach (MigrationStep step in configurator.MigrationSteps)
                    {
                        if (step.Feature == feature)
                        {
                            // We found the feature...
                            foundFeature = true;

                            // Check DB version
                            if (step.DatabaseVersion > configurator.DatabaseVersion)
                                databaseVersionAndEnvironmentVersion = false;

                            // If the step has a backend requirement check if it is present. 
                            if (step.BackendFeature != null && !_backendFeatures.Contains(step.BackendFeature))
                                databaseVersionAndEnvironmentVersion = false;
                        }
                    }
                }

                bool isActive = false;
                if (foundFeature == true)
                {
                    if (databaseVersionAndEnvironmentVersion == true)
                    {
                        // Even when all requirements are met, the feature stays inactive while
                        // ToUpdateFeatureExists reports true for it on the common connection.
                        if (FeatureDataUpdate.ToUpdateFeatureExists(CommonAppCore.DataConnection, feature) == true)
                        {
                            isActive = false;
                        }
                        else
                        {
                            isActive = true;
                        }
                    }
                    else
                    {
                        isActive = false;
                    }
                }
                else
                    isActive = true;

                // Inactive answers are cached too, so a feature that becomes available later is
                // only seen after Refresh.
                _isActiveCache.Add(feature, isActive);
                return isActive;
            }
        }

        /// <summary>
        /// Clears the cached answers, re-reads each configurator's stored version and drops the
        /// backend feature list, so the next IsActive call reloads it; the migration steps
        /// themselves are not re-read.
        /// </summary>
        public void Refresh()
        {
            lock (_lock)
            {


                _isActiveCache.Clear();
                foreach (FeatureConfigurator configurator in _featureConfigurators)
                {
                    configurator.RefreshStoredVersions();
                }

                _backendFeatures = null;
            }
        }

        /// <summary>
        /// Snapshot of one migration configurator: its steps are fetched once at construction,
        /// while DatabaseVersion is re-read on each RefreshStoredVersions call.
        /// </summary>
        private class FeatureConfigurator
        {
            private IDataConnection _dataConnection;

            #region public properties
            public int DatabaseVersion;
            public List<MigrationStep> MigrationSteps;
            public DatabaseType DatabaseType;
            #endregion

            #region constructors
            public FeatureConfigurator(IMigrationConfigurator migrationConfigurator, IDataConnection dataConnection)
            {
                MigrationSteps = migrationConfigurator.MigrationStepsProvider();
                DatabaseType = migrationConfigurator.DatabaseType;
                _dataConnection = dataConnection;
                // Reads the stored version right away, so IsActive has a version to compare
                // against before any Refresh.
                RefreshStoredVersions();
            }
            #endregion

            #region public methods
            public void RefreshStoredVersions()
            {
                DatabaseVersion = StoredVersion.GetDataBaseVersion(this._dataConnection, this.DatabaseType);
            }

            #endregion

        }
    }
}
