/*
 * Migration callback that receives only the connection and returns a step result.
 */
namespace Dorveren.MobileX.Common.Migration
{
    public delegate MigrationStepResult DatabaseMigrationDelegate(IDataConnection dataConnection);
}
