/*
 * Registers table-creation methods, with or without matching history tables.
 */
namespace Dorveren.MobileX.Common
{
    public interface IAppDatabaseMaintenance
    {
        void RegisterCreateTableMethods();
        void RegisterCreateTableAndHistoryTableMethods();
    }
}
