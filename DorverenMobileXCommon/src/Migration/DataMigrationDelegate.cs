/*
 * Migration callback that receives the connection and its own MigrationStep.
 */
namespace Dorveren.MobileX.Common.Migration
{
    public delegate MigrationStepResult DataMigrationDelegate(IDataConnection dataConnection, MigrationStep migrationStep);
}
