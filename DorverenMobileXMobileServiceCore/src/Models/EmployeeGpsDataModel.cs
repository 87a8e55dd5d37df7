using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using TinyIoC;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Logs the engineer's position and hands the logged positions to the up-sync, which sends
    /// them to LN as EmployeeGpsData.
    /// </summary>
    public class EmployeeGpsDataModel : EmployeeGpsData
    {
        /// <summary>
        /// Stores the device's current position for the service engineer. Nothing is stored when
        /// the platform cannot establish the position. With upSync the logged positions are
        /// queued for the up-sync at once.
        /// </summary>
        public static void LogGpsData(IDataConnection connection, bool upSync)
        {
            GeoLocationResult location = TinyIoCContainer.Current.Resolve<ICommonPlatform>().GetGeoLocation();
            if (location == null || !location.Success)
            {
                return;
            }

            var gpsData = Model.New<EmployeeGpsData>(x =>
            {
                x.Employee = AppCore.CompanyPreferences.ServiceEngineerId;
                x.RegistrationDate = DateTimeUtils.GetUtcNow();
                x.Latitude = location.Latitude;
                x.Longitude = location.Longitude;
            });
            connection.Insert<EmployeeGpsData, History>(gpsData, null, null, isAutoLogicalKeyUsed: false);

            if (upSync)
            {
                UpSyncGPSInformation(connection);
            }
        }

        /// <summary>
        /// Queues every logged position that has not been queued yet for the up-sync, only when
        /// the UpSyncGPSInformation (send GPS information) setting is on.
        /// </summary>
        public static void UpSyncGPSInformation(IDataConnection connection)
        {
            if (AppCore.ProfileEnvironmentSettings.UpSyncGPSInformation != true)
                return;
            var loggedPositions = connection.Query<EmployeeGpsData>("SELECT EGD.* FROM EmployeeGpsData AS EGD WHERE EGD.UpSyncQueueId IS NULL");
            foreach (var gpsData in loggedPositions)
            {
                connection.Write<EmployeeGpsData, History>(gpsData, gpsData.GetReadableIdentifier(connection), null, WriteAction.Insert, updateUpSyncQueue: true, autoUpdateLocalChangeTime: false, clearDirtyFields: true);
            }
        }
    }
}
