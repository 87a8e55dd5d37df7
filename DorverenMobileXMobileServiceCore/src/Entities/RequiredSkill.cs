/*
 * Required-skill rows keyed by service order code; the lookup query exposes the service order code
 * as Code and the skill as Description, with the ordering part built from those two columns.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class RequiredSkill : CodeDescriptionEntityBase
    {
        public enum SkillImportance
        {
            /// <summary>
            /// Unknown is the first member, so it is the value RequiredSkillImportance holds on a
            /// newly built instance.
            /// </summary>
            Unknown,
            Mandatory,
            Preferred
        }

        public RequiredSkill()
        {
            CodeDescriptionQuery = (IDataConnection connection, ReadableIdentifierType readableIdentifierType) =>
            {
                var sql = "SELECT Id, ServiceOrderCode AS Code, Skill AS Description FROM RequiredSkill"
                    + QueryOrderByPart(readableIdentifierType, "ServiceOrderCode", "Skill");

                return connection.Query<CodeDescriptionEntity>(sql);
            };
        }

        [PrimaryKey]
        [AutoIncrement]
        public override int? Id { get; set; }

        /// <summary>
        /// Indexed but not unique, so one service order code can appear on many skill rows.
        /// </summary>
        [Column("ServiceOrderCode"), MaxLength(9), Indexed]
        public override string Code { get; set; }

        public int ActivityLineNumber { get; set; }

        [Column("Skill")]
        public override string Description { get; set; }

        public SkillImportance RequiredSkillImportance { get; set; }

    }

}
