using ElteVio.Localization;
using System;
using Windows.Globalization;
using Windows.Storage;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace ElteVio.UWP.Frames
{
    /// <summary>
    /// This frame is used to select the application's language.
    /// </summary>
    public sealed partial class LanguageSettingsFrame : Page
    {
        public LanguageSettingsFrame()
        {
            InitializeComponent();
            InitLanguage();
        }

        /// <summary>
        /// Change the language selection according to the saved local setting. This method
        /// is called on frame load, and acts as a primitive -not my preference- way of
        /// maintaining updated selected language status before application relaunch.
        /// </summary>
        private void InitLanguage()
        {
            switch (ApplicationData.Current.LocalSettings.Values["LanguageCulture"] as string)
            {
                case "no":
                    NorwegianButton.IsChecked = true;
                    break;
                case "sv":
                    SwedishButton.IsChecked = true;
                    break;
                default:
                    EnglishButton.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Changes the UWP applications dominant language based on what button is pressed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void HandleLanguageChange(object sender, RoutedEventArgs e)
        {
            ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;

            object languageSetting = (e.OriginalSource as RadioButton).Content;
            string currentLanguage = ApplicationLanguages.PrimaryLanguageOverride;

            switch (languageSetting as string)
            {
                case "Norwegian":
                    if (currentLanguage != "no")
                    {
                        ApplicationLanguages.PrimaryLanguageOverride = "no";
                        localSettings.Values["LanguageCulture"] = "no";

                        await new MessageDialog(AppResource.RelaunchAppMessage).ShowAsync();
                    }
                    break;

                case "Swedish":
                    if (currentLanguage != "sv")
                    {
                        ApplicationLanguages.PrimaryLanguageOverride = "sv";
                        localSettings.Values["LanguageCulture"] = "sv";

                        await new MessageDialog(AppResource.RelaunchAppMessage).ShowAsync();
                    }
                    break;

                default:
                    if (currentLanguage != "en")
                    {
                        ApplicationLanguages.PrimaryLanguageOverride = "en";
                        localSettings.Values["LanguageCulture"] = "en";

                        await new MessageDialog(AppResource.RelaunchAppMessage).ShowAsync();
                    }
                    break;
            }
        }
    }
}
