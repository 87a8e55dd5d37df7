// Stand-in for the Android platform layer (DorverenMobileX Droid: Module, PlatformDroid, MDMRetrieverDroid) on
// this machine: folders under the folder given on the command line, a protection key and a
// machine id kept there, the device policy read from a file there, the position given on the
// command line, and plain answers where this machine has no phone, mail or PDF printer.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Shared;
using Serilog;
using Serilog.Events;

namespace Dorveren.MobileX.Host
{
    public static class Module
    {
        /// <summary>Module.Init's part on this machine; must run before anything touches the core.</summary>
        public static void Init(string folder)
        {
            Folder = Path.GetFullPath(folder);
            TinyIoC.TinyIoCContainer.Current.Register<ICommonPlatform, HostPlatform>();
            TinyIoC.TinyIoCContainer.Current.Register<IPlatformFileSystem, PlatformFileSystem>();
        }

        public static string Folder { get; private set; }

        /// <summary>The stand-in position (--location lat,lon); none when not given.</summary>
        public static GeoLocationResult Location { get; set; }
    }

    internal class HostPlatform : ICommonPlatform
    {
        public HostPlatform()
        {
            Directory.CreateDirectory(GetDataStoragePath());
            Directory.CreateDirectory(GetRoamingDataPath());
            Directory.CreateDirectory(GetTempStoragePath());
        }

        public void addWriters(LoggerConfiguration config)
        {
            _ = config.WriteTo.File(GetLogfilePath(), LogEventLevel.Verbose
                , "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message}{NewLine}{Exception}", fileSizeLimitBytes: (long)Math.Pow(2, 30));
        }

        public string GetLogfilePath() => Path.Combine(GetTempStoragePath(), "logs", "logfile.txt");

        public string GetDataStoragePath() => Path.Combine(Module.Folder, "data");

        public string GetRoamingDataPath() => Path.Combine(Module.Folder, "roaming");

        public string GetTempStoragePath() => Path.Combine(Module.Folder, "temp");

        public string GetMachineName() => "Host: " + Environment.MachineName;

        /// <summary>Made once per data folder, as Android's id is per installation.</summary>
        public string GetMachineId() => Kept("machine.id", () => Guid.NewGuid().ToString("N"));

        /// <summary>24 random bytes, made once and kept in the data folder as the key store keeps its key.</summary>
        public string GetProtectionKey() => Kept("protection.key", () => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)));

        private static string Kept(string name, Func<string> create)
        {
            var path = Path.Combine(Module.Folder, name);
            if (!File.Exists(path))
            {
                File.WriteAllText(path, create());
            }

            return File.ReadAllText(path);
        }

        public bool IsServerAvailable(string serverName) => true;

        public void StartAssociatedApplication(string filename)
        {
            Logger.Info("Enter: StartAssociatedApplication, file:" + filename);
            try
            {
                Process.Start(new ProcessStartInfo(filename) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Logger.Error("Starting associated application failed:", e);
            }
        }

        public void ShareFileThroughOtherApplication(string filename, string title = null)
        {
            Logger.Info("Share: no application to share with on this machine, file:" + filename);
        }

        public GeoLocationResult GetGeoLocation()
            => Module.Location == null ? new GeoLocationResult { Time = DateTime.UtcNow, ErrorType = GeoLocationError.DisabledUnsupported }
                : new GeoLocationResult { Time = DateTime.UtcNow, Success = true, Latitude = Module.Location.Latitude, Longitude = Module.Location.Longitude };

        public string GetPlatform() => Environment.OSVersion.Platform.ToString();

        public string GetPlatformVersionNumber() => Environment.OSVersion.Version.ToString();

        /// <summary>The Android manifest's versionCode and versionName.</summary>
        public string GetBuild() => "1";

        public string GetVersionName() => "1.0";

        /// <summary>No phone or mail application here: the requests do not go through.</summary>
        public bool Dial(string number) => false;

        public bool Email(string address) => false;

        /// <summary>An address on this machine is always reached; else any network that is up counts.</summary>
        public NetworkType GetDataNetworkType(string address)
        {
            var host = Uri.TryCreate(address ?? "", UriKind.Absolute, out var uri) ? uri.Host : address;
            var local = host == "localhost" || (IPAddress.TryParse(host ?? "", out var ip) && IPAddress.IsLoopback(ip));
            return local || NetworkInterface.GetIsNetworkAvailable() ? NetworkType.WifiOrEthernet : NetworkType.NotConnected;
        }

        public void StartWakeLock(string tag)
        {
        }

        public void StopWakeLock()
        {
        }

        public void StartScreenOn()
        {
        }

        public void StopScreenOn()
        {
        }

        /// <summary>No web view here, so no cookies to remove.</summary>
        public void RemoveAllCookies()
        {
        }

        public IMDMRetriever MDMRetriever => new HostMDMRetriever();

        /// <summary>No HTML renderer here: reports failure, and the caller keeps the HTML file.</summary>
        public void ConvertHtmlToPdf(string htmlString, string pdfFilePath, Action<bool> callBack) => callBack(false);
    }

    /// <summary>
    /// The device policy as MDMRetrieverDroid reads Android's app restrictions, here from the
    /// file restrictions.txt in the data folder: one "key=value" a line, keys as
    /// MobileService.Droid/Resources/xml/app_restrictions.xml names them ("Managed Server 1" to
    /// "Managed Server 9": a server's connection JSON; "Allow Custom Server List", "Force
    /// Passcode": true or false). No file: no restrictions. A changed file is reported on the
    /// main thread, as Android's restrictions-changed broadcast is.
    /// </summary>
    internal class HostMDMRetriever : IMDMRetriever
    {
        private const string FileName = "restrictions.txt";
        private const string ManagedServer = "Managed Server";
        private readonly FileSystemWatcher _watcher = new FileSystemWatcher(Module.Folder, FileName);
        private Action<MDMSettings> _settingsUpdated;

        public HostMDMRetriever()
        {
            FileSystemEventHandler changed = (sender, e) => Xamarin.Forms.Device.BeginInvokeOnMainThread(() => _settingsUpdated?.Invoke(GetSettings()));
            _watcher.Changed += changed;
            _watcher.Created += changed;
            _watcher.Deleted += changed;
            _watcher.EnableRaisingEvents = true;
        }

        public MDMSettings GetSettings()
        {
            var settings = new MDMSettings { Read = true };
            var path = Path.Combine(Module.Folder, FileName);
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var at = line.IndexOf('=');
                var (key, value) = at < 0 ? (line.Trim(), "") : (line.Substring(0, at).Trim(), line.Substring(at + 1).Trim());
                if (key.StartsWith(ManagedServer) && value != "")
                {
                    settings.ManagedServersList.Add(new Common.Entities.ManagedServer { Name = key, Server = value });
                }
                else if (key == "Allow Custom Server List")
                {
                    settings.AllowCustomServerList = bool.Parse(value);
                }
                else if (key == "Force Passcode")
                {
                    settings.ForcePasscode = bool.Parse(value);
                }
            }

            return settings;
        }

        public void SetUpdatedSettingsAction(Action<MDMSettings> settingsUpdated)
        {
            _settingsUpdated = settingsUpdated;
        }
    }
}
