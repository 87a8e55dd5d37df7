/*
 * Keeps the set of backend feature names as one row each and compares it with a map of feature
 * names to enabled flags. AnyBackendFeaturesChanges reports whether the map and the stored set
 * disagree. FilterNewBackendFeatures and FilterRemovedBackendFeatures give the names to pass to
 * AddBackendFeatures and RemoveBackendFeatures. GetBackendFeatures returns an empty list for a
 * null connection, so every enabled feature then counts as new.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.Lib;
using SQLite;

namespace Dorveren.MobileX.Common.Entities
{
    public class BackendFeature : Entity
    {
        [PrimaryKey]
        [AutoIncrement]
        public override int? Id
        {
            get => GetValue<int?>();
            set => SetValue<int?>(value);
        }

        public string Feature
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// Checks each name against the table before writing, so a name already stored is not added
        /// twice.
        /// </summary>
        public static void AddBackendFeatures(IDataConnection connection, List<string> features)
        {
            if (features == null || features.Count == 0) return;

            foreach (var feature in features)
            {
                if (!BackendFeatureExists(connection, feature))
                {
                    var backendFeature = new BackendFeature() { Feature = feature };
                    connection.WriteObject(backendFeature);
                }
            }
        }

        /// <summary>
        /// The delete removes every row with this name, not just one.
        /// </summary>
        public static void RemoveBackendFeatures(IDataConnection connection, List<string> features)
        {
            if (features == null || features.Count == 0) return;

            foreach (var feature in features)
            {
                if (BackendFeatureExists(connection, feature))
                {
                    var sqlCommand = "DELETE FROM BackendFeature WHERE Feature = @feature ";

                    DataCommand dataCommand = new DataCommand(connection, sqlCommand);
                    dataCommand.Bind("@feature", feature);
                    dataCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns false for a null connection without querying.
        /// </summary>
        public static bool BackendFeatureExists(IDataConnection connection, string feature)
        {
            bool exists = false;

            if (connection == null) return exists;

            var queryCommand = "SELECT BEF.* FROM BackendFeature AS BEF WHERE BEF.feature = ?1 LIMIT 1";

            var result = connection.Query<BackendFeature>(queryCommand, feature).FirstOrDefault();
            exists = (result != null);

            return exists;
        }

        public static List<string> GetBackendFeatures(IDataConnection connection)
        {
            List<string> results = new List<string>();

            if (connection == null) return results;

            var queryCommand = "SELECT BEF.Feature FROM BackendFeature AS BEF";

            results = connection.Query<BackendFeature>(queryCommand)
                .Select(x => x.Feature)
                .ToList();

            return results;
        }

        /// <summary>
        /// Returns true as soon as one of three cases is found: an enabled feature is missing from
        /// the table, a disabled feature is stored, or a stored feature is absent from the map.
        /// Example: stored {A, B} with map {A: true, C: false} is a change because of B; with map
        /// {A: true, B: true} it is not.
        /// </summary>
        public static bool AnyBackendFeaturesChanges(IDataConnection connection, Dictionary<string, bool> sendFeatures)
        {
            var currentFeatures = GetBackendFeatures(connection);

            foreach (var feature in sendFeatures)
            {
                if (feature.Value == true && currentFeatures.Contains(feature.Key) == false) return true;

                if (feature.Value == false && currentFeatures.Contains(feature.Key) == true) return true;
            }

            foreach (var feature in currentFeatures)
            {
                if (sendFeatures.ContainsKey(feature) == false) return true;
            }

            return false;
        }

        /// <summary>
        /// Lists enabled features not yet stored, which is the first case of
        /// AnyBackendFeaturesChanges.
        /// </summary>
        public static List<string> FilterNewBackendFeatures(IDataConnection connection, Dictionary<string, bool> sendFeatures)
        {
            var filteredFeatures = new List<string>();
            var currentFeatures = GetBackendFeatures(connection);

            foreach (var feature in sendFeatures)
            {
                if (feature.Value == true && currentFeatures.Contains(feature.Key) == false) filteredFeatures.Add(feature.Key);
            }

            return filteredFeatures;
        }

        /// <summary>
        /// Lists stored features that the map disables, then stored features the map does not
        /// mention at all.
        /// </summary>
        public static List<string> FilterRemovedBackendFeatures(IDataConnection connection, Dictionary<string, bool> sendFeatures)
        {
            var filteredFeatures = new List<string>();
            var currentFeatures = GetBackendFeatures(connection);

            foreach (var feature in sendFeatures)
            {
                if (feature.Value == false && currentFeatures.Contains(feature.Key) == true) filteredFeatures.Add(feature.Key);
            }

            foreach (var feature in currentFeatures)
            {
                if (sendFeatures.ContainsKey(feature) == false) filteredFeatures.Add(feature);
            }

            return filteredFeatures;
        }
    }
}
