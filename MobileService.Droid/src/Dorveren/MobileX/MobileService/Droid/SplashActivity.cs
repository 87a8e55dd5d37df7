/*
 * Launcher activity shown with the splash theme that immediately starts MainActivity. NoHistory
 * keeps it off the back stack, so Back never returns to it.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Dorveren.MobileX.MobileService.Droid
{
    [Activity(Label = "Mobile Service", Icon = "@drawable/icon", Theme = "@style/Theme.Splash", MainLauncher = true, NoHistory = true,
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            StartActivity(typeof(MainActivity));
        }
    }
}
