/*
 * Reads the service car assigned to an employee, with the car's warehouse code and the car and
 * warehouse descriptions, for the ordered-materials menu.
 */
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Models
{
	public class OrderedMaterialsMenuModel : TransactionalModel
	{
		public string ServiceCarCode { get { return GetValue<string>(); } set { SetValue(value); } }
		public string ServiceCarDescription { get { return GetValue<string>(); } set { SetValue(value); } }
        public string ServiceCarWarehouseCode { get { return GetValue<string>(); } set { SetValue(value); } }
        public string ServiceCarWarehouseDescription { get { return GetValue<string>(); } set { SetValue(value); } }

        /// <summary>
        /// LEFT JOINs keep the employee row when no car or warehouse is linked, so those fields
        /// come back null; an unknown employee code returns null.
        /// </summary>
        internal static OrderedMaterialsMenuModel ReadOrderedMaterialsMenuModel(string employeeCode)
		{
            string query = "SELECT EMP.ServiceCarCode "
                                + ",CAR.Description AS ServiceCarDescription "
                                + ",CAR.WarehouseCode AS ServiceCarWarehouseCode "
                                + ",WRH.Description AS ServiceCarWarehouseDescription "
                                + "FROM Employee AS EMP "
                                + "LEFT JOIN ServiceCar AS CAR ON CAR.ServiceCarCode = EMP.ServiceCarCode "
                                + "LEFT JOIN Warehouse AS WRH ON WRH.WarehouseCode = CAR.WarehouseCode "
                                + "WHERE EMP.EmployeeCode = ?";
			return CommonAppCore.DataConnection.Query<OrderedMaterialsMenuModel>(query, employeeCode).FirstOrDefault();		
		}
	}
}
