using System.Linq;
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// The hours entry edited on the hours detail screen.
    /// </summary>
    public class HoursDetailModel : HoursModel
    {
        /// <summary>
        /// Returns null when no entry has this Pk.
        /// </summary>
        public static HoursDetailModel GetHoursDetail(IDataConnection connection, string hoursPk)
        {
            string query = "SELECT HRS.*, CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock FROM Hours AS HRS " +
                           "LEFT JOIN LockIndicator AS LIR ON LIR.ObjectType = 'Hours' AND LIR.ObjectPk = HRS.Pk " +
                           "WHERE HRS.Pk = ?1";
            return connection.Query<HoursDetailModel>(query, hoursPk).FirstOrDefault();
        }
    }
}
