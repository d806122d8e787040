using ElteVio.Localization;
using Windows.ApplicationModel;
using Windows.UI.Xaml.Controls;

namespace ElteVio.UWP.Frames
{
    /// <summary>
    /// Shows what the tool is, its version and the copyright notice.
    /// </summary>
    public sealed partial class AboutFrame : Page
    {
        public AboutFrame()
        {
            InitializeComponent();

            TbSoftwareDescription.Text = AppResource.AboutFrame_SoftwareDescription;
            TbSoftwareVersion.Text = AppResource.AboutFrame_SoftwareVersionLabel + GetAppVersion();
            TbCopyright.Text = AppResource.AboutFrame_CopyrightDALTAFEN;
        }

        /// <summary>
        /// The version of the installed app package, as major.minor.build.revision.
        /// </summary>
        public static string GetAppVersion()
        {
            PackageVersion version = Package.Current.Id.Version;
            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }
    }
}
