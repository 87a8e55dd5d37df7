/*
 * Maps the BusinessPartner table to an entity whose inherited Code and Description are stored in
 * the BusinessPartnerCode and Name columns, and looks partners up by that code. The constructor
 * sets the code/description list query that the base class works with. The static readers fetch
 * the full row, only the image identifiers, or only the address code, which is then passed to
 * Address for formatting. Each reader keeps the first matching row and gives null, or an empty
 * string for the address text, when no row matches.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using SQLite;
using System.Linq;
using System;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
	public class BusinessPartner : CodeDescriptionEntityBase
	{
		[PrimaryKey]
		[AutoIncrement]
		public override int? Id { get; set; }

		[SQLite.Column("BusinessPartnerCode"), MaxLength(9), Indexed]
		public override string Code { get; set; }

		[SQLite.Column("Name"), MaxLength(35)]
		public override string Description { get; set; }

		[MaxLength(32)]
		public string Status { get; set; }

		public DateTime? StartDate { get; set; }

		public DateTime? EndDate { get; set; }

		[MaxLength(9)]
		public string AddressCode { get; set; }

		[MaxLength(32)]
		public string PhoneNumber { get; set; }

		[MaxLength(9)]
		public string Contact { get; set; }

		[MaxLength(255)]
		public string Text { get; set; }

		[MaxLength(22)]
		public string ImageUUId { get; set; }

		[MaxLength(36)]
		public string ImageStandardUUId { get; set; }

		public DateTime? ImageLastModificationDate { get; set; }

		private class ObjectReferencesQueryResult : Model
		{
			public string SoldToBusinessPartner { get; set; }
			public string InvoiceToBusinessPartner { get; set; }
		}

		public BusinessPartner()
		{
			CodeDescriptionQuery = (connection, readableIdentifierType) =>
			{
				// The SQL column names from the Column attributes are aliased back to Code and
				// Description. QueryOrderByPart is given the code and name columns, and its text
				// is appended after the FROM clause.
				var query = "SELECT BSP.BusinessPartnerCode AS Code, BSP.Name AS Description"
				  + " FROM BusinessPartner AS BSP"
				  + QueryOrderByPart(readableIdentifierType, "BSP.BusinessPartnerCode", "BSP.Name");

				return connection.Query<CodeDescriptionEntity>(query);
			};
		}

		public static BusinessPartner GetImageData(string businessPartnerCode)
		{
			BusinessPartner retVal = null;

			// Only the two image columns are selected, so the returned object carries no other
			// values from the row.
			const string selectQuery = "SELECT ImageUUId, ImageStandardUUId FROM BusinessPartner WHERE BusinessPartnerCode = ?";

			retVal = CommonAppCore.DataConnection.Query<BusinessPartner>(selectQuery, new object[] { businessPartnerCode }).FirstOrDefault();

			return retVal;
		}

		public static BusinessPartner Read(IDataConnection connection, string businessPartnerCode)
		{
			// LIMIT 1 together with FirstOrDefault gives one full row, or null when the code is
			// unknown.
			const string query = @"SELECT * FROM BusinessPartner 
							       WHERE BusinessPartnerCode = ?1 
								   LIMIT 1";
			return connection.Query<BusinessPartner>(query, businessPartnerCode).FirstOrDefault();
		}

		public static string GetFormattedBusinessPartnerAddressLines(string businessPartnerCode)
		{
			var addressLines = "";

			// Only AddressCode is read. For an unknown partner the result stays the empty string
			// set above, and Address is never called.
			const string readQuery = "SELECT [AddressCode] FROM BusinessPartner WHERE [BusinessPartnerCode] = ?1";

			var bp = CommonAppCore.DataConnection.Query<BusinessPartner>(readQuery, businessPartnerCode).FirstOrDefault();

			if (bp != null)
			{
				addressLines = Address.GetFormattedAddressLines(bp.AddressCode);
			}
			return addressLines;
		}
	}
}
