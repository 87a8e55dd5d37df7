/*
 * Its properties mirror the columns of SQLite's sqlite_master schema table, using the same
 * lowercase names.
 */
namespace Dorveren.MobileX.Common.Entities
{
    class SQLiteMaster : Entity
    {
        public override int? Id { get; set; }

        public string name { get; set; }

        public string type { get; set; }

        public string tbl_name { get; set; }

        public int rootpage { get; set; }

        public string sql { get; set; }
    }
}
