/*
 * Problem code table entity, with a constructor that installs the code/description lookup query
 * and a static lookup of one problem by its code. The two usage flags are read and written through
 * GetValue and SetValue rather than being plain auto-properties.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using SQLite;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class Problem : CodeDescriptionEntityBase
    {
        public Problem()
        {
            // The lookup returns the two usage flags under the aliases Filter1 and Filter2, so
            // they arrive in the generic CodeDescriptionEntity rows next to code and description.
            CodeDescriptionQuery = delegate (IDataConnection connection, ReadableIdentifierType readableIdentifierType)
            {
                var sql = "SELECT Id, ProblemCode AS Code, Description, UsedAsActualProblem AS Filter1, UsedAsExpectedProblem AS Filter2 FROM Problem"
                    + QueryOrderByPart(readableIdentifierType, "ProblemCode", "Description");

                return connection.Query<CodeDescriptionEntity>(sql);
            };

        }

        [PrimaryKey]
        [AutoIncrement]
        public override int? Id { get; set; }

        [Column("ProblemCode"), MaxLength(10), Indexed]
        public override string Code { get; set; }

        [MaxLength(30)]
        public override string Description { get; set; }

        public bool UsedAsActualProblem
        {
            get { return GetValue<bool>(); }
            set { SetValue<bool>(value); }
        }

        public bool UsedAsExpectedProblem
        {
            get { return GetValue<bool>(); }
            set { SetValue<bool>(value); }
        }

        public static Problem GetProblem(IDataConnection dataConnnetion, string problemCode)
        {
            Problem problem = null;

            // A null code skips the query and yields null; an unknown code also yields null
            // through FirstOrDefault, and with several matches the first row wins.
            if (problemCode != null)
            {
                string sql = "SELECT * FROM Problem WHERE ProblemCode = ?1";

                problem = dataConnnetion.Query<Problem>(sql, problemCode).FirstOrDefault();
            }

            return problem;
        }
    }

}
