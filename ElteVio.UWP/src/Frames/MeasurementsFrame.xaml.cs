/*
 * Reads a device's stored measurement structure over a Bluetooth LE characteristic, shows it as a
 * folder/file tree, saves and reloads that tree as JSON, and turns it into a PDF report for a
 * chosen customer and user. Incoming notification parts go through CharacteristicValueChanged,
 * which routes them by currentCommand. A list request is repeated until the same response has been
 * seen several times. The full data request is treated as finished after a few seconds without new
 * parts. The parts buffer, memNodes and the command state are shared by all requests, and
 * HandleFinishedRequest resets them at the end of each one.
 */
using ElteVio.Constants;
using ElteVio.Localization;
using ElteVio.UWP.Extensions;
using ElteVio.UWP.Helpers;
using ElteVio.UWP.Models;
using ElteVio.UWP.Services;
using ElteVio.UWP.StaticData;
using TelmeNo.Models;
using TelmeNo.Services;
using Microsoft.UI.Xaml.Controls;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xamarin.Forms;
using ComboBox = Windows.UI.Xaml.Controls.ComboBox;
using Page = Windows.UI.Xaml.Controls.Page;
using SelectionChangedEventArgs = Windows.UI.Xaml.Controls.SelectionChangedEventArgs;
using TreeView = Microsoft.UI.Xaml.Controls.TreeView;
using TreeViewNode = Microsoft.UI.Xaml.Controls.TreeViewNode;
using Xamarin.Essentials;
using MemNode = ElteVio.UWP.Models.MemNode;
using MemsStructure = ElteVio.UWP.Models.MemsStructure;

namespace ElteVio.UWP.Frames
{
    public sealed partial class MeasurementsFrame : Page
    {
        #region Properties
        /// <summary>
        /// Decides how CharacteristicValueChanged reads each incoming part. HandleFinishedRequest
        /// resets it to None, so parts that arrive after a request ends fall into the default case
        /// and are dropped.
        /// </summary>
        private CommandType currentCommand;
        /// <summary>
        /// Created in the constructor. Its CharValueChanged event is the single entry point for
        /// data from the device, and handlers are attached and removed per characteristic around
        /// each request.
        /// </summary>
        private DnaBluetoothLEAdvertisementWatcher BleWatcher { get; set; }
        /// <summary>
        /// Set true only in GetConfirmedMemList, which returns at once while it is true. It is
        /// cleared by HandleFinishedRequest or when the characteristic lookup fails.
        /// </summary>
        public bool IsBusy { get; private set; }
        /// <summary>
        /// A fresh Guid for each GetConfirmedMemList call. The timeout timer compares it with the
        /// last entry of RequestHistory to decide whether it still owns the request.
        /// </summary>
        private Guid CurrentRequestId { get; set; }

        /// <summary>
        /// Set once the list response has been confirmed. It stops both further list re-requests
        /// and the timeout error.
        /// </summary>
        private bool DataReceived { get; set; }
        private bool TreeViewHasToBeUpdate { get; set; }

        /// <summary>
        /// Raised with the characteristic as sender and the confirmed list text, with
        /// END_OF_COMMAND removed, as the argument. OnMemListUpdated detaches itself from this
        /// event on its first call.
        /// </summary>
        public event EventHandler<string> OnGetMemListSuccessEventHandler;
        private MainPage rootPage = MainPage.Current;
        /// <summary>
        /// Refreshed on every GetMemDataAll part. The polling timer in RequestMemAll treats more
        /// than 5 seconds since this value as the end of the transfer.
        /// </summary>
        public DateTime LastRequestDataTime { get; set; }
        /// <summary>
        /// Becomes true when any data part contains GetSequenceResponseCommandEnding. When the
        /// transfer goes quiet, the polling timer uses it to choose between success and error.
        /// </summary>
        public bool MemDataReceived { get; set; }

        /// <summary>
        /// Holds one hash per fully reassembled list response. It is cleared at the start of each
        /// GetConfirmedMemList, so matches are counted only within one request.
        /// </summary>
        private IList<int> RecievedMemListHashData { get; set; } = new List<int>();
        /// <summary>
        /// The number of identical list responses needed before the list is accepted.
        /// </summary>
        private int RequestConfirmationCount { get; set; } = 3;
        /// <summary>
        /// The delay of the single-shot timeout timer started by GetConfirmedMemList.
        /// </summary>
        private TimeSpan TimeoutPerCommand { get; set; } = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Every request id is added here. A timeout only acts if its id is still the last entry,
        /// and the timeout itself appends the id again.
        /// </summary>
        private IList<Guid> RequestHistory { get; set; } = new List<Guid>();
        private ILogger logger = App.Logger;

        /// <summary>
        /// Collects parts through ConcatDataPart until CombineData joins them. It is cleared after
        /// a list attempt that is not yet confirmed and by HandleFinishedRequest.
        /// </summary>
        private List<ReceivedDataPart> currentCharacteristicChangesResult = new List<ReceivedDataPart>();

        /// <summary>
        /// Holds the paths from the list that IsFile accepts. If it is non-empty after the list
        /// arrives, the full data request follows.
        /// </summary>
        private List<string> memsFileArray = new List<string>();
        /// <summary>
        /// Reset by HandleFinishedRequest. HandleMemDataRecieved declares a local with the same
        /// name, which shadows this field there.
        /// </summary>
        private string memData = "";
        /// <summary>
        /// Filled first from the list lines and then from the data chunks, and used as the source
        /// for the tree. The tree is built from a ToList copy, and HandleFinishedRequest clears
        /// this list afterwards.
        /// </summary>
        private List<MemNode> memNodes = new List<MemNode>();
        /// <summary>
        /// Returns the number of children of the first root node, and 0 when there are no root
        /// nodes. For example, one root "data" with three children gives 3; further root nodes are
        /// not counted.
        /// </summary>
        public int FileTreeViewNodesCount
        {
            get
            {
                if(FileTreeView.RootNodes.Any())
                {
                    var rootNode = FileTreeView.RootNodes[0];
                    if(rootNode != null)
                    {
                        return rootNode.Children.Count;
                    }
                    else
                    {
                        return 0;
                    }

                }
                else
                {
                    return 0;
                }
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Starts loading customers and users from the app's local folder without awaiting them, so
        /// the combo boxes fill in whenever those tasks finish. It then connects the watcher's raw
        /// notifications to CharacteristicValueChanged.
        /// </summary>
        public MeasurementsFrame()
        {
            InitializeComponent();
            InitalizeLocalizationText();
            GetCustomersFromLocalFolder();
            GetUsersFromLocalFolder();
            BleWatcher = new DnaBluetoothLEAdvertisementWatcher();
            BleWatcher.CharValueChanged += (sender, args) =>
            {
                // Copies the whole notification buffer into a byte array sized from its Length.
                // The part is then wrapped with the event timestamp in ticks, so later steps can
                // order and join the parts.
                var reader = Windows.Storage.Streams.DataReader.FromBuffer(args.CharacteristicValue);
                var bytes = new byte[args.CharacteristicValue.Length];
                reader.ReadBytes(bytes);

                CharacteristicValueChanged(sender, new ReceivedDataPart(args.Timestamp.Ticks, bytes));
            };
        }
        private void InitalizeLocalizationText()
        {
            SaveLabel.Text = AppResource.Label_Save;
            OpenLabel.Text = AppResource.Label_Open;
            GetLabel.Text = AppResource.Label_Get;
            OpenCustomersLabel.Text = AppResource.Label_OpenCustomers;
            SaveReportLabel.Text = AppResource.Label_SaveReport;
            TbMemComment.Text = AppResource.Placeholder_CommentText;
            CbCustomersList.Header = AppResource.Header_Customers;
            CbUsersList.Header = AppResource.Header_Users;

        }
        /// <summary>
        /// Routes each part by currentCommand. It contains no awaits, so despite async void it runs
        /// to completion within the notification callback.
        /// </summary>
        private async void CharacteristicValueChanged(GattCharacteristic characteristic, ReceivedDataPart dataPart)
        {
            switch (currentCommand)
            {
                // A list response may arrive in several parts. Only the part flagged IsLastPart
                // triggers reassembly, hashing and the confirmation check.
                case CommandType.GetConfirmedMemList:


                    if (!RequestHistory.Contains(CurrentRequestId))
                    {
                        RequestHistory.Add(CurrentRequestId);
                    }

                    currentCharacteristicChangesResult.ConcatDataPart(dataPart);
                    if (dataPart.IsLastPart == true)
                    {
                        string combinedData = currentCharacteristicChangesResult.CombineData();

                        // string.GetHashCode gives equal values for equal text within one process.
                        // That is enough here, because hashes are only compared within a single
                        // request.
                        int hash = combinedData.GetHashCode();
                        RecievedMemListHashData.Add(hash);
                        logger.TraceLog("START");
                        logger.TraceLog(combinedData);
                        logger.TraceLog("END");
                        // Accepts the list when the newest hash reaches exactly
                        // RequestConfirmationCount occurrences. For example, with a count of 3,
                        // the sequence A,A,A confirms on the third response, and A,B,A,A confirms
                        // on the fourth, when A is seen for the third time.
                        if (RecievedMemListHashData.Count >= RequestConfirmationCount && RequestConfirmationCount == RecievedMemListHashData.Count(x => x == hash))
                        {
                            logger.TraceLog($"Data Receieved, Attempts: {RecievedMemListHashData.Count}");
                            DataReceived = true;
                            rootPage.NotifyUser(AppResource.LoadSuccessMessage, NotifyType.SuccessMessage);
                            // Ends the request before raising the event, so the handler starts
                            // from a reset command state. The handler resubscribes to the
                            // characteristic itself.
                            HandleFinishedRequest(characteristic);

                            OnGetMemListSuccessEventHandler?.Invoke(characteristic, combinedData.Replace(StaticServices.END_OF_COMMAND, ""));
                        }
                        else
                        {
                            logger.TraceLog("Requst another one");
                            // Clears the buffer so the next response is reassembled from its first
                            // part rather than appended to the previous one.
                            currentCharacteristicChangesResult.Clear();

                            logger.TraceLog($"DataRecieved:{DataReceived} !!!");
                            if (DataReceived==false)
                            {
                                // Not awaited. The next response arrives through this same
                                // handler, which repeats the check until the list is confirmed or
                                // the timeout fires.
                                RequestMemList(characteristic);
                            }
                        }
                    }

                    break;
                // Each part extends the quiet window of the polling timer. Parts are only
                // accumulated here, and completion is decided by that timer.
                case CommandType.GetMemDataAll:
                    LastRequestDataTime = DateTime.UtcNow;
                    if (!RequestHistory.Contains(CurrentRequestId))
                    {
                        RequestHistory.Add(CurrentRequestId);
                    }

                    currentCharacteristicChangesResult.ConcatDataPart(dataPart);

                    // The ending marker only records that the sequence was complete. Parts that
                    // come after it are still appended until the device falls silent.
                    if (dataPart.StringData.Contains(DeviceConstants.Commands.GetSequenceResponseCommandEnding))
                    {
                        MemDataReceived = true;
                    }

                    break;

                case CommandType.FormatData:
                    logger.TraceLog("FORMAT DATA HANDLER");

                    logger.TraceLog("Response: " + dataPart.StringData);
                    // Any non-empty response is taken as success, and an empty one as a failure.
                    if (dataPart.HasData)
                    {
                        rootPage.NotifyUser(AppResource.StructureCleareMessage, NotifyType.StatusMessage);
                        HandleFinishedRequest(characteristic);
                    }
                    else
                    {
                        HandleRequestDataError(characteristic);
                    }
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// A null result means no file was picked. In that case the tree and comment are left as
        /// they are; otherwise the tree is rebuilt on the UI thread.
        /// </summary>
        private async void BtnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            var memStr = await GetMemStr();

            if (memStr != null)
            {
                await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
                delegate () { FileTreeView.RootNodes.Clear(); PopulateTreeViewAsync(FileTreeView, memStr.MemNodes, '/'); });
                TbMemComment.Text = memStr.Comment;
            }
        }
        /// <summary>
        /// Saves the whole tree, whatever is selected, together with the comment text as a
        /// MemsStructure in JSON. This can be reloaded with BtnOpenFile_Click.
        /// </summary>
        private async void BtnSaveFile_Click(object sender, RoutedEventArgs e)
        {
            var comments = TbMemComment.Text;
            List<MemNode> selectedMemNodes = GetAllObjectsFromTree(FileTreeView.RootNodes);

            var memsStructure = new MemsStructure(comments, selectedMemNodes);

            var saveFile = await FilePickerHepler.SaveFileAsJsonAsync();

            // The user cancelled the picker.
            if (saveFile == null)
            {
                return;
            }

            var jsonMemsStructure = JsonHelper.AsJson(memsStructure);

            var result = await FileChangerHelper.SaveTextToFile(saveFile, jsonMemsStructure);

            // Both Complete and CompleteAndRenamed count as success. Any other status name is
            // shown as the error text.
            if (result == Windows.Storage.Provider.FileUpdateStatus.Complete || result == Windows.Storage.Provider.FileUpdateStatus.CompleteAndRenamed)
            {
                rootPage.NotifyUser(AppResource.SuccessSavedMessage, NotifyType.SuccessMessage);
            }
            else
            {
                rootPage.NotifyUser(result.ToString(), NotifyType.ErrorMessage);
            }
        }

        private void CbCustomersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void CbUsersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private async void BtnMakeReport_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, the whole tree is used. Because the flattening walks into
            // children, selecting a folder includes every file beneath it.
            List<MemNode> selectedMemNodes = FileTreeView.SelectedNodes.Count == 0 ? GetAllObjectsFromTree(FileTreeView.RootNodes) : GetAllObjectsFromTree(FileTreeView.SelectedNodes);

            List<MemNode> incudedNodes = new List<MemNode>();

            foreach (var memNode in selectedMemNodes)
            {
                // Only nodes that carry measurement data go into the report, which leaves out
                // folders built without data.
                if (!string.IsNullOrEmpty(memNode.MemData))
                {
                    incudedNodes.Add(memNode);
                }
            }

            // Customer and user come from the Tag of the selected ComboBoxItem. Each is null when
            // nothing is selected.
            var selectedCustomer = (CbCustomersList.SelectedItem as ComboBoxItem)?.Tag as CustomerModel;
            var selectedUser = (CbUsersList.SelectedItem as ComboBoxItem)?.Tag as UserModel;

            var saveFile = await FilePickerHepler.SaveFileAsPdfAsync();

            if (saveFile == null)
            {
                return;
            }
            try
            {
                // Builds the PDF in memory and then writes it through the picked file. Any
                // exception while building or saving is logged and shown as a generic error.
                byte[] pdfReport = PdfCreator.CreatePdfReport(saveFile.Path, selectedCustomer, selectedUser, incudedNodes, TbMemComment.Text, AboutFrame.GetAppVersion(), rootPage.SelectedBleDeviceName, rootPage.SerialNumber);

                var result = await FileChangerHelper.SaveDataToFile(saveFile, pdfReport);

                if (result == Windows.Storage.Provider.FileUpdateStatus.Complete || result == Windows.Storage.Provider.FileUpdateStatus.CompleteAndRenamed)
                {

                    // Opens the saved report in the system's default viewer.
                    await Windows.System.Launcher.LaunchFileAsync(saveFile);
                    rootPage.NotifyUser(AppResource.ReportSavedMessage, NotifyType.SuccessMessage);
                }
                else
                {
                    rootPage.NotifyUser($"{result} {AppResource.SaveFileIntoLocalFolderMessage}", NotifyType.ErrorMessage);
                }
            }
            catch (Exception exp)
            {
                logger.TraceLog(exp.ToString());
                rootPage.NotifyUser(AppResource.UnexcpectedErrorMessage, NotifyType.ErrorMessage);
            }
        }

        /// <summary>
        /// Looks up the SPP characteristic of the currently selected device and starts the full
        /// data request directly, without the confirmed list step.
        /// </summary>
        private async void BtnGetFileStr_Click(object sender, RoutedEventArgs e)
        {
            var connectedDeviceId = rootPage.SelectedBleDeviceId;

            if (!string.IsNullOrEmpty(connectedDeviceId))
            {
                var characteristic = await BleWatcher.GetCharacteristicsFromDevice(connectedDeviceId, StaticServices.SppService, StaticServices.SppCharacteristic);
                if (characteristic != null)
                {
                    RequestMemAll(characteristic);
                }
                else
                {
                    IsBusy = false;
                    rootPage.NotifyUser(AppResource.DeviceCharacteristicReadingException, NotifyType.ErrorMessage);
                }
            }
            else
            {
                rootPage.NotifyUser(AppResource.CannotFindDeviceMessage, NotifyType.ErrorMessage);
            }
        }
        /// <summary>
        /// Detaches itself so that one confirmed list is handled only once. It then resubscribes,
        /// because HandleFinishedRequest removed the handler and the subscription just before the
        /// event was raised.
        /// </summary>
        private async void OnMemListUpdated(object sender, string data)
        {

            OnGetMemListSuccessEventHandler -= OnMemListUpdated;
            var characteristic = sender as GattCharacteristic;

            logger.TraceLog("OnMemListUpdated... ");
            await UnsubForCharacteristic(characteristic);

            if (await SubForCharacteristic(characteristic) == GattCommunicationStatus.Success)
            {
                BleWatcher.AddValueChangedHandler(characteristic);
            }


            // Each CRLF-separated line becomes a MemNode. A trailing CRLF produces an empty line,
            // which IsFile rejects.
            foreach (var memPath in data.Split("\r\n"))
            {
                memNodes.Add(new ElteVio.UWP.Models.MemNode(memPath));
                if (IsFile(memPath))
                {
                    memsFileArray.Add(memPath.GetPurePath());
                }
            }

            // With at least one file path, the stored data is requested next. With none, the tree
            // is drawn from the paths alone and the request is closed.
            if (memsFileArray.Any())
            {
                RequestMemAll(characteristic);
            }
            else
            {
                await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
                delegate () { FileTreeView.RootNodes.Clear(); PopulateTreeViewAsync(FileTreeView, memNodes.ToList(), '/'); });
                HandleFinishedRequest(characteristic);
            }
        }
        /// <summary>
        /// A missing local Customers.json makes GetAllCustomers return null, and the combo box then
        /// keeps its current items.
        /// </summary>
        private async Task GetCustomersFromLocalFolder()
        {
            var localCustomers = await GetAllCustomers("Customers.json");

            if (localCustomers != null)
            {
                CbCustomersList.Items.Clear();

                foreach (var localCustomer in localCustomers)
                {
                    CbCustomersList.Items.Add(new ComboBoxItem { Content = localCustomer.ToString(), Tag = localCustomer });
                }
            }
        }

        /// <summary>
        /// GetAllUsers returns an empty list rather than null when the file is missing, so in that
        /// case the combo box is cleared.
        /// </summary>
        private async Task GetUsersFromLocalFolder()
        {
            var localUsers = await GetAllUsers("Users.json");

            if (localUsers != null)
            {
                CbUsersList.Items.Clear();

                foreach (var localUser in localUsers)
                {
                    CbUsersList.Items.Add(new ComboBoxItem { Content = localUser.ToString(), Tag = localUser });
                }
            }
        }

        /// <summary>
        /// Lets the user pick any JSON file. The customer list is replaced only when the file
        /// yields at least one customer.
        /// </summary>
        private async void BtnOpenCustomers_Click(object sender, RoutedEventArgs e)
        {
            var customers = await GetAllCustomers();

            if (customers != null && customers.Any())
            {
                CbCustomersList.Items.Clear();
                foreach (var customer in customers)
                {
                    CbCustomersList.Items.Add(new ComboBoxItem { Content = customer.ToString(), Tag = customer });
                }
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Returns null only when no file is picked. A read failure shows an error and returns an
        /// empty MemsStructure.
        /// </summary>
        private async Task<MemsStructure> GetMemStr()
        {
            MemsStructure res = new MemsStructure();
            var memsFile = await FilePickerHepler.GetSingleFileFromFilePickerAsync(".json");

            if (memsFile != null)
            {
                MessageModel messageModel = await FileChangerHelper.ReadFileData(memsFile);

                if (messageModel.IsSuccessful)
                {
                    res = JsonHelper.AsObject<MemsStructure>(messageModel.MessageValue);
                }
                else
                {
                    rootPage.NotifyUser("Error while read file data", NotifyType.ErrorMessage);
                }
            }
            else
            {
                return null;
            }

            return res;
        }

        /// <summary>
        /// A null structure gives an unsuccessful MessageModel with empty text, and nothing is
        /// written.
        /// </summary>
        private MessageModel WriteMemStrToFile(MemsStructure memStr, string filePath)
        {
            if (memStr == null)
            {
                return new MessageModel(false, "");
            }

            var memsAsJson = JsonHelper.AsJson(memStr);
            return FileChangerHelper.WriteFileData(filePath, memsAsJson);
        }

        /// <summary>
        /// Turns tree nodes back into MemNodes. Every node's Content must be a PathDisplay, or the
        /// cast throws. The stored Path ends with the separator added by PopulateTreeViewAsync,
        /// which Remove strips, so "a/b_/" becomes "a/b_". Nodes with an empty Name are skipped.
        /// </summary>
        private List<MemNode> GetAllObjectsFromTree(IList<TreeViewNode> selectedNodes)
        {
            var selectedTreeNodes = GetAllNodesFromRootNode(selectedNodes);
            var res = new List<MemNode>();

            foreach (var node in selectedTreeNodes)
            {
                var nodeTag = (PathDisplay)node.Content;

                if (!string.IsNullOrEmpty(nodeTag.Name))
                {
                    res.Add(new MemNode(nodeTag.Path.Remove(nodeTag.Path.Length - 1), nodeTag.NameWithMemData));
                }

            }

            return res;
        }
        /// <summary>
        /// Walks the nodes depth-first, listing each parent before its children. If both a node and
        /// one of its descendants are in the input, as with several selected nodes, the descendant
        /// appears twice.
        /// </summary>
        private List<TreeViewNode> GetAllNodesFromRootNode(IList<TreeViewNode> rootNodes)
        {
            var res = new List<TreeViewNode>();

            foreach (var node in rootNodes)
            {
                res.Add(node);

                if (node.HasChildren)
                {
                    res.AddRange(GetAllNodesFromRootNode(node.Children));
                }
            }

            return res;
        }

        /// <summary>
        /// Any non-empty path containing an underscore counts as a file. For example, "data/run_1"
        /// is a file and "data" is not. PopulateTreeViewAsync applies the same rule to each
        /// segment.
        /// </summary>
        private bool IsFile(string filePath)
        {
            if (!string.IsNullOrEmpty(filePath) && filePath.Contains("_"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes the first line of a chunk, removes the "Filename :  " label, and keeps the last
        /// "/" segment. For example, "Filename :  a/b/c_" gives "c_".
        /// </summary>
        private string GetFileNameFromMems(string fileMem)
        {
            return fileMem
                .Split("\r\n").First().Replace("Filename :  ", "")
                .Split("/").Last();
        }

        /// <summary>
        /// Same as GetFileNameFromMems but keeps the full path, so "Filename :  a/b/c_" gives
        /// "a/b/c_".
        /// </summary>
        private string GetFilePathFromMems(string fileMem)
        {
            return fileMem
                .Split("\r\n").First().Replace("Filename :  ", "");
        }

        /// <summary>
        /// Any non-null fileName loads Customers.json from the local folder; null opens a picker.
        /// The method returns null when no file is found or picked, and an empty list when reading
        /// fails.
        /// </summary>
        private async Task<List<CustomerModel>> GetAllCustomers(string fileName = null)
        {
            List<CustomerModel> res = new List<CustomerModel>();

            StorageFile customersFile;
            if (fileName != null)
            {
                customersFile = await FilePickerHepler.GetFileFromLocalFolder("Customers.json");
            }
            else
            {
                customersFile = await FilePickerHepler.GetSingleFileFromFilePickerAsync(".json");
            }

            if (customersFile != null)
            {
                var msg = await FileChangerHelper.ReadFileData(customersFile);
                if (msg.IsSuccessful)
                {
                    res = JsonHelper.AsObjectList<CustomerModel>(msg.MessageValue);
                }
                else
                {
                    rootPage.NotifyUser("Error while read file data", NotifyType.ErrorMessage);
                }
            }
            else
            {
                return null;
            }

            return res;
        }

        /// <summary>
        /// Mirrors GetAllCustomers, but returns an empty list instead of null when no file is found
        /// or picked.
        /// </summary>
        private async Task<List<UserModel>> GetAllUsers(string fileName = null)
        {
            List<UserModel> res = new List<UserModel>();


            StorageFile userFile;
            if (fileName != null)
            {
                userFile = await FilePickerHepler.GetFileFromLocalFolder("Users.json");
            }
            else
            {
                userFile = await FilePickerHepler.GetSingleFileFromFilePickerAsync(".json");
            }

            if (userFile != null)
            {
                var msg = await FileChangerHelper.ReadFileData(userFile);
                if (msg.IsSuccessful)
                {
                    res = JsonHelper.AsObjectList<UserModel>(msg.MessageValue);
                }
                else
                {
                    rootPage.NotifyUser("Error while read file data", NotifyType.ErrorMessage);
                }
            }
            return res;
        }
        #endregion

        #region Subscribe to characteristic

        /// <summary>
        /// Prefers Indicate over Notify when the characteristic supports both, and writes None when
        /// it supports neither. Any exception during the write is reported as Unreachable.
        /// </summary>
        private async Task<GattCommunicationStatus> SubForCharacteristic(GattCharacteristic selectedCharacteristic)
        {
            logger.TraceLog("SUBSCRIBE ");

            var ccccdValue = GattClientCharacteristicConfigurationDescriptorValue.None;
            if (selectedCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
            {
                ccccdValue = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
            }
            else if (selectedCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            {
                ccccdValue = GattClientCharacteristicConfigurationDescriptorValue.Notify;
            }

            try
            {
                return await selectedCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(ccccdValue);
            }
            catch (Exception)
            {
                return GattCommunicationStatus.Unreachable;
            }

        }

        /// <summary>
        /// Writing None to the configuration descriptor stops notifications. Exceptions are mapped
        /// to Unreachable, as in SubForCharacteristic.
        /// </summary>
        private async Task<GattCommunicationStatus> UnsubForCharacteristic(GattCharacteristic selectedCharacteristic)
        {
            logger.TraceLog("UNSUBSCRIBE ");

            try
            {
                return await selectedCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
            }
            catch (Exception)
            {
                return GattCommunicationStatus.Unreachable;
            }

        }
        #endregion

        #region Tree handling

        /// <summary>
        /// Lazily yields every node whose PathDisplay.Path equals the given path. The children of a
        /// matching node are not searched.
        /// </summary>
        private IEnumerable<TreeViewNode> GetSameNodes(IList<TreeViewNode> nodes, string path)
        {

            foreach (var node in nodes)
            {
                if ((node.Content as ElteVio.UWP.Models.PathDisplay)?.Path == path)
                {
                    yield return node;
                    continue;
                }

                if (node.Children.Count > 0)
                {
                    foreach (var matchedNode in GetSameNodes(node.Children, path))
                    {
                        yield return matchedNode;
                    }
                }
            }
        }
        /// <summary>
        /// Each path segment adds to a cumulative prefix with a trailing separator, such as "a/"
        /// and then "a/b_/". An existing node with that prefix is reused; otherwise a new node is
        /// created. For example, "a/b_" followed by "a/c_" gives one root "a" with two children.
        /// </summary>
        private async Task PopulateTreeViewAsync(TreeView treeView, List<MemNode> paths, char pathSeparator)
        {
            treeView.RootNodes.Clear();
            TreeViewNode lastNode = null;
            foreach (var path in paths)
            {
                string prefix = String.Empty;
                var subpaths = path.MemPath.Split(pathSeparator);

                for (var i = 0; i < subpaths.Length; ++i)
                {
                    string subpath = subpaths[i];
                    prefix += subpath + pathSeparator;
                    FileType type = FileType.Folder;
                    // A segment containing an underscore is shown as a file, with trailing
                    // underscores trimmed from its display name.
                    if (subpath.Contains("_"))
                    {
                        type = FileType.File;
                    }
                    // Every node created for this path, intermediate folders included, receives
                    // this path's MemData.
                    PathDisplay pathDisplay = new PathDisplay(subpath, subpath.TrimEnd('_'), prefix, type, path.MemData);
                    
                    var matchedNodes = GetSameNodes(treeView.RootNodes, prefix).ToArray();
                    if (matchedNodes.Length == 0)
                    {
                        // Only the first missing segment of a path can become a root. Root
                        // additions are dispatched to the UI thread, while children are attached
                        // directly to their parent.
                        if (lastNode == null)
                        {
                            lastNode = new TreeViewNode { Content = pathDisplay };
                            await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
                                delegate () { treeView.RootNodes.Add(lastNode); });
                        }
                        else
                        {
                            var newNode = new TreeViewNode { Content = pathDisplay };
                            lastNode.Children.Add(newNode);
                            lastNode = newNode;
                        }
                        continue;
                    }
                    lastNode = matchedNodes[0];
                }
                // Resets lastNode so the next path starts its lookup from the roots again.
                lastNode = null;
            }
        }

        #endregion
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        #region Commands Handling

        #region Data Handling 
        /// <summary>
        /// Does nothing while a request is running. Otherwise it subscribes, sets the command,
        /// registers a fresh request id and starts the timeout before the first command is sent, so
        /// an early response finds its state ready.
        /// </summary>
        private async Task GetConfirmedMemList(bool updateTreeView)
        {
            if (IsBusy)
            {
                return;
            }

            TreeViewHasToBeUpdate = updateTreeView;

            var connectedDeviceId = rootPage.SelectedBleDeviceId;

            if (!string.IsNullOrEmpty(connectedDeviceId))
            {
                IsBusy = true;
                RecievedMemListHashData.Clear();
                var characteristic = await BleWatcher.GetCharacteristicsFromDevice(connectedDeviceId, StaticServices.SppService, StaticServices.SppCharacteristic);
                if (characteristic != null)
                {
                    if (await SubForCharacteristic(characteristic) == GattCommunicationStatus.Success)
                    {
                        BleWatcher.AddValueChangedHandler(characteristic);
                    }

                    currentCommand = CommandType.GetConfirmedMemList;
                    DataReceived = false;
                    CurrentRequestId = Guid.NewGuid();
                    RequestHistory.Add(CurrentRequestId);

                    // A single-shot timer, since the callback returns false. It reports an error
                    // only if nothing was confirmed within TimeoutPerCommand and this request's id
                    // is still the last one in RequestHistory.
                    Device.StartTimer(TimeoutPerCommand, () =>
                    {
                        if (!DataReceived && CurrentRequestId == RequestHistory.LastOrDefault())
                        {
                            logger.TraceLog("Timeout exception");
                            RequestHistory.Add(CurrentRequestId);
                            HandleRequestDataError(characteristic);
                        }

                        return false;
                    });
                    await RequestMemList(characteristic);
                }
                else
                {
                    IsBusy = false;
                    rootPage.NotifyUser(AppResource.DeviceCharacteristicReadingException, NotifyType.ErrorMessage);
                }
            }
            else
            {
                rootPage.NotifyUser(AppResource.CannotFindDeviceMessage, NotifyType.ErrorMessage);
            }
        }

        /// <summary>
        /// Sends the list command. A failed send ends the request with an error; a successful send
        /// leaves the response to CharacteristicValueChanged.
        /// </summary>
        private async Task RequestMemList(GattCharacteristic characteristic)
        {
            logger.TraceLog("Send command: GETMEM*LIST");
            if ((await BleWatcher.SendCommandToChar(characteristic, DeviceConstants.Commands.GetMemList)).IsSuccessful)
            {
                rootPage.NotifyUser(AppResource.CurrentStructureRequestedMessage, NotifyType.SuccessMessage);
            }
            else
            {
                HandleRequestDataError(characteristic);
            }
        }
        /// <summary>
        /// Shows the loader, switches routing to data parts and resubscribes. It then polls once a
        /// second, ending the transfer after more than 5 seconds without a part. For example, if
        /// the last part arrives at t=10 s, the first tick after t=15 s processes the buffer, or
        /// reports an error if the ending marker never arrived.
        /// </summary>
        private async void RequestMemAll(GattCharacteristic characteristic)
        {
            await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
                delegate () { GettingLoader.Visibility = Windows.UI.Xaml.Visibility.Visible; });
            MemDataReceived = false;
            currentCommand = CommandType.GetMemDataAll;
            await UnsubForCharacteristic(characteristic);
            if (await SubForCharacteristic(characteristic) == GattCommunicationStatus.Success)
            {
                BleWatcher.AddValueChangedHandler(characteristic);
            }

            LastRequestDataTime = DateTime.UtcNow;
            Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
            {
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    if ((DateTime.UtcNow - LastRequestDataTime).TotalSeconds > 5)
                    {
                        if (MemDataReceived)
                        {
                            HandleMemDataRecieved(characteristic, currentCharacteristicChangesResult.CombineData());
                        }
                        else
                        {
                            HandleRequestDataError(characteristic);
                        }
                        return false;
                    }
                    return true;
                });
            });
            logger.TraceLog("Send GETMEM*ALL command");
            // Resets the quiet window again just before sending, so the 5 seconds count from the
            // send rather than from the timer setup.
            LastRequestDataTime = DateTime.UtcNow;
            if ((await BleWatcher.SendCommandToChar(characteristic, DeviceConstants.Commands.GetMemAll)).IsSuccessful)
            {
                rootPage.NotifyUser(AppResource.MeasurementDataRequestedMessage, NotifyType.SuccessMessage);
            }
            else
            {
                HandleRequestDataError(characteristic);
            }
        }

        /// <summary>
        /// final draws the tree from the paths already collected, reports that no measurement data
        /// was found, and closes the request. It is used when the text has no END_OF_COMMAND or
        /// every chunk is marked empty.
        /// </summary>
        private async void HandleMemDataRecieved(GattCharacteristic characteristic, string data)
        {
            logger.TraceLog("HandleMemDataRecieved START");
            Action final = async () =>
            {
                await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
                    delegate () { FileTreeView.RootNodes.Clear(); PopulateTreeViewAsync(FileTreeView, memNodes.ToList(), '/'); });
                rootPage.NotifyUser(AppResource.NoMeasurementDataFound, NotifyType.StatusMessage);
                HandleFinishedRequest(characteristic);
            };

            if (string.IsNullOrEmpty(data) || !data.Contains(DeviceConstants.Commands.END_OF_COMMAND))
            {
                final();
                return;
            }

            // Removes the sequence ending marker, splits the text into one chunk per file on
            // END_OF_COMMAND, and drops blank chunks.
            var structureFiles = data
                    .Replace(DeviceConstants.Commands.GetSequenceResponseCommandEnding, String.Empty)
                    .Split(DeviceConstants.Commands.END_OF_COMMAND)
                    .Where(x => !string.IsNullOrWhiteSpace(x));

            if (structureFiles.All(x => x.Contains(DeviceConstants.Commands.FileIsEmpty)))
            {
                final();
                return;
            }

            // Chunks are processed in reverse order, and those marked empty are skipped.
            foreach (var memFile in structureFiles.Reverse())
            {
                if (!string.IsNullOrWhiteSpace(memFile) && !memFile.Contains(DeviceConstants.Commands.FileIsEmpty))
                {
                    logger.TraceLog("FILEDATA ");
                    logger.TraceLog(memFile);

                    var memFileName = GetFileNameFromMems(memFile);
                    var filePath = GetFilePathFromMems(memFile);

                    // CRLF is changed to LF in the stored text. This local shadows the memData
                    // field.
                    var memData = memFile.Replace(DeviceConstants.Commands.END_OF_COMMAND, "").Replace("\r\n", "\n");

                    memNodes.Add(new ElteVio.UWP.Models.MemNode(filePath));
                    // Takes the first node whose MemPath contains filePath as a substring. That
                    // may be a node added earlier from the list rather than the one just added.
                    // Trailing underscores of the file name are trimmed inside the data text.
                    var memNode = memNodes.Where(el => el.MemPath.Contains(filePath)).FirstOrDefault();
                    if (memNode != null)
                    {
                        memNode.MemData = memData.Replace(memFileName, memFileName.TrimEnd('_'));
                    }
                }
            }

            logger.TraceLog("HandleMemDataRecieved FINISHED ");
            // The tree is drawn from a ToList copy, so clearing memNodes in HandleFinishedRequest
            // does not affect the nodes being drawn.
            await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
                    delegate ()
                    {
                        FileTreeView.RootNodes.Clear();
                        PopulateTreeViewAsync(FileTreeView, memNodes.ToList(), '/');
                    });

            rootPage.NotifyUser(AppResource.MeasurementDataSuccessReceivedMessage, NotifyType.SuccessMessage);

            HandleFinishedRequest(characteristic);
        }

        /// <summary>
        /// Closes the request first, then shows the generic command error.
        /// </summary>
        private void HandleRequestDataError(GattCharacteristic characteristic)
        {
            HandleFinishedRequest(characteristic);

            rootPage.NotifyUser(AppResource.CommandSendingErrorMessage, NotifyType.ErrorMessage);
        }
        /// <summary>
        /// Shared reset for every outcome. Because it is async void, callers do not wait for it.
        /// IsBusy, the command and the handler removal take effect at once, while clearing the
        /// buffers and hiding the loader happen after the unsubscribe completes.
        /// </summary>
        private async void HandleFinishedRequest(GattCharacteristic characteristic)
        {
            IsBusy = false;
            currentCommand = CommandType.None;
            BleWatcher.RemoveValueChangedHandler(characteristic);
            await UnsubForCharacteristic(characteristic);

            currentCharacteristicChangesResult.Clear();

            memsFileArray.Clear();
            memData = "";
            memNodes.Clear();
            await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
                    delegate ()
                    {
                        GettingLoader.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
                    });
        }
        #endregion

        /// <summary>
        /// Removes the node only from the tree after confirmation, without sending anything to the
        /// device. A later save or report reads the tree, so the change carries into those.
        /// </summary>
        private async void BtnDeleteNode_Click(object sender, RoutedEventArgs e)
        {

            if (!await NotificationHelper.DisplayAlert(string.Empty, AppResource.Confirmation_Delete))
            {
                return;
            }

            var selectedNode = FileTreeView.SelectedItem as TreeViewNode;
            if (selectedNode != null)
            {
                var parentNode = selectedNode.Parent;

                if (parentNode != null)
                {
                    // A parent at Depth -1 is the tree's hidden root, which means the selected
                    // node is one of the RootNodes. Such nodes are refused.
                    if (parentNode.Depth == -1)
                    {
                        rootPage.NotifyUser(AppResource.Warning_RootNodeRemoving, NotifyType.ErrorMessage);
                        return;
                    }
                    parentNode.Children.Remove(selectedNode);
                    rootPage.NotifyUser(AppResource.Notification_Removed, NotifyType.SuccessMessage);
                }
            }
        }
        #endregion
    }
}
