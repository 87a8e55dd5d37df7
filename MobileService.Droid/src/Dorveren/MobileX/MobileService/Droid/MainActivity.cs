/*
 * Hosts the Xamarin.Forms app as its Android activity, and reports the device location through
 * GetGeoLocation. OnCreate sets up the plugins and the display metrics, hooks global exception
 * handlers that log and forward to the Forms App, then loads the App. The activity lifecycle
 * starts and stops location updates and pairs MDM subscription with unsubscription. The location
 * members share _locationManager, _locationProvider and _locationListening, and GetGeoLocation
 * reads the provider's last known fix rather than waiting for a callback.
 */
using System;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;
using Java.Lang;
using Android.Provider;
using Xamarin.Essentials;
using Plugin.Media;
using Android;
using Android.Graphics;
using Android.Views.InputMethods;
using System.Net;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Droid;

namespace Dorveren.MobileX.MobileService.Droid
{
    [Activity(Label = "Mobile Service", Icon = "@drawable/icon", Theme = "@style/MainTheme", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity, ILocationProvider, ILocationListener
    {
        /// <summary>
        /// Created lazily and only in GetGeoLocation. Until then StartLocationListener does
        /// nothing, so OnResume starts updates only after the first location request.
        /// </summary>
        private LocationManager _locationManager;
        private string _locationProvider;
        /// <summary>
        /// True only between a successful RequestLocationUpdates and RemoveUpdates. It prevents a
        /// second registration and a removal when nothing is registered.
        /// </summary>
        private bool _locationListening;

        protected override void OnCreate(Bundle bundle)
        {
            // These are assigned before base.OnCreate so the base activity uses them when it sets
            // up.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;
            base.OnCreate(bundle);

            // Between them, the three hooks cover exceptions on managed threads, faulted tasks
            // that were never observed, and exceptions raised through the Android runtime. Each
            // one logs the exception and forwards it to the App.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironment_UnhandledExceptionRaiser;

            Xamarin.Essentials.Platform.Init(this, bundle);
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Init(this, bundle);

            Module.Init(this, Android.App.Application.Context);
            Rg.Plugins.Popup.Popup.Init(this);
            ZXing.Net.Mobile.Forms.Android.Platform.Init();

            // Pixels are converted to density-independent units. For example, 1080 pixels at
            // Density 3.0 gives a DisplayScreenWidth of 360.
            App.DisplayScreenWidth = (double)Resources.DisplayMetrics.WidthPixels / Resources.DisplayMetrics.Density;
            App.DisplayScreenHeight = (double)Resources.DisplayMetrics.HeightPixels / Resources.DisplayMetrics.Density;
            App.DisplayScaleFactor = Resources.DisplayMetrics.Density;

#pragma warning disable CS0618
            // Replaces the process-wide server certificate callback with the shared one; the
            // obsolete-API warning is suppressed only around this line.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = CertificateValidation.CertificateValidationCallBack;
#pragma warning restore CS0618

            // Forms must be initialised before LoadApplication constructs the App.
            global::Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());
        }

        /// <summary>
        /// Passes the results to Plugin.Permissions so that its pending permission requests
        /// complete.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // If ExceptionObject is not an Exception, the as cast yields null, and null is what
            // gets logged and forwarded.
            Logger.Error(e.ExceptionObject as System.Exception);
            Logger.Error("Is terminating: " + e.IsTerminating.ToString());
            PassUnhandledException(e.ExceptionObject as System.Exception);
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Logger.Error(e.Exception);
            PassUnhandledException(e.Exception);
        }

        private void AndroidEnvironment_UnhandledExceptionRaiser(object sender, RaiseThrowableEventArgs e)
        {
            Logger.Error(e.Exception);
            PassUnhandledException(e.Exception);
        }

        /// <summary>
        /// The null-conditional call skips forwarding when there is no current application or it is
        /// not an App.
        /// </summary>
        private void PassUnhandledException(System.Exception e)
        {
            (Xamarin.Forms.Application.Current as App)?.OnUnhandledException(e);
        }

        protected override void OnStart()
        {
            // This is paired with Unsubscribe in OnStop.
            MDMRetrieverDroid.Instance?.Subscribe(false);
            base.OnStart();
        }

        protected override void OnResume()
        {
            // Location updates follow the foreground: they start on resume and stop on pause.
            base.OnResume();
            StartLocationListener();
        }

        protected override void OnPause()
        {
            base.OnPause();
            StopLocationListener();
        }

        protected override void OnStop()
        {
            MDMRetrieverDroid.Instance?.Unsubscribe();
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            // The popup plugin handles the back press first; base.OnBackPressed is passed in as
            // the fallback.
            Rg.Plugins.Popup.Popup.SendBackPressed(base.OnBackPressed);
        }

        #region ILocationProvider

        public GeoLocationResult GetGeoLocation()
        {
            // Time is stamped before any wait, so it records when the request began.
            var result = new GeoLocationResult() { Time = DateTime.UtcNow };

            if (_locationManager == null)
            {
                _locationManager = (LocationManager)GetSystemService(Service.LocationService);
            }

            // When no listener is running, the start is queued on the main thread and the caller
            // blocks for 5 seconds. The flag is then read again, and if it is still false the
            // result is DisabledUnsupported.
            if (!_locationListening)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    StartLocationListener();
                });
                System.Threading.Thread.Sleep(5000);
            }

            Android.Locations.Location loc = null;
            if (_locationListening)
            {
                // The listener callbacks below ignore updates; the coordinates come only from the
                // provider's cached last fix.
                loc = _locationManager.GetLastKnownLocation(_locationProvider);
                if (loc != null)
                {
                    result.Latitude = loc.Latitude;
                    result.Longitude = loc.Longitude;
                    result.Success = true;
                }
                else
                {
                    // A disabled provider is reported as DisabledUnsupported. A provider that is
                    // enabled but has no fix yet is reported as NotEstablished.
                    if (!_locationManager.IsProviderEnabled(_locationProvider))
                    {
                        result.ErrorType = GeoLocationError.DisabledUnsupported;
                    }
                    else
                    {
                        result.ErrorType = GeoLocationError.NotEstablished;
                    }
                }
            }
            else
            {
                result.ErrorType = GeoLocationError.DisabledUnsupported;
            }

            return result;
        }

        public void OnLocationChanged(Android.Locations.Location location)
        {
        }

        public void OnProviderDisabled(string provider)
        {
        }

        public void OnProviderEnabled(string provider)
        {
        }

        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras)
        {
        }

        private void StartLocationListener()
        {
            if (!_locationListening && _locationManager != null)
            {
                Logger.Info("StartLocationListener");
                // Because enabledOnly is true, disabled providers are never chosen. A null or
                // empty name, or the passive provider, is rejected, which leaves
                // _locationListening false.
                Criteria criteria = new Criteria() { Accuracy = Accuracy.Coarse };
                _locationProvider = _locationManager.GetBestProvider(criteria, true);
                if (!string.IsNullOrEmpty(_locationProvider) && !"passive".Equals(_locationProvider))
                {
                    // A minimum time and distance of 0 ask for updates as often as the provider
                    // produces them.
                    _locationManager.RequestLocationUpdates(_locationProvider, 0, 0, this);
                    Logger.Info("Using location provider: " + _locationProvider);
                    _locationListening = true;
                }
                else
                {
                    Logger.Info("No suitable location provider found");
                }
            }
        }

        private void StopLocationListener()
        {
            if (_locationListening)
            {
                Logger.Info("StopLocationListener");
                // This unregisters the activity from every provider it was registered with.
                _locationManager.RemoveUpdates(this);
                _locationListening = false;
            }
        }
        #endregion
    }
}
