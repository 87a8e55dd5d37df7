/*
 * Supplies the Android side of the shared platform services: file locations for logs and data,
 * device and package identity, network classification, wake and Wi-Fi locks, screen-on flags, and
 * handing files, phone numbers and email addresses to other apps through intents. Nearly every
 * call reaches Android through the static application context, and the screen methods go through
 * Module.MainActivity, so both must be ready before use. Location, PDF conversion, key retrieval
 * and device-management data are passed on to other objects. The only state kept is the two locks,
 * shared by StartWakeLock and StopWakeLock, and a connectivity manager cached on the first network
 * query.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Provider;
using Android.Telephony;
using Android.Views;
using Android.Webkit;
using AndroidX.Core.Content;
using Dorveren.MobileX.Common.Interfaces;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.File;
using System;
using System.IO;
using CookieManager = Android.Webkit.CookieManager;

using Environment = System.Environment;

namespace Dorveren.MobileX.Common.Droid
{
    /// <summary>
    /// Holds no state besides the lock and connectivity fields below; every other member reads
    /// Android services afresh on each call.
    /// </summary>
    internal class PlatformDroid : ICommonPlatform
    {
        /// <summary>
        /// Partial wake lock created in StartWakeLock and set back to null by StopWakeLock only
        /// after a held lock has been released.
        /// </summary>
        private PowerManager.WakeLock _wakeLock;
        /// <summary>
        /// Full-mode Wi-Fi lock paired with the wake lock and handled in the same way.
        /// </summary>
        private WifiManager.WifiLock _wifiLock;
        /// <summary>
        /// Filled on the first GetDataNetworkType call and reused on later calls.
        /// </summary>
        private ConnectivityManager _connectivityManager;
        /// <summary>
        /// Adds a file sink at the path from GetLogfilePath that records every level from Verbose
        /// up; the size limit 2^30 works out to 1,073,741,824 bytes.
        /// </summary>
        public void addWriters(LoggerConfiguration config)
        {
            var dataLoc = GetLogfilePath();
            _ = config.WriteTo.File(dataLoc, LogEventLevel.Verbose
                        , "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message}{NewLine}{Exception}", fileSizeLimitBytes: (long)Math.Pow(2, 30));
        }

        /// <summary>
        /// Builds the log path under the temporary directory, giving &lt;temp&gt;/logs/logfile.txt.
        /// </summary>
        public string GetLogfilePath()
        {
            var tempPath = Path.GetTempPath();
            var destPath = Path.Combine(tempPath, "logs");
            var destFile = Path.Combine(destPath, "logfile.txt");
            return destFile;
        }

        /// <summary>
        /// The documents special folder of the process serves as the storage root, which
        /// GetRoamingDataPath also returns.
        /// </summary>
        public string GetDataStoragePath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// Reads the Android ID setting through the application's content resolver and returns it
        /// unchanged.
        /// </summary>
        public string GetMachineId()
        {
            var aid = Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Settings.Secure.AndroidId);
            return aid;
        }

        /// <summary>
        /// Yields the text "Android: " followed by the device model string from Build.Model.
        /// </summary>
        public string GetMachineName()
        {
            return "Android: " + Android.OS.Build.Model;
        }

        public string GetRoamingDataPath()
        {
            return GetDataStoragePath();
        }

        public string GetTempStoragePath()
        {
            return Path.GetTempPath();
        }

        /// <summary>
        /// Reports every server as reachable without contacting it; serverName is not read.
        /// </summary>
        public bool IsServerAvailable(string serverName)
        {
            return true;
        }

        /// <summary>
        /// Opens the file in whatever app handles its type, logging any failure while starting the
        /// activity rather than throwing it.
        /// </summary>
        public void StartAssociatedApplication(string filename)
        {
            Logger.Info("Enter: StartAssociatedApplication, file:" + filename);

            var jFile = new Java.IO.File(filename);
            // The file becomes a content URI through the app's FileProvider authority; this call
            // lies outside the try, so an exception from it reaches the caller.
            var contentUri = FileProvider.GetUriForFile(Android.App.Application.Context, "com.dorveren.lnmobileservice.fileprovider", jFile);

            Logger.Info("Content Uri:" + contentUri.ToString());

            // Get the file's content type by extension.
            var extension = Path.GetExtension(filename).ToLower();
            // MimeTypeMap expects the extension without its dot, so ".PDF" ends up as "pdf".
            if(extension.StartsWith("."))
            {
                extension = extension.Substring(1);
            }
            // An unknown extension yields a null type here, which is passed to the intent as is.
            var mimeType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension);
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(contentUri, mimeType);
            // NewTask is needed because the activity is started from the application context
            // rather than an activity; the grant flags let the receiving app read and write the
            // content URI.
            intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.NewDocument | ActivityFlags.GrantWriteUriPermission | ActivityFlags.GrantReadUriPermission);

            try
            {
                Android.App.Application.Context.StartActivity(intent);
            }
            catch (Exception e)
            {
                Logger.Error("Starting associated application failed:", e);
            }
        }

        /// <summary>
        /// Delegates to the location provider registered on Module; without one, the result carries
        /// the DisabledUnsupported error instead of a position.
        /// </summary>
        public GeoLocationResult GetGeoLocation()
        {
            if (Module.LocationProvider != null)
                return Module.LocationProvider.GetGeoLocation();
            else
                return new GeoLocationResult() { ErrorType = GeoLocationError.DisabledUnsupported };
        }

        /// <summary>
        /// nameof yields the fixed string "Android" at compile time, whatever the enum member's
        /// value.
        /// </summary>
        public string GetPlatform()
        {
            return nameof(UserAgentAndPlatform.Android);
        }
        /// <summary>
        /// Returns the device API level as text, for example "33".
        /// </summary>
        public string GetPlatformVersionNumber()
        {
            return Build.VERSION.Sdk;
        }
        /// <summary>
        /// Looks up this app's own package with no extra flags and returns its integer version code
        /// as text.
        /// </summary>
        public string GetBuild()
        {
            PackageManager manager = Android.App.Application.Context.ApplicationContext.PackageManager;
            PackageInfo info = manager.GetPackageInfo(
                Android.App.Application.Context.ApplicationContext.PackageName, 0);

            return info.VersionCode.ToString();
        }
        /// <summary>
        /// Same lookup as GetBuild, returning the human-readable version name instead.
        /// </summary>
        public string GetVersionName()
        {
            PackageManager manager = Android.App.Application.Context.ApplicationContext.PackageManager;
            PackageInfo info = manager.GetPackageInfo(
                Android.App.Application.Context.ApplicationContext.PackageName, 0);

            return info.VersionName;
        }
        /// <summary>
        /// Hands the file to another app with a send intent carrying the content URI as its stream;
        /// the optional title travels as the subject only when it is not null.
        /// </summary>
        public void ShareFileThroughOtherApplication(string filename, string title = null)
        {

            var jFile = new Java.IO.File(filename);
            // Same FileProvider authority as StartAssociatedApplication and, likewise, outside the
            // try.
            var contentUri = FileProvider.GetUriForFile(Android.App.Application.Context, "com.dorveren.lnmobileservice.fileprovider", jFile);

            Logger.Info("Share Content Uri:" + contentUri.ToString());
            var sendIntent = new Intent();
            sendIntent.SetAction(Intent.ActionSend);
            // The type is taken from the file's extension, with "*/*" when it is not known.
            var shareType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(Path.GetExtension(filename).TrimStart('.').ToLower()) ?? "*/*";
            // For "Report.PDF" the extension becomes "pdf" before the lookup.
            sendIntent.SetType(shareType);
            sendIntent.PutExtra(Intent.ExtraStream, contentUri);
            if (title != null)
            {
                sendIntent.PutExtra(Intent.ExtraSubject, title);
            }
            // Flags as in StartAssociatedApplication: a new task for the application context and
            // URI grants for the receiver.
            sendIntent.SetFlags(ActivityFlags.NewTask | ActivityFlags.NewDocument | ActivityFlags.GrantWriteUriPermission | ActivityFlags.GrantReadUriPermission);
            try
            {
                Android.App.Application.Context.StartActivity(sendIntent);
            }
            catch (Exception e)
            {
                Logger.Error("Starting share application failed:", e);
            }

        }
        /// <summary>
        /// The using block disposes the Encryption object once the key has been read.
        /// </summary>
        public string GetProtectionKey()
        {
            using (Encryption enc = new Encryption())
            {
                return enc.GetProtectionKey();
            }
        }
        
        /// <summary>
        /// Returns whether dialing can be handed off: false when neither a dialer app nor telephony
        /// hardware exists, or when starting the activity fails.
        /// </summary>
        public bool Dial(string number)
        {
            var dial = new Intent();
            dial.SetAction(Intent.ActionDial);
            // An empty or null number only probes capability: it returns true without starting
            // anything, provided a dialer activity resolves or the telephony manager reports a
            // phone type.
            if (IsIntentAvailable(dial))
            {
                if (String.IsNullOrEmpty(number))
                {
                    return true;
                }
            }
            else
            {
                var tm = TelephonyManager.FromContext(Android.App.Application.Context);
                // With no dialer app found, telephony hardware still lets a non-empty number go on
                // to the intent below; PhoneType.None ends with false.
                if (tm.PhoneType != PhoneType.None)
                {
                    if (String.IsNullOrEmpty(number))
                    {
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            // For example "0123" gives "tel:0123"; ActionDial fills in the dialer and does not
            // place the call itself.
            var contentUri = Android.Net.Uri.Parse("tel:" + number);
            Logger.Info("Dial Uri:" + contentUri.ToString());
            dial.SetData(contentUri);
            dial.SetFlags(ActivityFlags.NewDocument | ActivityFlags.NewTask);
            try
            {
                Android.App.Application.Context.StartActivity(dial);
            }
            catch (Exception e)
            {
                Logger.Error("Dial number failed:", e);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Checks for an app that accepts message/rfc822 sends; none gives false, and an empty or
        /// null address returns true without opening anything.
        /// </summary>
        public bool Email(string address)
        {
            var email = new Intent();
            email.SetAction(Intent.ActionSend);
            email.SetType("message/rfc822");
            if (IsIntentAvailable(email))
            {
                if (String.IsNullOrEmpty(address))
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
            Logger.Info("Email address:" + address.ToString());
            // The address goes in as a one-element recipient array, the form ExtraEmail takes.
            email.PutExtra(Intent.ExtraEmail, new string[] { address });
            email.SetFlags(ActivityFlags.NewDocument | ActivityFlags.NewTask);
            try
            {
                Android.App.Application.Context.StartActivity(email);
            }
            catch (Exception e)
            {
                Logger.Error("Send email failed:", e);
                return false;
            }
            return true;
        }
        /// <summary>
        /// ResolveActivity returns null when no activity matches the intent; MatchAll asks the
        /// platform not to filter the matches.
        /// </summary>
        private static bool IsIntentAvailable(Intent intent)
        {
            return (Android.App.Application.Context.PackageManager.ResolveActivity(intent, PackageInfoFlags.MatchAll) != null);
        }
        
        /// <summary>
        /// Classifies current connectivity as WifiOrEthernet, Mobile or NotConnected; any exception
        /// along the way yields WifiOrEthernet.
        /// </summary>
        public Common.Interfaces.NetworkType GetDataNetworkType(string address)
        {
            try
            {
                // address - may be used later in case we have 3rd party handlers needs host-or-ip distinction
                // but for native app we check only internet state globally

                if (this._connectivityManager == null)
                    this._connectivityManager = (ConnectivityManager)Android.App.Application.Context.GetSystemService("connectivity");
                // for vs-android emulator this api not returns internet connection state.. 
                // need to use command prompt via: '%programfiles(x86)%\Android\android-sdk\platform-tools\adb.exe' shell cmd connectivity airplane-mode enable
                // state will back if we disable airplane via same command... but no internet still
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                {
                    // Newer API levels inspect every network the system knows, not only the active
                    // one.
                    var activeNetworks = this._connectivityManager.GetAllNetworks();

                    // The device may have several connected networks. Any non-cellular transport
                    // wins over cellular, so Wi-Fi plus mobile reports WifiOrEthernet.
                    if (activeNetworks != null && activeNetworks.Length > 0)
                    {

                        bool mobile = false;
                        bool internet = false;

                        foreach (var network in activeNetworks)
                        {
                            // Networks whose info is missing or not connected are skipped before
                            // their transports are checked.
                            var ni = this._connectivityManager.GetNetworkInfo(network);

                            if (ni == null)
                                continue;
                            if (!ni.IsConnected)
                                continue;

                            NetworkCapabilities nc = this._connectivityManager.GetNetworkCapabilities(network);

                            if (nc != null)
                            {
                                if (nc.HasTransport(TransportType.Cellular))
                                {
                                    mobile = true;
                                }

                                // VPN and Bluetooth count with Wi-Fi and Ethernet as the
                                // non-mobile class, so a VPN over cellular reports WifiOrEthernet.
                                if (nc.HasTransport(TransportType.Wifi) || nc.HasTransport(TransportType.Ethernet) ||
                                    nc.HasTransport(TransportType.Vpn) || nc.HasTransport(TransportType.Bluetooth))
                                {
                                    internet = true;
                                }
                            }
                        }

                        // If there are no connected networks, or none has capabilities, execution
                        // falls through to NotConnected.
                        if (internet)
                            return Common.Interfaces.NetworkType.WifiOrEthernet;
                        else if (mobile)
                            return Common.Interfaces.NetworkType.Mobile;
                    }
                }
                else
                {
                    // Older API levels look only at the active network and map its fixed
                    // connectivity type.
                    if (this._connectivityManager.ActiveNetworkInfo != null)
                    {
                        if (this._connectivityManager.ActiveNetworkInfo.IsConnected)
                        {
                            ConnectivityType connectivityType = this._connectivityManager.ActiveNetworkInfo.Type;
                            switch (connectivityType)
                            {
                                case ConnectivityType.Mobile:
                                case ConnectivityType.MobileDun:
                                case ConnectivityType.MobileHipri:
                                // WiMAX is grouped with the cellular types.
                                case ConnectivityType.Wimax:
                                    return Common.Interfaces.NetworkType.Mobile;
                                case ConnectivityType.Wifi:
                                case ConnectivityType.Bluetooth:
                                case ConnectivityType.Ethernet:
                                case ConnectivityType.Vpn:
                                    return Common.Interfaces.NetworkType.WifiOrEthernet;
                                default:
                                    {
                                        // Unlisted types are classified by a case-insensitive
                                        // substring of the type name. Anything unmatched ends as
                                        // NotConnected.
                                        string typeName = this._connectivityManager.ActiveNetworkInfo.TypeName;
                                        if (string.IsNullOrWhiteSpace(typeName) == false)
                                        {
                                            // Lowercasing lets a type name such as "Mobile_Extra"
                                            // match "mobile" and report Mobile.
                                            var lowerTypeName = typeName.ToLowerInvariant();

                                            // The checks run in this order, so a name containing
                                            // both "mobile" and "wifi" reports Mobile.
                                            if (lowerTypeName.Contains("mobile"))
                                                return Common.Interfaces.NetworkType.Mobile;
                                            if (lowerTypeName.Contains("wimax"))
                                                return Common.Interfaces.NetworkType.Mobile;
                                            if (lowerTypeName.Contains("wifi"))
                                                return Common.Interfaces.NetworkType.WifiOrEthernet;
                                            if (lowerTypeName.Contains("ethernet"))
                                                return Common.Interfaces.NetworkType.WifiOrEthernet;
                                            if (lowerTypeName.Contains("bluetooth"))
                                                return Common.Interfaces.NetworkType.WifiOrEthernet;
                                        }
                                        break;
                                    }
                            }
                        }
                    }
                }

                return Common.Interfaces.NetworkType.NotConnected;
            }
            catch (Exception) { }
            // Reached only from the catch, so a failure in any query reports a usable connection
            // rather than NotConnected.
            return Common.Interfaces.NetworkType.WifiOrEthernet;
        }

        /// <summary>
        /// Holds a partial wake lock, which keeps the CPU running while the screen may turn off,
        /// plus a full Wi-Fi lock, both labelled with tag.
        /// </summary>
        public void StartWakeLock(string tag)
        {
            // The locks are created only on the first start. A lock that is already held is not
            // acquired again, so a single stop releases it.
            if (_wakeLock == null)
            {
                var powerManager = (PowerManager)Android.App.Application.Context.GetSystemService(Context.PowerService);
                var wifiManager = (WifiManager)Android.App.Application.Context.GetSystemService(Context.WifiService);
                _wakeLock = powerManager.NewWakeLock(WakeLockFlags.Partial, tag);
                _wifiLock = wifiManager.CreateWifiLock(WifiMode.Full, tag);
            }
            if (!_wakeLock.IsHeld)
                _wakeLock.Acquire();
            // Recreates the Wi-Fi lock when StopWakeLock released and cleared it while keeping an
            // unheld wake lock object.
            if (_wifiLock == null)
            {
                var wifiManager = (WifiManager)Android.App.Application.Context.GetSystemService(Context.WifiService);
                _wifiLock = wifiManager.CreateWifiLock(WifiMode.Full, tag);
            }
            if (!_wifiLock.IsHeld)
                _wifiLock.Acquire();
        }

        /// <summary>
        /// Releases each held lock and drops it so the next start creates a fresh one; a lock that
        /// is not held keeps its object.
        /// </summary>
        public void StopWakeLock()
        {
            if (_wakeLock != null)
            {
                if (_wakeLock.IsHeld)
                {
                    _wakeLock.Release();
                    _wakeLock = null;
                }
            }
            if (_wifiLock != null)
            {
                if (_wifiLock.IsHeld)
                {
                    _wifiLock.Release();
                    _wifiLock = null;
                }
            }
        }

        /// <summary>
        /// Window flags are changed on the UI thread through Module.MainActivity, so a call from
        /// another thread posts the change and returns before it is applied; KeepScreenOn holds the
        /// display on while the window is visible and TurnScreenOn wakes it.
        /// </summary>
        public void StartScreenOn()
        {
            Module.MainActivity.RunOnUiThread(() =>
            {
                Module.MainActivity.Window.AddFlags(WindowManagerFlags.KeepScreenOn | WindowManagerFlags.TurnScreenOn);
            });
        }

        /// <summary>
        /// Clears the same two flags on the UI thread, undoing StartScreenOn.
        /// </summary>
        public void StopScreenOn()
        {
            Module.MainActivity.RunOnUiThread(() =>
            {
                Module.MainActivity.Window.ClearFlags(WindowManagerFlags.KeepScreenOn | WindowManagerFlags.TurnScreenOn);
            });
        }
        
        /// <summary>
        /// Clears every cookie in the process-wide WebView cookie store.
        /// </summary>
        public void RemoveAllCookies()
        {
            CookieManager.Instance.RemoveAllCookie();
        }

        /// <summary>
        /// Each read creates a new MDMRetrieverDroid, so callers share no instance.
        /// </summary>
        public IMDMRetriever MDMRetriever
        {
            get
            {
                return new MDMRetrieverDroid();
            }
        }
        
        /// <summary>
        /// Hands conversion to HtmlToPdfConverter; the outcome arrives through callBack as a bool.
        /// </summary>
        public void ConvertHtmlToPdf(string htmlString, string pdfFilePath, Action<bool> callBack)
        {
            HtmlToPdfConverter.ConvertString(htmlString, pdfFilePath, callBack);
        }
    }
}
