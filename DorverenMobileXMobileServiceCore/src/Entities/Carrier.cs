/*
 * Maps the Carrier table, with Code stored in CarrierCode, and sets a code/description list query
 * for it in the constructor.
 */
using Dorveren.MobileX.Common;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
	public class Carrier : CodeDescriptionEntityBase
	{
		[PrimaryKey]
		[AutoIncrement]
		public override int? Id { get; set; }

		[SQLite.Column("CarrierCode"), MaxLength(3), Indexed]
		public override string Code { get; set; }

		[MaxLength(30)]
		public override string Description { get; set; }

		public Carrier()
		{
			CodeDescriptionQuery = (connection, readableIdentifierType) =>
			{
				// Id is selected along with the code and description, and QueryOrderByPart
				// supplies the ordering from CarrierCode and Description.
				var query = "SELECT Id, CarrierCode AS Code, Description"
				  + " FROM Carrier"
				  + QueryOrderByPart(readableIdentifierType, "CarrierCode", "Description");
				return connection.Query<CodeDescriptionEntity>(query);
			};
		}	
	}
}
