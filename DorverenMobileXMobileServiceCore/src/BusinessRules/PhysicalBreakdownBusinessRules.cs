using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    public class PhysicalBreakdownBusinessRules
    {

        /// <summary>
        /// Determines if this physical breakdown can be modified.
        /// </summary>
        public static bool CanPhysicalBreakdownBeChanged(PhysicalBreakdownModel physicalBreakdownModel)
        {
            return true;
        }

        /// <summary>
        /// Determines if this physical breakdown can be deleted.
        /// </summary>
        public static bool CanPhysicalBreakdownBeDeleted(PhysicalBreakdownModel physicalBreakdownModel)
        {
            return true;
        }

        /// <summary>
        /// Check if exists other physical breakdown object with the same item and serial number
        /// </summary>
        public static PhysicalBreakdown ExistsSerializedItemPhysicalBreakdown(IDataConnection connection, string itemCode, string serialNumber, string excludePhysicalBreakdown = null)
        {
            // Removed items do not count as installed; the excluded key lets an edited record skip
            // itself so it is not found as its own duplicate.
            string sql = "SELECT PBR.* FROM PhysicalBreakdown as PBR WHERE PBR.Item = ?1 AND PBR.SerialNumber = ?2 AND PBR.Status <> ?3 " + (excludePhysicalBreakdown != null ? "AND PBR.Pk <> ?4" : "" )+ " LIMIT 1";
            PhysicalBreakdown result = null;

            // The parameter count must match the placeholders, so the fourth argument is passed
            // only when the exclude clause is in the SQL.
            if (excludePhysicalBreakdown == null)
            {
                result = connection.Query<PhysicalBreakdown>(sql, itemCode, serialNumber, Utils.EnumToLnString(InstallationStatus.Removed)).FirstOrDefault();
            } else
            {
                result = connection.Query<PhysicalBreakdown>(sql, itemCode, serialNumber, Utils.EnumToLnString(InstallationStatus.Removed), excludePhysicalBreakdown).FirstOrDefault();
            }

            return result;
        }
    }
}
