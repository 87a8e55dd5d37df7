/*
 * Maps the Department table, with Code stored in DepartmentCode, and keeps an address code and a
 * warehouse code for each department. The constructor sets the code/description list query. The
 * static methods read a department, or only its address code, which is then formatted through
 * Address. They use the shared CommonAppCore.DataConnection instead of a connection passed by the
 * caller.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using SQLite;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Class represents a Department entity used to identify a Mobile Worker's department
    /// </summary>
    public class Department : CodeDescriptionEntityBase
    {
        /// <summary>
        /// The unique identity of a Department
        /// </summary>
        [PrimaryKey]
        [AutoIncrement]
        public override int? Id { get; set; }

        /// <summary>
        /// The department code uniquely identifies a Department
        /// </summary>
        [SQLite.Column("DepartmentCode"), MaxLength(6), Indexed]
        public override string Code { get; set; }

        /// <summary>
        /// The description of this Department
        /// </summary>
        [MaxLength(30)]
        public override string Description { get; set; }

		/// <summary>
		/// This is the key passed to Address.GetFormattedAddressLines when the department's address
		/// text is built.
		/// </summary>
		[MaxLength(9)]
        public string AddressCode { get; set; }

        [MaxLength(6)]
        public string WarehouseCode { get; set; }

        public Department()
        {
            CodeDescriptionQuery = (connection, readableIdentifierType) =>
            {
                // The projection includes Id as well as the aliased code and description.
                var query = "SELECT Id, DepartmentCode AS Code, Description"
                  + " FROM Department"
                  + QueryOrderByPart(readableIdentifierType, "DepartmentCode", "Description");

                return connection.Query<CodeDescriptionEntity>(query);
            };
        }

	    public static Department GetDepartment(string departmentCode)
	    {
		    const string selectQuery = "SELECT * FROM Department WHERE DepartmentCode = ?1";

		    // Returns all columns of the first match, or null when no department has the code.
		    return CommonAppCore.DataConnection.Query<Department>(selectQuery, departmentCode).FirstOrDefault();
		}

		public static string GetFormattedDepartmentAddressLines(string departmentCode)
	    {
		    var addressLines = "";
		   
		    // Only AddressCode is selected. An unknown department code returns the empty string
		    // without calling Address.
		    const string readQuery = "SELECT [AddressCode] FROM Department WHERE [DepartmentCode] = ?1";

            var dept = CommonAppCore.DataConnection.Query<Department>(readQuery, departmentCode).FirstOrDefault();

		    if (dept != null)
		    {
			    addressLines = Address.GetFormattedAddressLines(dept.AddressCode);
		    }
		    return addressLines;
	    }
	}
}
