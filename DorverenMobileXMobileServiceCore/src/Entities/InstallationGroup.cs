/*
 * Stores installation groups as code and description lookup rows with their owner, department,
 * location address, engineers, contacts and image fields. The constructor installs two query
 * delegates: one lists every group, the other filters by owner or partner code, or by department,
 * as encoded in a filter string. Read fetches one group by code. Table clearing follows the same
 * feature rules as Installation. GenerateDependentObjects gathers location addresses referenced by
 * groups but missing locally, so they can be requested as Address objects.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class InstallationGroup : CodeDescriptionEntityBase
    {
        #region Base Properties

        // - see: https://www.sqlite.org/lang_createtable.html#rowid
        public override int? Id { get { return null; } set { } }

        [PrimaryKey]
        [MaxLength(255)]
        public string Pk
        {
            // Without a stored Pk the group code is used, so Pk and the InstallationGroupCode
            // column normally match.
            get { return GetValue<string>(nameof(Pk)) ?? Code; }
            set { SetValue<string, InstallationGroup>(nameof(Pk), value); }
        }

        /// <summary>
        /// Code is stored in the column InstallationGroupCode, so lookup queries alias that column
        /// back to Code.
        /// </summary>
        [Column("InstallationGroupCode"), MaxLength(9), Indexed]
        public override string Code { get; set; }

        [MaxLength(100)]
        public override string Description { get; set; }
        [MaxLength(9)]
        public string Owner { get; set; }
        [MaxLength(6)]
        public string Department { get; set; }
        [MaxLength(9)]
        public string LocationAddress { get; set; }
        [MaxLength(3)]
        public string ServiceArea { get; set; }
        [MaxLength(9)]
        public string PreferredEngineer { get; set; }
        [MaxLength(9)]
        public string ResponsibleEngineer { get; set; }
        [MaxLength(9)]
        public string InUseByBusinessPartner { get; set; }
        [MaxLength(9)]
        public string SoldToContactCode { get; set; }
        [MaxLength(9)]
        public string InUseByContactCode { get; set; }
        [MaxLength(9)]
        public string OperatorContactCode { get; set; }

        [MaxLength(22)]
        public string ImageUUId { get; set; }
        [MaxLength(36)]
        public string ImageStandardUUId { get; set; }
        public DateTime? ImageLastModificationDate { get; set; }

        #endregion

        #region Base Commands

        /// <summary>
        /// Constructor to creat query method(s) for base commands
        /// </summary>
        public InstallationGroup() : base()
        {
            CodeDescriptionQuery = (connection, readableIdentifierType) =>
            {
                // Owner and InUseByBusinessPartner are exposed as Filter1 and Filter2, and
                // QueryOrderByPart picks the sort columns from the readable identifier type.
                string query = "SELECT Id, InstallationGroupCode AS Code, Description, Owner AS Filter1, InUseByBusinessPartner AS Filter2 FROM InstallationGroup" + QueryOrderByPart(readableIdentifierType, "InstallationGroupCode", "Description");
                return connection.Query<CodeDescriptionEntity>(query);
            };
            FilteredCodeDescriptionQuery = (connection, readableIdentifierType, filterCode) =>
            {
                // With an empty filterCode, ownerOrDepartmentCode stays empty and the partner condition only
                // matches rows whose Owner or InUseByBusinessPartner is an empty string.
                string ownerOrDepartmentCode = "";
                bool isDepartment = false;
                if (!String.IsNullOrEmpty(filterCode))
                {
                    // The filter is split on Entity.PKS: the first part is the code and a second
                    // part equal to "Department" switches to a department match, so "X" alone
                    // matches Owner or InUseByBusinessPartner = "X", while "X", PKS, "Department"
                    // matches Department = "X".
                    string[] filterParams = filterCode.Split(Entity.PKS);
                    if (filterParams.Count() >= 1) ownerOrDepartmentCode = filterParams[0];
                    if (filterParams.Count() >= 2) isDepartment = filterParams[1] == nameof(Department);
                }

                string query = "SELECT Id, InstallationGroupCode AS Code, Description, Owner AS Filter1, InUseByBusinessPartner AS Filter2 FROM InstallationGroup" + " WHERE 1=1 AND " +
                    (isDepartment ? "Department = ?1" : "(Owner = ?1 OR InUseByBusinessPartner = ?1)") +
                    QueryOrderByPart(readableIdentifierType, "InstallationGroupCode", "Description"); // ?1: ownerOrDepartmentCode
                return connection.Query<CodeDescriptionEntity>(query, ownerOrDepartmentCode);
            };
        }

        public static InstallationGroup Read(IDataConnection connection, string installationGroupCode)
        {
            var query = "SELECT * FROM InstallationGroup WHERE InstallationGroupCode = ?1 LIMIT 1";
            // Returns null when no group has that code.
            return connection.Query<InstallationGroup>(query, installationGroupCode).FirstOrDefault();
        }

        #endregion
        #region Table Maintenance

        public static void DeleteAllIfApplicable(IDataConnection dataConnection)
        {
            if (!FeatureActive.Instance.IsActive("PerformanceImprovements")) return;
            bool hasInstallationLookup = FeatureActive.Instance.IsActive("InstallationView") || FeatureDataUpdate.ToUpdateFeatureExists(dataConnection, "InstallationView");
            if (!hasInstallationLookup)
                dataConnection.DeleteAll<InstallationGroup>();
        }

        #endregion

        #region Maintenance (Optional)

        public static SynchronizationDict GenerateDependentObjects(List<string[]> objectKeys)
        {
            SynchronizationDict dependentObjects = new SynchronizationDict();

            // Without the InstallationGroups backend feature an empty dictionary is returned; all
            // queries use the shared CommonAppCore connection, not a passed one.
            if (BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "InstallationGroups"))
            {
                string addressObjectType = nameof(Address);
                // The SortedSet drops duplicate addresses, so each missing address is requested
                // once.
                var addresses = new SortedSet<string>();
                // The Address helper supplies the not-exists condition; with keys the query is
                // limited to one group, binding the first element of each key to ?1.
                string addressNotExistQuery = "SELECT ING.LocationAddress FROM InstallationGroup AS ING WHERE" + Address.GetAddressFieldNotExistsSql("ING.LocationAddress") + " " +
                    (objectKeys == null ? "" : "AND ING.Pk = ?1");
                if (objectKeys == null)
                {
                    foreach (var installationGroup in CommonAppCore.DataConnection.Query<InstallationGroup>(addressNotExistQuery))
                        if (!String.IsNullOrEmpty(installationGroup.LocationAddress) && !addresses.Contains(installationGroup.LocationAddress)) addresses.Add(installationGroup.LocationAddress);
                }
                else if (objectKeys != null)
                {
                    foreach (var objectKey in objectKeys)
                    {
                        var installationGroup = CommonAppCore.DataConnection.Query<InstallationGroup>(addressNotExistQuery, objectKey[0]).FirstOrDefault();
                        if (installationGroup!=null && !String.IsNullOrEmpty(installationGroup.LocationAddress) && !addresses.Contains(installationGroup.LocationAddress)) addresses.Add(installationGroup.LocationAddress);
                    }
                }
                // Each address becomes an Address dependent object keyed by a one-element array.
                foreach (var address in addresses) dependentObjects.Add(addressObjectType, new string[] { address });
            }
            return dependentObjects;
        }
        #endregion
    }
}
