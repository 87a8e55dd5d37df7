/*
 * Implements IAppDatabaseMaintenance by forwarding each of its two methods to the matching static
 * AppEntityRegistration method, with no logic or state of its own.
 */
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class AppDatabaseMaintenance : IAppDatabaseMaintenance
    {
        public void RegisterCreateTableMethods()
        {
            AppEntityRegistration.RegisterCreateTableMethods();
        }

        public void RegisterCreateTableAndHistoryTableMethods()
        {
            AppEntityRegistration.RegisterCreateTableAndHistoryTableMethods();
        }
    }
}
