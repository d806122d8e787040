/*
 * Runs the app's main shell page. A menu list drives which screen is shown in the content frame, a
 * status bar shows colored messages, and a header shows the paired device and user. The
 * constructor stores the page in the static Current so other code can reach it and call
 * NotifyUser, ChangeSelectedUserName and ChangePairedDeviceName, which move their UI changes onto
 * the page's dispatcher. The first ChangePairedDeviceName call starts a loop that checks the
 * device in SelectedBleDeviceId about once a second and posts an error status when it is missing
 * or disconnected. Leaving the file explorer or measurements screen while its tree has nodes asks
 * the user to confirm first.
 */
using TelmeNo;

using ElteVio.Localization;
using ElteVio.UWP.Frames;
using ElteVio.UWP.Helpers;
using ElteVio.UWP.Models;

using TelmeNo.Services;

using System;
using System.Collections.Generic;
using System.Threading;

using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation.Peers;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using AutomationProperties = Windows.UI.Xaml.Automation.AutomationProperties;

namespace ElteVio.UWP
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Read by the polling loop on every pass; while it is null or empty, no device lookup
        /// happens.
        /// </summary>
        public string SelectedBleDeviceId;
        public string SelectedBleDeviceName;

        public string SerialNumber;
        public Version FirmwareVersion;

        public UserModel SelectedUser;

        /// <summary>
        /// Menu entries in display order. ScenarioControl_SelectionChanged hard-codes index 3 for
        /// the file explorer entry and index 4 for the measurements entry, so reordering this list
        /// breaks its revert logic.
        /// </summary>
        List<Scenario> scenarios;
        public List<Scenario> Scenarios
        {
            get
            {
                return scenarios;
            }
        }

        /// <summary>
        /// Assigned in the constructor, so it refers to the most recently constructed page.
        /// </summary>
        public static MainPage Current;
        /// <summary>
        /// Stays null until the first ChangePairedDeviceName call; the null check there means the
        /// polling loop is started only once.
        /// </summary>
        Thread diviceStatusUpdate;

        private DnaBluetoothLEAdvertisementWatcher BleWatcher { get; set; }

        public MainPage()
        {
            SelectedBleDeviceName = AppResource.NoPairedDeviceLabel;
            scenarios = new List<Scenario> {
            new Scenario{ Title = AppResource.Menu_DevicesTitle, ClassType= typeof(PairingFrame) },
            new Scenario{ Title = AppResource.Menu_CustomersTitle, ClassType= typeof(CustomersFrame) },
            new Scenario{ Title = AppResource.Menu_UsersTitle, ClassType= typeof(UsersFrame) },
            new Scenario{ Title = AppResource.Menu_BuildTitle, ClassType= typeof(FileExplorerFrame) },
            new Scenario{ Title = AppResource.Menu_MeasurementsTitle, ClassType= typeof(MeasurementsFrame) },
            new Scenario{ Title = AppResource.Menu_LoggerDataTitle, ClassType= typeof(LoggerDataFrame) },
            new Scenario{ Title = AppResource.Menu_LanguageTitle, ClassType= typeof(LanguageSettingsFrame) },
            new Scenario{ Title = AppResource.Menu_AboutTitle, ClassType= typeof(AboutFrame) }
            };

            this.InitializeComponent();

            Current = this;

            BleWatcher = new DnaBluetoothLEAdvertisementWatcher();
            ApplicationView.PreferredLaunchViewSize = new Size(1280, 800);
            // Asks the system to open the window at the 1280 by 800 size set on the line above.
            ApplicationView.PreferredLaunchWindowingMode = ApplicationViewWindowingMode.PreferredLaunchViewSize;

            TbDeviceName.Text = AppResource.NoPairedDeviceLabel;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            List<Scenario> displayedScenarios = new List<Scenario>();
            foreach (var info in scenarios)
            {
                // Binds the list to copies of the entries, turning a null title into an empty
                // string.
                displayedScenarios.Add(new Scenario { Title = info.Title ?? "", ClassType = info.ClassType });
            }
            ScenarioControl.ItemsSource = displayedScenarios;

            // Windows narrower than 640 pixels start with nothing selected, so no screen loads.
            // Wider windows select the first entry (devices), which raises SelectionChanged and
            // navigates to it.
            if (Window.Current.Bounds.Width < 640)
            {
                ScenarioControl.SelectedIndex = -1;
            }
            else
            {
                ScenarioControl.SelectedIndex = 0;
            }
        }

        private async void ScenarioControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A file explorer with nodes is guarding navigation here. If the user declines, the
            // code sets the selection back to index 3. That raises this handler again, which then
            // sees the file explorer entry selected and returns through the else branch, leaving
            // the tree in place.
            if ((ScenarioFrame.Content as FileExplorerFrame)?.FileTreeViewNodesCount > 0)
            {
                if ((ScenarioControl.SelectedItem as Scenario).ClassType != typeof(FileExplorerFrame))
                {
                    var userSelection = await NotificationHelper.DisplayAlert(String.Empty, AppResource.NavigationWithUnchangedStructureWarningMessage);
                    if (!userSelection)
                    {
                        ScenarioControl.SelectedIndex = 3;
                        return;
                    }
                }
                else
                    return;
            }

            // Same guard for the measurements screen, which reverts to index 4.
            if ((ScenarioFrame.Content as MeasurementsFrame)?.FileTreeViewNodesCount > 0)
            {
                if ((ScenarioControl.SelectedItem as Scenario).ClassType != typeof(MeasurementsFrame))
                {
                    var userSelection = await NotificationHelper.DisplayAlert(String.Empty, AppResource.NavigationWithUnchangedStructureWarningMessage);
                    if (!userSelection)
                    {
                        ScenarioControl.SelectedIndex = 4;
                        return;
                    }
                }
                else
                    return;
            }

            // An empty success message hides the status bar before the next screen loads.
            NotifyUser(string.Empty, NotifyType.SuccessMessage);

            Scenario s = (sender as ListBox).SelectedItem as Scenario;
            if (s != null)
            {
                ScenarioFrame.Navigate(s.ClassType);
                // In narrow windows the pane closes after a choice so the content is visible.
                if (Window.Current.Bounds.Width < 640)
                {
                    Splitter.IsPaneOpen = false;
                }
            }
        }

        public void NotifyUser(string strMessage, NotifyType type)
        {
            // Off the UI thread, UpdateStatus is queued on the dispatcher and not awaited, so this
            // call can return before the text changes.
            if (Dispatcher.HasThreadAccess)
            {
                UpdateStatus(strMessage, type);
            }
            else
            {
                var ignore = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => UpdateStatus(strMessage, type));
            }
        }

        public async void ChangeSelectedUserName(string newName)
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                TbUserName.Text = newName;
            });
        }

        public async void ChangePairedDeviceName(string newName, string serialNumber, string fwVersion)
        {            
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                TbDeviceName.Text = newName;
                // The serial number is inserted through a localized format string; the firmware
                // text uses a fixed prefix.
                TbSerialNumber.Text = string.Format(AppResource.SerialNumberLabel, serialNumber);
                TbFWVersion.Text = "FW-OTA: " + fwVersion;
            });

            // The polling loop starts only once the first device name arrives; later calls only
            // refresh the header.
            if (diviceStatusUpdate == null)
            {
                diviceStatusUpdate = new Thread(UpdateDeviceStatus);
                diviceStatusUpdate.Start();
            }
        }

        private async void UpdateDeviceStatus()
        {
            // The loop never exits, and it keeps checking even after SelectedBleDeviceId is
            // cleared and later set again.
            while (true)
            {
                if (!string.IsNullOrEmpty(SelectedBleDeviceId))
                {
                    var bleDevice = await BleWatcher.GetDeviceById(SelectedBleDeviceId);
                    if ((bleDevice == null) || (!bleDevice.Connected))
                    {
                        // A null lookup result and a disconnected device produce different
                        // messages; both go through NotifyUser because this code is not on the UI
                        // thread.
                        NotifyUser(bleDevice == null ? AppResource.DeviceNotFoundMessage : AppResource.DeviceLostConnectionMessage, NotifyType.ErrorMessage);
                    }
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Must run on the UI thread. A type outside the three cases keeps the previous background
        /// color.
        /// </summary>
        void UpdateStatus(string strMessage, NotifyType type)
        {
            switch (type)
            {
                case NotifyType.SuccessMessage:
                    StatusBorder.Background = new SolidColorBrush(Colors.Green);
                    break;
                case NotifyType.ErrorMessage:
                    StatusBorder.Background = new SolidColorBrush(Colors.Red);
                    break;
                case NotifyType.StatusMessage:
                    StatusBorder.Background = new SolidColorBrush(Colors.Gray);
                    break;
            }

            StatusBlock.Text = strMessage;
            StatusBorder.Visibility = StatusBlock.Text != String.Empty ? Visibility.Visible : Visibility.Collapsed;

            // Empty text collapses both the border and its panel; any other text shows both.
            if (StatusBlock.Text != String.Empty)
            {
                StatusBorder.Visibility = Visibility.Visible;
                StatusPanel.Visibility = Visibility.Visible;
            }
            else
            {
                StatusBorder.Visibility = Visibility.Collapsed;
                StatusPanel.Visibility = Visibility.Collapsed;
            }

            // Raises a live-region event so assistive technology reads out the new status. It is
            // skipped when no automation peer exists.
            var peer = FrameworkElementAutomationPeer.FromElement(StatusBlock);
            if (peer != null)
            {
                peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the menu pane open or closed.
            Splitter.IsPaneOpen = !Splitter.IsPaneOpen;
        }
    }
}
