using System.Linq;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// The service engineer with the descriptions of the department and the service car.
    /// </summary>
    public class EmployeeInformationModel : EmployeeModel
    {
        public string DepartmentDescription { get; set; }

        public string ServiceCarDescription { get; set; }

        /// <summary>
        /// Returns null when no employee has this code.
        /// </summary>
        public static EmployeeInformationModel GetEmployeeInformation(string serviceEngineerId)
        {
            string query =
               "SELECT EMP.*, DEP.Description AS DepartmentDescription, SCR.Description AS ServiceCarDescription " +
               "FROM Employee AS EMP " +
               "LEFT JOIN Department AS DEP ON DEP.DepartmentCode = EMP.DepartmentCode " +
               "LEFT JOIN ServiceCar AS SCR ON SCR.ServiceCarCode = EMP.ServiceCarCode " +
               "WHERE EMP.EmployeeCode = ?1";
            return CommonAppCore.DataConnection.Query<EmployeeInformationModel>(query, serviceEngineerId).FirstOrDefault();
        }
    }
}
