/*
 * Loads installation groups with their location address and a flag for locks on their children,
 * for list display. The SQL is built from optional filters: by owner or user, by department, or by
 * a single group code. The read method then binds one argument that matches the filter it added.
 * GetInstallationGroupItem takes the first match, or null, and GetInstallationGroupItems returns
 * the whole filtered list.
 */
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class InstallationListInstallationGroupItemModel : InstallationGroupModel, IInstallationGroupKey
    {
        public string InstallationGroupCode
        {
            // This property has no storage of its own: it reads and writes the inherited Code, so
            // both names always hold the same value.
            get => Code;
            set => Code = value;
        }

        public string InstallationGroupImageStandardUUId
        {
            get => GetValue<string>(nameof(InstallationGroupImageStandardUUId));
            set => SetValue(nameof(InstallationGroupImageStandardUUId), value);
        }

        public string AddressName
        {
            get => GetValue<string>(nameof(AddressName));
            set => SetValue(nameof(AddressName), value);
        }

        public string FullAddress
        {
            get => GetValue<string>(nameof(FullAddress));
            set => SetValue(nameof(FullAddress), value);
        }

        public string Telephone
        {
            get => GetValue<string>(nameof(Telephone));
            set => SetValue(nameof(Telephone), value);
        }

        public string FormattedAddressLine01
        {
            get => GetValue<string>(nameof(FormattedAddressLine01));
            set => SetValue(nameof(FormattedAddressLine01), value);
        }

        public string FormattedAddressLine02
        {
            get => GetValue<string>(nameof(FormattedAddressLine02));
            set => SetValue(nameof(FormattedAddressLine02), value);
        }

        public string FormattedAddressLine03
        {
            get => GetValue<string>(nameof(FormattedAddressLine03));
            set => SetValue(nameof(FormattedAddressLine03), value);
        }

        public string FormattedAddressLine04
        {
            get => GetValue<string>(nameof(FormattedAddressLine04));
            set => SetValue(nameof(FormattedAddressLine04), value);
        }

        public string FormattedAddressLine05
        {
            get => GetValue<string>(nameof(FormattedAddressLine05));
            set => SetValue(nameof(FormattedAddressLine05), value);
        }

        public string FormattedAddressLine06
        {
            get => GetValue<string>(nameof(FormattedAddressLine06));
            set => SetValue(nameof(FormattedAddressLine06), value);
        }

        public string FormattedAddressLine07
        {
            get => GetValue<string>(nameof(FormattedAddressLine07));
            set => SetValue(nameof(FormattedAddressLine07), value);
        }

        public string FormattedAddressLine08
        {
            get => GetValue<string>(nameof(FormattedAddressLine08));
            set => SetValue(nameof(FormattedAddressLine08), value);
        }

        public string FormattedAddressLine09
        {
            get => GetValue<string>(nameof(FormattedAddressLine09));
            set => SetValue(nameof(FormattedAddressLine09), value);
        }

        public string FormattedAddressLine10
        {
            get => GetValue<string>(nameof(FormattedAddressLine10));
            set => SetValue(nameof(FormattedAddressLine10), value);
        }

        /// <summary>
        /// Filled by the EXISTS subquery: true when any LockIndicator row for this group has an
        /// EntityPk that starts with the group code.
        /// </summary>
        public bool HasChildLock
        {
            get => GetValue<bool>(nameof(HasChildLock));
            set => SetValue(nameof(HasChildLock), value);
        }

        /// <summary>
        /// Filters on the group code alone. Returns null when no group has that code.
        /// </summary>
        public static InstallationListInstallationGroupItemModel GetInstallationGroupItem(string installationGroup)
        {
            return ReadInstallationGroupItems(installationGroup: installationGroup).FirstOrDefault();
        }

        /// <summary>
        /// isDepartment picks the clause. When true, ownerCode is matched against Department. When
        /// false, it is matched against InUseByBusinessPartner or Owner. A null ownerCode yields an
        /// empty list.
        /// </summary>
        public static List<InstallationListInstallationGroupItemModel> GetInstallationGroupItems(string ownerCode, bool isDepartment)
        {
            return ReadInstallationGroupItems(ownerCode, isDepartment);
        }

        private static List<InstallationListInstallationGroupItemModel> ReadInstallationGroupItems(string ownerCode = null, bool isDepartment = false, string installationGroup = null)
        {
            // Each clause is added only when its condition holds; "WHERE 1=1" lets every added
            // clause start with AND. All filters use ?1. Each public caller sets only one of
            // ownerCode and installationGroup, so the single bound argument matches the clause
            // that was added. The LEFT JOIN keeps groups whose LocationAddress has no Address row,
            // with null address fields. Results are ordered by group code.
            string commandString =
                @"SELECT  ING.InstallationGroupCode, ING.Description, ING.Owner, ING.Department, ING.LocationAddress, ING.ServiceArea, ING.PreferredEngineer, ING.ResponsibleEngineer, ING.InUseByBusinessPartner, ING.ImageStandardUUId AS InstallationGroupImageStandardUUId, ADR.Name AS AddressName, ADR.FullAddress AS FullAddress, ADR.Telephone, ADR.FormattedAddressLine01, ADR.FormattedAddressLine02, ADR.FormattedAddressLine03, ADR.FormattedAddressLine04, ADR.FormattedAddressLine05, ADR.FormattedAddressLine06, ADR.FormattedAddressLine07, ADR.FormattedAddressLine08, ADR.FormattedAddressLine09, ADR.FormattedAddressLine10 " +
                @" , EXISTS ( SELECT LIR.Id FROM LockIndicator AS LIR WHERE LIR.ObjectType = 'InstallationGroup' AND LIR.ObjectPk = ING.InstallationGroupCode AND LIR.EntityPk LIKE ING.InstallationGroupCode || '%' ) AS HasChildLock " +
                @"FROM InstallationGroup AS ING " +
                @"LEFT JOIN Address AS ADR ON ADR.AddressCode = ING.LocationAddress " +
                @"WHERE 1=1 " +
                $"{(!isDepartment && ownerCode != null ? "AND (ING.InUseByBusinessPartner = ?1 OR ING.Owner = ?1)" : "")} " +
                $"{(isDepartment && ownerCode != null ? "AND (ING.Department = ?1)" : "")} " +
                $"{(installationGroup != null ? "AND ING.InstallationGroupCode = ?1" : "")} " +
                @"ORDER BY ING.InstallationGroupCode";

            // ownerCode is checked first, so it decides which value is bound to ?1.
            if(ownerCode != null)
            {
                return CommonAppCore.DataConnection.Query<InstallationListInstallationGroupItemModel>(commandString, ownerCode);
            }

            if(installationGroup != null)
            {
                return CommonAppCore.DataConnection.Query<InstallationListInstallationGroupItemModel>(commandString, installationGroup);
            }

            // With no filter value at all, no query runs and an empty list is returned rather than
            // every group.
            return new List<InstallationListInstallationGroupItemModel>();
        }
    }
}
