/*
 * Maps the GenericWarranty table, with Code stored in WarrantyCode. A warranty can be read by its
 * code either as a full entity or as a bare code and description pair.
 */
using Dorveren.MobileX.Common;
using SQLite;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
	public class GenericWarranty : CodeDescriptionEntityBase
	{
		[PrimaryKey]
		[AutoIncrement]
		public override int? Id { get; set; }

		[SQLite.Column("WarrantyCode"), MaxLength(16), Indexed]
		public override string Code { get; set; }

		[MaxLength(30)]
		public override string Description { get; set; }

		public GenericWarranty()
		{
			CodeDescriptionQuery = (connection, readableIdentifierType) =>
			{
				// WarrantyCode is aliased to Code, and QueryOrderByPart orders on the code or the
				// description column.
				var query = "SELECT GWY.WarrantyCode AS Code, GWY.Description"
				  + " FROM GenericWarranty AS GWY"
				  + QueryOrderByPart(readableIdentifierType, "GWY.WarrantyCode", "GWY.Description");

				return connection.Query<CodeDescriptionEntity>(query);
			};
		}

		public static GenericWarranty GetWarranty(IDataConnection connection, string warrantyCode)
		{
			// Returns the first matching row with all its columns, or null when no warranty has
			// the code.
			const string selectQuery = "SELECT * FROM GenericWarranty WHERE WarrantyCode = ?1";
			var retVal = connection.Query<GenericWarranty>(selectQuery, warrantyCode);
			return retVal.FirstOrDefault();
		}

		/// <summary>
		/// get the warranty code/description
		/// </summary>
		public static CodeDescriptionEntity GetWarrantyCodeDescription(IDataConnection connection, string warrantyCode)
	    {
		    // Projects straight into CodeDescriptionEntity by aliasing WarrantyCode to Code, so no
		    // GenericWarranty object is built. The result is null when nothing matches.
		    const string selectQuery = "SELECT WarrantyCode AS Code, Description FROM GenericWarranty WHERE WarrantyCode = ?1";
		    var retVal = connection.Query<CodeDescriptionEntity>(selectQuery, warrantyCode);
		    return retVal.FirstOrDefault();
	    }
    }
}
