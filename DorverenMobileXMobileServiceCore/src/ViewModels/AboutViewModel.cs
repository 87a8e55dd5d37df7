/*
 * Supplies the About screen: the app version and build read from the platform service, a fixed
 * legal notice, and a list of third-party libraries with their versions and licence links. The
 * constructor resolves the platform service from the TinyIoC container, then builds the library
 * list once and sorts it into an observable collection by Importance and then by name. Licenses
 * and StandardLicenseUris hold the shared licence names and a licence URL reused by several
 * entries. UsedProduct gives each entry a default Importance of 100.
 */
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using System.Collections.ObjectModel;
using System.Linq;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Lib;


namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class AboutViewModel : ViewModel
    {
        /// <summary>
        /// Set once in the constructor. VersionName and Build both read through it, so it must be
        /// resolvable before this view model is created.
        /// </summary>
        private Common.Interfaces.ICommonPlatform _platform;

        /// <summary>
        /// The platform service is resolved first and the list is built after it. Lower Importance
        /// sorts first: only Xamarin.Forms sets Importance to 1, so it leads. The rest all keep the
        /// default of 100 and follow in name order, for example Newtonsoft.Json before PCLCrypto.
        /// </summary>
        public AboutViewModel() : base()
        {
            _platform = TinyIoC.TinyIoCContainer.Current.Resolve<Common.Interfaces.ICommonPlatform>();
            // The collection is filled only here, so later changes to GetUsedProducts appear only
            // in newly created view models. A malformed URL string in any entry throws
            // UriFormatException at this point.
            UsedProducts = new ObservableCollection<UsedProduct>(GetUsedProducts().OrderBy(x => x.Importance).ThenBy(x => x.Name));
        }

        /// <summary>
        /// This class holds no subscription or resource of its own, so the override does nothing.
        /// </summary>
        public override void Dispose()
        {

        }

        /// <summary>
        /// The public setter lets the whole list be replaced; the constructor sets it to the sorted
        /// collection.
        /// </summary>
        public ObservableCollection<UsedProduct> UsedProducts { get; set; }

        /// <summary>
        /// Asks the platform on every read instead of caching the value.
        /// </summary>
        public string VersionName
        {
            get
            {
                return _platform.GetVersionName();
            }
        }

        /// <summary>
        /// Like VersionName, this is read from the platform each time it is accessed.
        /// </summary>
        public string Build
        {
            get
            {
                return _platform.GetBuild();
            }
        }

        public string Notice { get { return "NOTICE \nTHIS SOFTWARE IS THE PROPERTY OF AND CONTAINS CONFIDENTIAL INFORMATION OF DORVEREN AND/OR ITS AFFILIATES OR SUBSIDIARIES AND SHALL NOT BE DISCLOSED WITHOUT PRIOR WRITTEN PERMISSION. LICENSED CUSTOMERS MAY COPY AND ADAPT THIS SOFTWARE FOR THEIR OWN USE IN ACCORDANCE WITH THE TERMS OF THEIR SOFTWARE LICENSE AGREEMENT. ALL OTHER RIGHTS RESERVED. \n(c) COPYRIGHT 2018 DORVEREN. ALL RIGHTS RESERVED. THE WORD AND DESIGN MARKS SET FORTH HEREIN ARE TRADEMARKS AND/OR REGISTERED TRADEMARKS OF DORVEREN AND/OR ITS AFFILIATES AND SUBSIDIARIES. ALL RIGHTS RESERVED. ALL OTHER TRADEMARKS LISTED HEREIN ARE THE PROPERTY OF THEIR RESPECTIVE OWNERS."; } }

        /// <summary>
        /// Returns a new list on each call, in declaration order, and leaves display ordering to
        /// the constructor. No entry sets Description or Authors, so both stay null, and Importance
        /// is set only for Xamarin.Forms.
        /// </summary>
        private List<UsedProduct> GetUsedProducts()
        {
            // Each Add below appends one library. The three Serilog entries share
            // StandardLicenseUris.URI_APACHE_2 as their licence link, while every other entry
            // gives its own licence URL.
            List<UsedProduct> usedProducts = new List<UsedProduct>();

            //Xamarin.Forms
            usedProducts.Add(new UsedProduct
            {
                Name = "Xamarin.Forms",
                Version = "5.0.0.2125",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://licenses.nuget.org/MIT"),
                ProjectUrl = new Uri("https://www.xamarin.com/forms"),
                Importance = 1
            });

            //PCLCrypto
            usedProducts.Add(new UsedProduct
            {
                Name = "PCLCrypto",
                Version = "2.1.32-alpha",
                License = Licenses.LICENSE_MS_PL,
                LicenseUrl = new Uri("https://raw.githubusercontent.com/AArnott/PCLCrypto/313d8a787a/LICENSE"),
                ProjectUrl = new Uri("https://github.com/aarnott/pclcrypto/")
            });

            //SeriLog
            usedProducts.Add(new UsedProduct
            {
                Name = "SeriLog",
                Version = "2.5.0",
                License = Licenses.LICENSE_APACHE_2,
                LicenseUrl = new Uri(StandardLicenseUris.URI_APACHE_2),
                ProjectUrl = new Uri("https://github.com/serilog/serilog")
            });

            //Serilog.Sinks.Debug
            usedProducts.Add(new UsedProduct
            {
                Name = "SeriLog.Sinks.Debug",
                Version = "1.0.0",
                License = Licenses.LICENSE_APACHE_2,
                LicenseUrl = new Uri(StandardLicenseUris.URI_APACHE_2),
                ProjectUrl = new Uri("https://github.com/serilog/serilog-sinks-debug")
            });

            //Serilog Sinks File
            usedProducts.Add(new UsedProduct
            {
                Name = "SeriLogs.Sinks.File",
                Version = "3.2.0",
                License = Licenses.LICENSE_APACHE_2,
                LicenseUrl = new Uri(StandardLicenseUris.URI_APACHE_2),
                ProjectUrl = new Uri("https://serilog.net/")
            });

            //SQLite-Net PCL SQLite-net is an open source, minimal library to allow .NET, Mono, Xamarin, and .NET Core applications to store data in SQLite 3 databases.
            usedProducts.Add(new UsedProduct
            {
                Name = "sqlite-net-pcl",
                Version = "1.8.116",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://github.com/praeclarum/sqlite-net/blob/master/LICENSE.txt"),
                ProjectUrl = new Uri("https://github.com/praeclarum/sqlite-net")
            });

            //Thinktecture.IdentityModel.Client OIDC & OAuth framework for ASP.NET and WCF
            usedProducts.Add(new UsedProduct
            {
                Name = "Thinktecture.IdentityModel.Client",
                Version = "4.0.1",
                License = Licenses.LICENSE_BSD3,
                LicenseUrl = new Uri("https://github.com/IdentityModel/Thinktecture.IdentityModel/blob/master/LICENSE"),
                ProjectUrl = new Uri("https://github.com/IdentityModel/Thinktecture.IdentityModel")
            });

            //Toast
            usedProducts.Add(new UsedProduct
            {
                Name = "Toast.iOS",
                Version = "1.2.0",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://github.com/andrius-k/Toast/blob/master/LICENSE.md"),
                ProjectUrl = new Uri("https://github.com/andrius-k/Toast")
            });

            //Rg.Plugins.Popup A simple and elegant "Popup" control plugin for Xamarin.Forms.
            usedProducts.Add(new UsedProduct
            {
                Name = "Rg.Plugins.Popup",
                Version = "2.0.0.13",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://github.com/rotorgames/Rg.Plugins.Popup/blob/master/LICENSE.md"),
                ProjectUrl = new Uri("https://github.com/rotorgames/Rg.Plugins.Popup")
            });

            //Xam.Plugin.PopupMenu
            usedProducts.Add(new UsedProduct
            {
                Name = "Xam.Plugin.PopupMenu",
                Version = "1.1.0",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://github.com/SKLn-Rad/Xam.Plugin.PopupMenu/blob/master/LICENSE"),
                ProjectUrl = new Uri("https://github.com/SKLn-Rad/Xam.Plugin.PopupMenu")
            });

            //Xam.Plugin.Media
            usedProducts.Add(new UsedProduct
            {
                Name = "Xam.Plugin.Media",
                Version = "5.0.1",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://github.com/jamesmontemagno/MediaPlugin/blob/master/LICENSE"),
                ProjectUrl = new Uri("https://github.com/jamesmontemagno/MediaPlugin")
            });

            //SkiaSharp
            usedProducts.Add(new UsedProduct
            {
                Name = "SkiaSharp",
                Version = "2.88.1",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://github.com/mono/SkiaSharp/blob/master/LICENSE.md"),
                ProjectUrl = new Uri("https://github.com/mono/SkiaSharp")
            });

            //SkiaSharp.Views.Forms
            usedProducts.Add(new UsedProduct
            {
                Name = "SkiaSharp.Views.Forms",
                Version = "2.88.1",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://github.com/mono/SkiaSharp/blob/main/LICENSE.md"),
                ProjectUrl = new Uri("https://github.com/mono/SkiaSharp")
            });

            //ZXing.Net.Mobile.Forms
            usedProducts.Add(new UsedProduct
            {
                Name = "ZXing.Net.Mobile.Forms",
                Version = "2.4.1",
                License = Licenses.LICENSE_APACHE_2,
                LicenseUrl = new Uri("https://github.com/Redth/ZXing.Net.Mobile/blob/master/LICENSE.txt"),
                ProjectUrl = new Uri("https://github.com/Redth/ZXing.Net.Mobile")
            });

            //ZXing.Net.Mobile
            usedProducts.Add(new UsedProduct
            {
                Name = "ZXing.Net.Mobile",
                Version = "2.4.1",
                License = Licenses.LICENSE_APACHE_2,
                LicenseUrl = new Uri("https://github.com/micjahn/ZXing.Net/blob/master/COPYING"),
                ProjectUrl = new Uri("https://github.com/Redth/ZXing.Net.Mobile")
            });

            //Plugin.Permissions
            usedProducts.Add(new UsedProduct
            {
                Name = "Plugin.Permissions",
                Version = "6.0.1",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://github.com/jamesmontemagno/PermissionsPlugin/blob/master/LICENSE"),
                ProjectUrl = new Uri("https://github.com/jamesmontemagno/PermissionsPlugin")
            });

            //Xamarin.Android.Support.Core.Utils
            usedProducts.Add(new UsedProduct
            {
                Name = "Xamarin.Android.Support.Core.Utils",
                Version = "28.0.0.3",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://github.com/xamarin/AndroidSupportComponents/blob/master/LICENSE.md"),
                ProjectUrl = new Uri("https://github.com/xamarin/AndroidSupportComponents/")
            });

            //Newtonsoft.Json
            usedProducts.Add(new UsedProduct
            {
                Name = "Newtonsoft.Json",
                Version = "13.0.1",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://raw.githubusercontent.com/JamesNK/Newtonsoft.Json/master/LICENSE.md"),
                ProjectUrl = new Uri("https://www.newtonsoft.com/json")
            });

            //Xamarin.Controls.SignaturePad.Forms
            usedProducts.Add(new UsedProduct
            {
                Name = "Xamarin.Controls.SignaturePad.Forms",
                Version = "3.0.0",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://github.com/xamarin/SignaturePad/blob/master/LICENSE"),
                ProjectUrl = new Uri("https://github.com/xamarin/SignaturePad")
            });

            //Xamarin.Essentials
            usedProducts.Add(new UsedProduct
            {
                Name = "Xamarin.Essentials",
                Version = "1.7.5",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://www.nuget.org/packages/Xamarin.Essentials/1.7.5/license"),
                ProjectUrl = new Uri("https://github.com/xamarin/Essentials")
            });

            //Plugin.CurrentActivity
            usedProducts.Add(new UsedProduct
            {
                Name = "Plugin.CurrentActivity",
                Version = "2.1.0.4",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://github.com/jamesmontemagno/CurrentActivityPlugin/blob/master/LICENSE"),
                ProjectUrl = new Uri("https://github.com/jamesmontemagno/CurrentActivityPlugin")
            });

            //TimeZoneConverter
            usedProducts.Add(new UsedProduct
            {
                Name = "TimeZoneConverter",
                Version = "3.5.0",
                License = Licenses.LICENSE_MIT,
                LicenseUrl = new Uri("https://github.com/mattjohnsonpint/TimeZoneConverter/blob/main/LICENSE.txt"),
                ProjectUrl = new Uri("https://github.com/mattjohnsonpint/TimeZoneConverter")
            });

            // The list goes back unsorted; the constructor does the sorting.
            return usedProducts;
        }
    }

    /// <summary>
    /// Describes one third-party library on the About screen; Importance and Name decide where it
    /// appears in the list.
    /// </summary>
    public class UsedProduct
    {
        /// <summary>
        /// Used as the secondary sort key, compared with the default string ordering.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; set; }
        public string Authors { get; set; }
        /// <summary>
        /// Free-form text that is never parsed, so a value such as "2.1.32-alpha" is kept exactly
        /// as written.
        /// </summary>
        public string Version { get; set; }
        public string License { get; set; }
        public Uri LicenseUrl { get; set; }
        public Uri ProjectUrl { get; set; }
        /// <summary>
        /// Lower values sort earlier; the constructor sets the default.
        /// </summary>
        public int Importance { get; set; }

        public UsedProduct()
        {
            // A default of 100 puts any entry that does not set Importance after an entry set
            // lower, such as Xamarin.Forms at 1.
            Importance = 100;
        }
    }

    /// <summary>
    /// Short licence names shown as text; entries store these strings in UsedProduct.License,
    /// separate from the licence URLs.
    /// </summary>
    public class Licenses
    {
        public const string LICENSE_MIT = "MIT";
        public const string LICENSE_APACHE_2 = "Apache 2";
        public const string LICENSE_MS_PL = "Ms-PL";
        public const string LICENSE_BSD3 = "BSD 3";
    }

    /// <summary>
    /// Licence URL strings shared between entries; each one becomes a Uri only where an entry uses
    /// it.
    /// </summary>
    public class StandardLicenseUris
    {
        public const string URI_MIT = "https://opensource.org/licenses/MIT";
        public const string URI_APACHE_2 = "http://www.apache.org/licenses/LICENSE-2.0";
    }
}
