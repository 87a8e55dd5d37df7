/*
 * Loads one employee together with the employee's service car, so the car's warehouse code and
 * bench-stock inventory flag arrive on the same model. GetServiceEmployee runs a parameterized
 * query and falls back to an empty model when nothing matches, so callers never receive null.
 */
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class ServiceEmployeeModel : Dorveren.MobileX.Common.Models.EmployeeModel
    {
        public string ServiceCarWarehouseCode { get; set; }

        public bool HasServiceCarInventoryManagementForBenchStock { get; set; }

        public static ServiceEmployeeModel GetServiceEmployee(Common.IDataConnection connection, string employeeCode)
        {
            // The LEFT JOIN keeps employees who have no service car; for them both car columns
            // come back null.
            string query =
               "SELECT EMP.*, SCR.WarehouseCode AS ServiceCarWarehouseCode, " +
               "SCR.HasInventoryManagementForBenchStock AS HasServiceCarInventoryManagementForBenchStock " +
               "FROM Employee AS EMP " +
               "LEFT JOIN ServiceCar AS SCR ON SCR.ServiceCarCode = EMP.ServiceCarCode " +
               "WHERE [Employeecode] = ?";
            var serviceEmployee = connection.Query<ServiceEmployeeModel>(query, employeeCode).FirstOrDefault();
            // An unknown code gives a blank model rather than null.
            if (serviceEmployee == null)
            {
                // We do not have a valid service employee in databse
                serviceEmployee = new ServiceEmployeeModel();
            }
            return serviceEmployee;
        }
    }
}
