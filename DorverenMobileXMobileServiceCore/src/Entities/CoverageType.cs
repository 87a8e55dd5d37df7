/*
 * Maps the CoverageType table, with Code stored in CoverageTypeCode, and provides its
 * code/description list query and an internal lookup by code.
 */
using Dorveren.MobileX.Common;
using SQLite;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
	public class CoverageType : CodeDescriptionEntityBase
	{
		[PrimaryKey]
		[AutoIncrement]
		public override int? Id { get; set; }

		[SQLite.Column("CoverageTypeCode"), MaxLength(6), Indexed]
		public override string Code { get; set; }

		[MaxLength(30)]
		public override string Description { get; set; }

        public CoverageType()
        {
            CodeDescriptionQuery = (connection, readableIdentifierType) =>
            {
                // Id is included in the projection together with the code and the description.
                var query = "SELECT Id, CoverageTypeCode AS Code, Description"
                  + " FROM CoverageType"
                  + QueryOrderByPart(readableIdentifierType, "CoverageTypeCode", "Description");

                return connection.Query<CodeDescriptionEntity>(query);
            };
        }

        internal static CoverageType GetCoverageType(IDataConnection dataConnection, string coverageTypeCode)
		{
			// Besides all the columns, CoverageTypeCode is selected a second time under the alias
			// Code. The first row is returned, or null when none matches.
			const string selectQuery = "SELECT *, CoverageTypeCode AS Code FROM CoverageType WHERE CoverageTypeCode = ?1";
			var retVal = dataConnection.Query<CoverageType>(selectQuery, coverageTypeCode);
			return retVal.FirstOrDefault();
		}
	}
}
