/*
 * Maps the LaborType table. Id, Code, Description and the overtime code are kept in the base
 * class's keyed value store. The constructor's query lists rows as code-description entries in the
 * order chosen through QueryOrderByPart.
 */
using SQLite;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class LaborType : CodeDescriptionEntityBase
    {
        // Methods
        public LaborType()
        {
            CodeDescriptionQuery = 
                (IDataConnection connection, ReadableIdentifierType readableIdentifierType) =>
                {
                    string query = "SELECT "
                                 + "Id, LaborTypeCode AS Code, Description "
                                 + "FROM LaborType" 
                                 + QueryOrderByPart(readableIdentifierType, "LaborTypeCode", "Description");

                    return connection.Query<CodeDescriptionEntity>(query);
                };
        }

        /// <summary>
        /// Backed by the value store under the property name instead of an auto field; the
        /// attributes still set the table key and column mapping.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public override int? Id
        {
            get { return GetValue<int?>(nameof(Id)); }
            set { SetValue(nameof(Id), value); }
        }

        [Column("LaborTypeCode"), MaxLength(3), Indexed]
        public override string Code
        {
            get { return GetValue<string>(nameof(Code)); }
            set { SetValue(nameof(Code), value); }
        }

        [MaxLength(30)]
        public override string Description
        {
            get { return GetValue<string>(nameof(Description)); }
            set { SetValue(nameof(Description), value); }
        }

        // Properties
        [MaxLength(8), Column("OvertimeCode")]
        public string OvertimeCodeString
        {
            get { return GetValue<string>("OvertimeCode"); }
            set { SetValue("OvertimeCode", value, "OvertimeCodeString"); }
        }

        /// <summary>
        /// nameof(OvertimeCode) is "OvertimeCode", the same key OvertimeCodeString uses, so the
        /// enum and the persisted string share one value.
        /// </summary>
        [Ignore]
        public LaborTypeOvertime OvertimeCode
        {
            get { return GetEnum<LaborTypeOvertime>(nameof(OvertimeCode)); }
            set { SetEnum(nameof(OvertimeCode), value, "OvertimeCodeString"); }
        }
    }
}
