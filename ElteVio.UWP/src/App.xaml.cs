/*
 * Prepares the UWP host: one Serilog logger shared by the whole app and, on each launch, the
 * language, the root frame and the first page. The stored language is applied before any page is
 * created, and Xamarin.Forms is initialized only together with a new root frame.
 */
using Serilog;
using System.IO;
using Windows.ApplicationModel.Activation;
using Windows.Globalization;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace ElteVio.UWP
{
    /// <summary>
    /// Starts the app: the log that the frames write to, the stored language and the main page.
    /// </summary>
    sealed partial class App : Application
    {
        /// <summary>
        /// Built once for the whole app; with a daily interval, Serilog starts a new file each day
        /// and adds the date to the file name.
        /// </summary>
        public static ILogger Logger { get; } = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(ApplicationData.Current.LocalFolder.Path, "Logs", "ElteVio.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();

        public App()
        {
            InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            if (ApplicationData.Current.LocalSettings.Values["LanguageCulture"] is string languageCulture)
            {
                ApplicationLanguages.PrimaryLanguageOverride = languageCulture;
            }

            if (!(Window.Current.Content is Frame rootFrame))
            {
                rootFrame = new Frame();
                Xamarin.Forms.Forms.Init(e);
                Window.Current.Content = rootFrame;
            }

            if (rootFrame.Content == null)
            {
                rootFrame.Navigate(typeof(MainPage), e.Arguments);
            }
            Window.Current.Activate();
        }
    }
}
