/*
 * Loads the header data for one employee's inventory menu: their name, department, service car and
 * the car's warehouse. One query fills an InventoryMenuModel through chained LEFT JOINs.
 */
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Each property is stored under its own name, matching a column alias in the
    /// GetInventoryMenuModel query.
    /// </summary>
    public class InventoryMenuModel : TransactionalModel
    {
        public string EmployeeName
        {
            get => GetValue<string>(nameof(EmployeeName));
            set => SetValue(nameof(EmployeeName), value);
        }

        public string ServiceCarCode
        {
            get => GetValue<string>(nameof(ServiceCarCode));
            set => SetValue(nameof(ServiceCarCode), value);
        }

        public string ServiceCarDescription
        {
            get => GetValue<string>(nameof(ServiceCarDescription));
            set => SetValue(nameof(ServiceCarDescription), value);
        }

        public string ServiceCarWarehouseCode
        {
            get => GetValue<string>(nameof(ServiceCarWarehouseCode));
            set => SetValue(nameof(ServiceCarWarehouseCode), value);
        }

        public string ServiceCarWarehouseDescription
        {
            get => GetValue<string>(nameof(ServiceCarWarehouseDescription));
            set => SetValue(nameof(ServiceCarWarehouseDescription), value);
        }

        public string DepartmentCode
        {
            get => GetValue<string>(nameof(DepartmentCode));
            set => SetValue(nameof(DepartmentCode), value);
        }

        public string DepartmentDescription
        {
            get => GetValue<string>(nameof(DepartmentDescription));
            set => SetValue(nameof(DepartmentDescription), value);
        }

        /// <summary>
        /// Returns null when no employee has the code. The LEFT JOINs keep the employee when the
        /// department, car or warehouse is missing, and leave those fields null. The warehouse is
        /// reached only through the car, so an employee without a car also has no warehouse code or
        /// description. FirstOrDefault takes the first row if the query returns more than one.
        /// </summary>
        internal static InventoryMenuModel GetInventoryMenuModel(string employeeCode)
        {
            const string commandString =
                @"SELECT EMP.Name AS EmployeeName " +
                @",EMP.DepartmentCode " +
                @",DEP.Description AS DepartmentDescription " +
                @",EMP.ServiceCarCode " +
                @",CAR.Description AS ServiceCarDescription " +
                @",CAR.WarehouseCode AS ServiceCarWarehouseCode " +
                @",WRH.Description AS ServiceCarWarehouseDescription " +
                @"FROM Employee AS EMP " +
                @"LEFT JOIN Department AS DEP ON DEP.DepartmentCode = EMP.DepartmentCode " +
                @"LEFT JOIN ServiceCar AS CAR ON CAR.ServiceCarCode = EMP.ServiceCarCode " +
                @"LEFT JOIN Warehouse AS WRH ON WRH.WarehouseCode = CAR.WarehouseCode " +
                @"WHERE EMP.EmployeeCode = ?";

            return CommonAppCore.DataConnection.Query<InventoryMenuModel>(commandString, employeeCode).FirstOrDefault();
        }
    }
}
