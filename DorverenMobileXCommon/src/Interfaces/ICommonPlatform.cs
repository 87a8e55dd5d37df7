/*
 * Platform services that a host supplies to shared code: storage paths, device and build identity,
 * server and network checks, geolocation, dialing and email, wake and screen locks, cookie
 * removal, file sharing, HTML-to-PDF conversion, log writers and MDM settings.
 */
using Serilog;

namespace Dorveren.MobileX.Common.Interfaces
{
    public interface ICommonPlatform
    {
        string GetDataStoragePath();

        string GetRoamingDataPath();

        string GetTempStoragePath();

        string GetMachineName();

        string GetMachineId();

        bool IsServerAvailable(string serverName);

        /// <summary>
        /// Adds writers to the Serilog configuration passed in, so it must run before a logger is
        /// created from that configuration.
        /// </summary>
        void addWriters(LoggerConfiguration config);

        string GetLogfilePath();

        void StartAssociatedApplication(string filename);

        GeoLocationResult GetGeoLocation();

        string GetPlatform();

        string GetPlatformVersionNumber();

        string GetBuild();

        string GetVersionName();

        void ShareFileThroughOtherApplication(string filename, string title = null);

        string GetProtectionKey();

        bool Dial(string number);

        bool Email(string address);

        NetworkType GetDataNetworkType(string address);

        void StartWakeLock(string tag);

        void StopWakeLock();

        void StartScreenOn();

        void StopScreenOn();

        void RemoveAllCookies();

        IMDMRetriever MDMRetriever { get; }

        /// <summary>
        /// The conversion reports success through callBack rather than through a return value.
        /// </summary>
        void ConvertHtmlToPdf(string htmlString, string pdfFilePath, System.Action<bool> callBack);
    }
}
