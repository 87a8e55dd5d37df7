/*
 * Reads one installation group from the local database with a single query that left-joins the
 * business partner, department, service area and employee tables. Each code the group holds comes
 * back with its name or description in the extra properties. Because every join is a LEFT JOIN, a
 * code with no matching row, or an empty code, still returns the group, with that name or
 * description null.
 */
using System.Linq;
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// An installation group as its detail screen shows it: the group with the names and
    /// descriptions of the codes it refers to.
    /// </summary>
    public class InstallationGroupDetailModel : InstallationGroupModel
    {
        /// <summary>
        /// Owner and InUseByBusinessPartner both point into BusinessPartner, so the query joins
        /// that table twice, under the aliases OWN and IUB, to keep the two names in separate
        /// columns.
        /// </summary>
        public string OwnerName
        {
            get { return GetValue<string>(nameof(OwnerName)); }
            set { SetValue(nameof(OwnerName), value); }
        }

        public string InUseByBusinessPartnerName
        {
            get { return GetValue<string>(nameof(InUseByBusinessPartnerName)); }
            set { SetValue(nameof(InUseByBusinessPartnerName), value); }
        }

        public string DepartmentDescription
        {
            get { return GetValue<string>(nameof(DepartmentDescription)); }
            set { SetValue(nameof(DepartmentDescription), value); }
        }

        public string ServiceAreaDescription
        {
            get { return GetValue<string>(nameof(ServiceAreaDescription)); }
            set { SetValue(nameof(ServiceAreaDescription), value); }
        }

        /// <summary>
        /// Filled from Employee.Name for the employee code held in the group's PreferredEngineer.
        /// </summary>
        public string PreferredEngineerName
        {
            get { return GetValue<string>(nameof(PreferredEngineerName)); }
            set { SetValue(nameof(PreferredEngineerName), value); }
        }

        /// <summary>
        /// Returns null when no installation group has this code.
        /// </summary>
        public static InstallationGroupDetailModel GetInstallationGroup(IDataConnection connection, string installationGroupCode)
        {
            // Each alias is spelled exactly like the property it fills, because Query maps result
            // columns onto the model by name.
            var query =
                "SELECT ING.*" +
                ", OWN.Name AS OwnerName" +
                ", IUB.Name AS InUseByBusinessPartnerName" +
                ", DEP.Description AS DepartmentDescription" +
                ", SAA.Description AS ServiceAreaDescription" +
                ", EMP.Name AS PreferredEngineerName" +
                " FROM InstallationGroup AS ING" +
                " LEFT JOIN BusinessPartner AS OWN ON OWN.BusinessPartnerCode = ING.Owner" +
                " LEFT JOIN BusinessPartner AS IUB ON IUB.BusinessPartnerCode = ING.InUseByBusinessPartner" +
                " LEFT JOIN Department AS DEP ON DEP.DepartmentCode = ING.Department" +
                " LEFT JOIN ServiceArea AS SAA ON SAA.ServiceAreaCode = ING.ServiceArea" +
                " LEFT JOIN Employee AS EMP ON EMP.EmployeeCode = ING.PreferredEngineer" +
                " WHERE ING.InstallationGroupCode = ?1";

            // ?1 is bound to installationGroupCode, and FirstOrDefault takes the first row if
            // several match.
            return connection.Query<InstallationGroupDetailModel>(query, installationGroupCode).FirstOrDefault();
        }
    }
}
