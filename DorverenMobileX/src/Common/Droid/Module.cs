/*
 * Wires the Android platform into the shared code. It registers platform and file-system
 * implementations in TinyIoC and keeps the main activity and app context in static properties that
 * other classes read, so Init must run first.
 */
using System;
using Android.App;
using Android.Content;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Shared;

namespace Dorveren.MobileX.Common.Droid
{
    public class Module
    {
        public static void Init(Activity mainActivity, Context appContext)
        {
            TinyIoC.TinyIoCContainer.Current.Register<ICommonPlatform, PlatformDroid>();
            TinyIoC.TinyIoCContainer.Current.Register<IPlatformFileSystem, PlatformFileSystem>();

            MainActivity = mainActivity;
            AppContext = appContext;
            // Null when the activity does not implement ILocationProvider.
            LocationProvider = mainActivity as ILocationProvider;
        }

        public static Activity MainActivity { get; private set; }
        public static Context AppContext { get; private set; }

        public static ILocationProvider LocationProvider { get; set; }
    }
}
