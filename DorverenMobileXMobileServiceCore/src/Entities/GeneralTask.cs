/*
 * Maps the GeneralTask table, with Code stored in GeneralTaskCode, keeps a labor type code for
 * each task, and sets its code/description list query.
 */
using Dorveren.MobileX.Common;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
	public class GeneralTask : CodeDescriptionEntityBase
	{
		[PrimaryKey]
		[AutoIncrement]
		public override int? Id { get; set; }

		[SQLite.Column("GeneralTaskCode"), MaxLength(8), Indexed]
		public override string Code { get; set; }

		[MaxLength(30)]
		public override string Description { get; set; }

		[MaxLength(3)]
		public string LaborTypeCode { get; set; }

		public GeneralTask()
		{
			CodeDescriptionQuery = (connection, readableIdentifierType) =>
			{
				// LaborTypeCode is carried along as Code2, so each list entry also holds the
				// task's labor type.
				var query = "SELECT GeneralTaskCode AS Code, Description AS Description, LaborTypeCode AS Code2"
				  + " FROM GeneralTask"
				  + QueryOrderByPart(readableIdentifierType, "GeneralTaskCode", "Description");
				return connection.Query<CodeDescriptionEntity>(query);
			};
		}
	}
}
