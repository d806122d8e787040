/*
 * Stand-in for a Xamarin.Forms platform (Android, iOS, UWP), none of which runs here: the shortest
 * IPlatformServices and ISystemResourcesProvider that let Device, DependencyService and Application
 * work in a console host or a test. Work meant for the main thread runs at once on the caller's.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.StandIn
{
    public sealed class PlatformStandIn : IPlatformServices, ISystemResourcesProvider
    {
        /// <summary>Makes this stand-in the platform of Device and DependencyService.</summary>
        public static void Init()
        {
            Device.PlatformServices = new PlatformStandIn();
            DependencyService.Register<ISystemResourcesProvider, PlatformStandIn>();
        }

        public bool IsInvokeRequired => false;
        public string RuntimePlatform => "StandIn";
        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

        public void BeginInvokeOnMainThread(Action action) => action();
        public Ticker CreateTicker() => null;
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => input.GetHashCode().ToString("x");
        public string GetMD5Hash(string input) => GetHash(input);
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Task.FromResult<Stream>(null);
        public IIsolatedStorageFile GetUserStoreForApplication() => null;
        public void OpenUriAction(Uri uri) { }
        public void StartTimer(TimeSpan interval, Func<bool> callback) { }
        public void QuitApplication() { }
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
