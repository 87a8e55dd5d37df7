// Stand-in for the Android device: does what MainActivity and Module.Init do there (the platform
// registrations, Forms set up, new App()) and shows the app as text (TextScreen) on this machine.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Dorveren.MobileX.MobileService;
using Xamarin.Forms;

namespace Dorveren.MobileX.Host
{
    internal static class Program
    {
        private const string Usage = "usage: Host --data <folder> [--location <latitude>,<longitude>]";

        private static int Main(string[] args)
        {
            var at = Array.IndexOf(args, "--data");
            if (at < 0 || at + 1 >= args.Length)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            Module.Init(args[at + 1]);
            var location = Array.IndexOf(args, "--location");
            if (location >= 0 && location + 1 < args.Length)
            {
                var degrees = args[location + 1].Split(',');
                Module.Location = new Common.GeoLocationResult { Latitude = double.Parse(degrees[0], CultureInfo.InvariantCulture), Longitude = double.Parse(degrees[1], CultureInfo.InvariantCulture) };
            }

            // The app's temp path is its own, as on the device.
            var temp = Directory.CreateDirectory(Path.Combine(Module.Folder, "temp")).FullName;
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            TextScreen.Run(CreateApp, Console.In, Console.Out, Console.IsInputRedirected);
            return 0;
        }

        /// <summary>MainActivity's part around LoadApplication(new App()), on the main thread after Forms is set up.</summary>
        private static Application CreateApp()
        {
#pragma warning disable SYSLIB0014
            ServicePointManager.ServerCertificateValidationCallback = CertificateValidation.CertificateValidationCallBack;
#pragma warning restore SYSLIB0014
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => PassUnhandledException(e.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (sender, e) => PassUnhandledException(e.Exception);
            App.DisplayScreenWidth = Device.Info.ScaledScreenSize.Width;
            App.DisplayScreenHeight = Device.Info.ScaledScreenSize.Height;
            App.DisplayScaleFactor = Device.Info.ScalingFactor;
            return new App();
        }

        private static void PassUnhandledException(Exception e)
        {
            Device.BeginInvokeOnMainThread(() => (Application.Current as App)?.OnUnhandledException(e));
        }
    }
}
