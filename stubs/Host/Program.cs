// Stand-in for the Android device: does what MainActivity and Module.Init do there (the platform
// registrations, Forms set up, new App()) and shows the app as text (TextScreen) on this machine.
using System;
using Xamarin.Forms;

namespace Dorveren.MobileX.Host
{
    internal static class Program
    {
        private const string Usage = "usage: Host --data <folder>";

        private static int Main(string[] args)
        {
            var data = Array.IndexOf(args, "--data") is int at && at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
            if (data == null)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            TextScreen.Run(CreateApp, Console.In, Console.Out, Console.IsInputRedirected);
            return 0;
        }

        /// <summary>MainActivity's LoadApplication(new App()).</summary>
        private static Application CreateApp()
        {
            throw new InvalidOperationException("Dorveren.MobileX.MobileService.App is not written yet");
        }
    }
}
