// Stand-in for the platform part of Xamarin.Forms (what Forms.Init and the Android platform give
// Forms on the device): a main-thread loop, Device.PlatformServices, Device.Info, the system
// and system resources. There is no renderer; TextScreen
// shows the pages as text.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Dorveren.MobileX.Host
{
    /// <summary>
    /// The host's main (UI) thread: actions posted from any thread run on it one after another.
    /// It is also that thread's SynchronizationContext, so awaits in UI code come back to it.
    /// </summary>
    public sealed class MainLoop : SynchronizationContext
    {
        internal readonly BlockingCollection<Action> Actions = new BlockingCollection<Action>();

        public Thread Thread { get; } = Thread.CurrentThread;

        public bool IsInvokeRequired => Thread.CurrentThread != Thread;

        public void BeginInvoke(Action action) => Actions.Add(action);

        public override void Post(SendOrPostCallback d, object state) => Actions.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (!IsInvokeRequired)
            {
                d(state);
                return;
            }

            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                Actions.Add(() =>
                {
                    try { d(state); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
                if (error != null)
                {
                    throw error;
                }
            }
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>Device.PlatformServices on this machine.</summary>
    internal sealed class HostPlatformServices : IPlatformServices
    {
        private readonly MainLoop _loop;
        private readonly Action _quit;
        private readonly Action<string> _note;

        public HostPlatformServices(MainLoop loop, Action quit, Action<string> note)
        {
            _loop = loop;
            _quit = quit;
            _note = note;
        }

        public bool IsInvokeRequired => _loop.IsInvokeRequired;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// Always Light in this stub, whereas Android reports the device's current theme.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => _loop.BeginInvoke(action);

        public Ticker CreateTicker() => new HostTicker(_loop);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        /// <summary>The sizes Android gives the named font sizes.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        /// <summary>
        /// Returns Color.Default for every name, whereas Android looks up the named system color.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync(uri, cancellationToken);
                return new MemoryStream(await response.Content.ReadAsByteArrayAsync());
            }
        }

        /// <summary>
        /// Throws in this stub, whereas Android returns the app's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>
        /// Only records a note; Android starts an activity to open the URI.
        /// </summary>
        public void OpenUriAction(Uri uri) => _note("opens " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => _loop.BeginInvoke(() =>
            {
                if (!callback())
                {
                    timer.Dispose();
                }
            }), null, interval, interval);
        }

        public void QuitApplication() => _quit();

        /// <summary>
        /// Always a zero size, with nothing measured, unlike Android, which measures the view's
        /// native control.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            => new SizeRequest(Size.Zero);
    }

    /// <summary>Animation ticks, every 16 ms on the main loop while animations run.</summary>
    internal sealed class HostTicker : Ticker
    {
        private readonly MainLoop _loop;
        private Timer _timer;

        public HostTicker(MainLoop loop)
        {
            _loop = loop;
        }

        protected override void EnableTimer()
        {
            _timer = new Timer(_ => _loop.BeginInvoke(() => SendSignals()), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>A phone-sized screen (Android density 2.625).</summary>
    internal sealed class HostDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);

        public override Size ScaledScreenSize => new Size(1080 / ScalingFactor, 1920 / ScalingFactor);

        public override double ScalingFactor => 2.625;
    }

    internal sealed class HostSystemResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// An empty dictionary, whereas Android supplies the built-in Device.Styles entries.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    internal static class HeadlessForms
    {
        /// <summary>What Forms.Init does on the device, for the current thread's main loop.</summary>
        public static void Init(MainLoop loop, Action quit, Action<string> note)
        {
            Device.PlatformServices = new HostPlatformServices(loop, quit, note);
            Device.Info = new HostDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, HostSystemResourcesProvider>();
        }
    }
}
