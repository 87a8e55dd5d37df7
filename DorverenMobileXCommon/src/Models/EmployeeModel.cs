/*
 * Looks up employees through the app's shared data connection, returning either the full row for a
 * user code or only the name for an employee code.
 */
using System;
using System.Linq;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.Models
{
    public class EmployeeModel : Employee
    {
        public static EmployeeModel GetEmployeeForUserCode(string userCode)
        {
            String query = "SELECT * FROM Employee WHERE UserCode = ?";
            // FirstOrDefault yields null when no employee has this user code.
            return CommonAppCore.DataConnection.Query<EmployeeModel>(query, userCode).FirstOrDefault();
        }

        public static string GetEmployeeName(string employeeCode)
        {
            // Stays empty when no employee matches, so callers get "" rather than null.
            String EmployeeName = "";

            String query = "SELECT EMP.Name AS Name FROM Employee AS EMP WHERE EMP.EmployeeCode = ?"; 
            Employee employee = CommonAppCore.DataConnection.Query<Employee>(query, employeeCode).FirstOrDefault();
            if(employee != null)
            {
                EmployeeName = employee.Name;
            }

            return EmployeeName;
        }
    }
}
