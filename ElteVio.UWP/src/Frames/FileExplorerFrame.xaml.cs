/*
 * Lets the user edit a folder-and-file tree in a TreeView, save it to and load it from text files,
 * and exchange it with a Bluetooth LE device through one GATT characteristic. Each device exchange
 * sets currentCommand, subscribes to the characteristic and sends a text command.
 * CharacteristicValueChanged then reads each reply part according to currentCommand. Reading the
 * structure repeats the list request until two identical replies arrive; sending first formats the
 * device, then computes the missing paths and sends one create command per accepted reply.
 * HandleFinishedRequest closes an exchange on success or failure, and list reads and uploads also
 * run a one-second watchdog that reports a timeout after six silent seconds.
 */
using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage;
using System.Linq;
using Windows.UI.Core;
using System.Collections.Generic;
using Windows.Storage.Provider;
using System.ComponentModel;
using ElteVio.UWP.Extensions;
using TelmeNo.Services;
using ElteVio.Constants;
using Serilog;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using ElteVio.UWP.Models;
using ElteVio.UWP.StaticData;
using TelmeNo.Models;
using ElteVio.UWP.Helpers;
using ElteVio.Localization;
using Device = Xamarin.Forms.Device;
using TreeView = Microsoft.UI.Xaml.Controls.TreeView;
using TreeViewNode = Microsoft.UI.Xaml.Controls.TreeViewNode;
using TreeViewDragItemsStartingEventArgs = Microsoft.UI.Xaml.Controls.TreeViewDragItemsStartingEventArgs;
using TreeViewDragItemsCompletedEventArgs = Microsoft.UI.Xaml.Controls.TreeViewDragItemsCompletedEventArgs;

namespace ElteVio.UWP.Frames
{
    public sealed partial class FileExplorerFrame : Page, INotifyPropertyChanged
    {
        #region Private Fields
        /// <summary>
        /// Shared entry with an empty Name and Path "/". Because its Name is empty,
        /// GetAllObjectsFromTree leaves it out, so node counts and saved files exclude it. Being
        /// static, every page instance wraps this same object in its own TreeViewNode.
        /// </summary>
        private static PathDisplay rootTreeViewNode = new PathDisplay(string.Empty, string.Empty, "/", FileType.Folder);
        /// <summary>
        /// Main page used for status messages and as the source of the selected device id and
        /// firmware version.
        /// </summary>
        private MainPage rootPage = MainPage.Current;
        private CommandType currentCommand;
        /// <summary>
        /// Chooses between the two shapes of CheckAndApplyChanges: when true, differences are
        /// reordered folders first; when false, a pruning pass drops folders covered by deeper
        /// entries. The constructor sets it to true.
        /// </summary>
        private bool deviceHasUpdatedFW;
        private Version deviceFWVersion;
        #endregion

        #region Public Fields
        /// <summary>
        /// Parent captured when a drag starts; together with DraggedItemPreviousPosition it lets
        /// FileTreeView_DragItemsCompleted put a rejected node back where it was.
        /// </summary>
        public TreeViewNode PreviousParent;

        /// <summary>
        /// Raised with the characteristic as sender and the accepted list text, with its
        /// end-of-command marker removed.
        /// </summary>
        public event EventHandler<string> OnGetMemListSuccessEventHandler;
        /// <summary>
        /// Raised after the device answers a format command with data. The Send button attaches
        /// OnFormatDataSuccessHandler here so that formatting is followed by uploading; the Clear
        /// button detaches it.
        /// </summary>
        public event EventHandler OnFormatDataSuccessEventHandler;
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public Properties
        /// <summary>
        /// Pending create or remove operations; ApplyNextChanges takes one entry off this list per
        /// accepted device reply until it is empty.
        /// </summary>
        public List<DeviceFileDiffModel> StructureDifferences { get; set; } = new List<DeviceFileDiffModel>();

        /// <summary>
        /// Flattened copy of the tree's paths, built by UpdateCurrentApplicationStructure and
        /// compared against CurrentDeviceStructure; a path present here but not there becomes a
        /// Create difference.
        /// </summary>
        public List<DeviceFileInfoModel> CurrentApplicationStructure { get; set; } = new List<DeviceFileInfoModel>();
        public List<DeviceFileInfoModel> CurrentDeviceStructure { get; set; } = new List<DeviceFileInfoModel>();

        public int DraggedItemPreviousPosition { get; private set; }

        /// <summary>
        /// Counts only the direct children of the first root node, or 0 when the tree has no root.
        /// </summary>
        public int FileTreeViewNodesCount => FileTreeView.RootNodes.FirstOrDefault()?.Children.Count ?? 0;
        #endregion

        #region Private Properties
        /// <summary>
        /// Reply buffer for the current command. Parts are appended until the last one and then
        /// combined; it is cleared for retries, before each change command and when a request
        /// finishes.
        /// </summary>
        private List<ReceivedDataPart> currentCharacteristicChangesResult { get; } = new List<ReceivedDataPart>();
        private List<string> structureChanges { get; } = new List<string>();
        private List<string> structureElementsToClear { get; } = new List<string>();
        private ILogger logger { get; } = App.Logger;
        private Guid CurrentRequestId { get; set; }
        private DnaBluetoothLEAdvertisementWatcher BleWatcher { get; set; }
        /// <summary>
        /// Hash of every complete memory-list reply since the current list request began;
        /// acceptance needs RequestConfirmationCount equal entries.
        /// </summary>
        private IList<int> RecievedMemListHashData { get; set; } = new List<int>();
        /// <summary>
        /// Number of identical list replies needed before a list is accepted; with 2, a single
        /// reply is never accepted on its own.
        /// </summary>
        private int RequestConfirmationCount { get; set; } = 2;
        private bool IsBusy { get; set; }
        /// <summary>
        /// Running log of command values, appended when a command starts, on every received part
        /// and when a request ends.
        /// </summary>
        private IList<CommandType> RequestHistory { get; set; } = new List<CommandType>();
        /// <summary>
        /// Reply length expected for the change command in flight, or -1 when none is pending; a
        /// numeric reply equal to it counts as success.
        /// </summary>
        private int sendChangesExpectedCode = -1;
        /// <summary>
        /// Set true when a list is accepted or the last change is applied. It stops further list
        /// retries and keeps the watchdog from reporting a timeout.
        /// </summary>
        private bool DataReceived { get; set; }
        /// <summary>
        /// Whether an accepted memory list replaces the tree contents or is only passed on through
        /// OnGetMemListSuccessEventHandler.
        /// </summary>
        private bool TreeViewHasToBeUpdate { get; set; }
        /// <summary>
        /// Refreshed when a request starts and on every received part, so the watchdogs measure
        /// silence from the device rather than total duration.
        /// </summary>
        private DateTime LastRequestDataTime { get; set; }


        #endregion

        #region Constructor
        /// <summary>
        /// Builds the tree with the shared root node and creates the BLE watcher. The page is its
        /// own DataContext, so XAML bindings resolve against its properties.
        /// </summary>
        public FileExplorerFrame()
        {
            this.InitializeComponent();
            this.InitalizeLocalizationText();
            var rootNode = new TreeViewNode() { Content = rootTreeViewNode };
            FileTreeView.RootNodes.Add(rootNode);
            BleWatcher = new DnaBluetoothLEAdvertisementWatcher();
            // The payload arrives as an IBuffer; DataReader copies exactly Length bytes into a new
            // array, which is passed on with the timestamp ticks as a ReceivedDataPart.
            BleWatcher.CharValueChanged += (sender, args) =>
            {
                var reader = Windows.Storage.Streams.DataReader.FromBuffer(args.CharacteristicValue);
                var result = new byte[args.CharacteristicValue.Length];
                reader.ReadBytes(result);
                CharacteristicValueChanged(sender, new ReceivedDataPart(args.Timestamp.Ticks, result));
            };
            deviceHasUpdatedFW = true;

            this.DataContext = this;
        }

        /// <summary>
        /// Fills labels from localized resources. The maximum-node label is formatted with 100, the
        /// same limit the add and open handlers enforce.
        /// </summary>
        private void InitalizeLocalizationText()
        {
            TbFolderOrFileName.PlaceholderText = AppResource.Placeholder_FolderOrFileNamePlaceholder;
            #region Validation
            ValidationMessage.Text = AppResource.FileStrctureValidationMessage;
            AddFolderLabel.Text = AppResource.AddFolderButtonText;
            AddFileLabel.Text = AppResource.AddFileButtonText;
            #endregion
            #region Controls
            DeleteLabel.Text = AppResource.Label_Delete;
            SaveLabel.Text = AppResource.Label_Save;
            OpenLabel.Text = AppResource.Label_Open;
            SendLabel.Text = AppResource.Label_Send;
            GetLabel.Text = AppResource.Label_Get;
            ClearLabel.Text = AppResource.Label_Clear;
            NodeCountLabel.Text = AppResource.Label_NodeCount;
            MaxNodeLabel.Text = string.Format(AppResource.Label_MaxNodeLabel, 100);
            #endregion
        }
        #endregion

        #region Functions
        /// <summary>
        /// Formats the device without uploading anything afterwards. After confirmation it finds
        /// the SPP characteristic, subscribes and sends the format command. The loader shown here
        /// is hidden again by HandleFinishedRequest when the reply or an error arrives.
        /// </summary>
        private async void BtnClearDeviceData_Click(object sender, RoutedEventArgs e)
        {
            bool answer = await NotificationHelper.DisplayAlert(string.Empty
                , "Warning! This will delete ALL data in the instrument, including logged current. Do you want to proceed?");
            if (answer)
            {
                string selectedBleDeviceId = rootPage.SelectedBleDeviceId;
                if (!string.IsNullOrEmpty(selectedBleDeviceId))
                {
                    GattCharacteristic characteristic = await BleWatcher.GetCharacteristicsFromDevice(selectedBleDeviceId, StaticServices.SppService, StaticServices.SppCharacteristic);
                    if (characteristic is not null)
                    {
                        // Detaching the follow-up handler means a successful format only reports
                        // and finishes; the Send button is the path that attaches it.
                        this.OnFormatDataSuccessEventHandler -= OnFormatDataSuccessHandler;
                        if (await SubForCharacteristic(characteristic) != GattCommunicationStatus.Success)
                        {
                            rootPage.NotifyUser(AppResource.Warning_CommandError, NotifyType.ErrorMessage);
                            return;
                        }
                        await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => FileFormatingLoader.Visibility = Visibility.Visible);
                        await this.FormatData(characteristic);
                    }
                    else
                    {
                        rootPage.NotifyUser("Error while geting sevice characteristic", NotifyType.ErrorMessage);
                    }
                }
                else
                {
                    rootPage.NotifyUser("Can not find device", NotifyType.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Requests the device structure and, once it is accepted, replaces the tree with it.
        /// </summary>
        private async void BtnGetFileStr_Click(object sender, RoutedEventArgs e)
        {
            await GetConfirmedMemList(true);
        }

        /// <summary>
        /// Uploads the edited tree: the device is formatted first, and OnFormatDataSuccessHandler
        /// then computes the differences and sends them.
        /// </summary>
        private async void BtnSendStr_Click(object sender, RoutedEventArgs e)
        {
            bool approve = await NotificationHelper.DisplayAlert(string.Empty, "Warning! This will delete ALL data in the instrument, including logged current. Do you want to proceed?");
            if (!approve) { return; }
            string selectedBleDeviceId = rootPage.SelectedBleDeviceId;
            if (!string.IsNullOrEmpty(selectedBleDeviceId))
            {
                GattCharacteristic characteristic = await BleWatcher.GetCharacteristicsFromDevice(selectedBleDeviceId, StaticServices.SppService, StaticServices.SppCharacteristic);
                if (characteristic is not null)
                {
                    // Removing before adding leaves exactly one subscription even after repeated
                    // presses; the handler also detaches itself when it runs.
                    this.OnFormatDataSuccessEventHandler -= OnFormatDataSuccessHandler;
                    this.OnFormatDataSuccessEventHandler += OnFormatDataSuccessHandler;
                    if (await SubForCharacteristic(characteristic) != GattCommunicationStatus.Success)
                    {
                        rootPage.NotifyUser(AppResource.Warning_CommandError, NotifyType.ErrorMessage);
                        return;
                    }
                    await this.FormatData(characteristic);
                }
                else
                {
                    rootPage.NotifyUser("Error while geting sevice characteristic", NotifyType.ErrorMessage);
                }
            }
            else
            {
                rootPage.NotifyUser("Can not find device", NotifyType.ErrorMessage);
            }
        }

        /// <summary>
        /// Central reply handler for every command. What a part means depends on currentCommand, so
        /// that field must be set before a command is sent. Every part refreshes
        /// LastRequestDataTime, which keeps the watchdogs alive.
        /// </summary>
        private async void CharacteristicValueChanged(GattCharacteristic characteristic, ReceivedDataPart dataPart)
        {
            LastRequestDataTime = DateTime.UtcNow;
            RequestHistory.Add(currentCommand);
            switch (currentCommand)
            {
                case CommandType.GetConfirmedMemList:
                    {
                        // A reply can span several notifications; parts are buffered until the one
                        // flagged as last.
                        currentCharacteristicChangesResult.ConcatDataPart(dataPart);
                        if (dataPart.IsLastPart)
                        {
                            string data = currentCharacteristicChangesResult.CombineData();
                            // Hashes are compared only with replies received in this same run.
                            // Example with the required count 2: replies hashing A then A give [A,
                            // A], two matches, accepted. A then B leaves only one B, so a third
                            // request goes out; a third A gives [A, B, A] with two A's, accepted.
                            int currentStructureTextHash = data.GetHashCode();
                            this.RecievedMemListHashData.Add(currentStructureTextHash);
                            this.logger.TraceLog("START");
                            this.logger.TraceLog(data);
                            this.logger.TraceLog("END");

                            if (this.RecievedMemListHashData.Count >= RequestConfirmationCount
                                && this.RequestConfirmationCount == this.RecievedMemListHashData.Count(x => x == currentStructureTextHash))
                            {
                                this.logger.TraceLog($"Data Receieved, Attempts: {RecievedMemListHashData.Count}");
                                DataReceived = true;
                                // The tree is rebuilt on the UI thread. All root nodes are
                                // cleared, then the text minus its end marker is split into
                                // CRLF-separated paths for PopulateTreeViewAsync; a leading '/' in
                                // a path recreates the empty-named root.
                                if (this.TreeViewHasToBeUpdate)
                                {
                                    await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                                    {
                                        this.FileTreeView.RootNodes.Clear();
                                        this.PopulateTreeViewAsync(this.FileTreeView,
                                                                   data.Replace(StaticServices.END_OF_COMMAND, "").
                                                                   Split("\r\n",
                                                                         StringSplitOptions.None),
                                                                   '/');
                                    });
                                }
                                rootPage.NotifyUser("Structure loaded successfully", NotifyType.SuccessMessage);
                                // HandleFinishedRequest is not awaited, so its reset may still be
                                // under way when OnGetMemListSuccessEventHandler listeners run.
                                HandleFinishedRequest(characteristic);
                                OnGetMemListSuccessEventHandler?.Invoke(characteristic, data.Replace(StaticServices.END_OF_COMMAND, ""));
                            }
                            else
                            {
                                // Rejected reply: the buffer is cleared so the next reply starts
                                // fresh. A new request is sent only while no list has been
                                // accepted, so late replies do not restart the cycle.
                                currentCharacteristicChangesResult.Clear();
                                this.logger.TraceLog("Request another one");
                                this.logger.TraceLog($"DataRecieved: {DataReceived}");
                                if (!DataReceived)
                                {
                                    RequestMemList(characteristic);
                                }
                            }
                        }
                    }
                    break;
                // Reply to one create or remove command. Text containing ERROR but not EXIST ends
                // the upload with an error. Text containing EXIST, or a number equal to
                // sendChangesExpectedCode, counts as done.
                case CommandType.SendChangesQueue:
                    {
                        logger.TraceLog($"Response: {dataPart.StringData}");
                        if (!string.IsNullOrWhiteSpace(dataPart.StringData))
                        {
                            currentCharacteristicChangesResult.ConcatDataPart(dataPart);
                            string combinedData = currentCharacteristicChangesResult.CombineData();
                            if (combinedData.Contains("ERROR") && !combinedData.Contains("EXIST"))
                            {
                                HandleRequestDataError(characteristic, dataPart.StringData);
                            }
                            if ((combinedData is not null && combinedData.Contains("EXIST"))
                                || (int.TryParse(combinedData, out var removeChanges)
                                    && removeChanges == this.sendChangesExpectedCode))
                            {

                                // If differences remain, the progress bar advances by one and the
                                // next command is scheduled on the main thread. If none remain,
                                // the upload is marked received and finished.
                                if (this.StructureDifferences.Any())
                                {
                                    await
                                    this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal
                                    , () => { this.FileUploadingProgressBar.Value += 1; });
                                    Device.BeginInvokeOnMainThread(async () => await ApplyNextChanges(characteristic, false));
                                }
                                else
                                {
                                    DataReceived = true;
                                    rootPage.NotifyUser("File structure successfully applied", NotifyType.SuccessMessage);
                                    HandleFinishedRequest(characteristic);
                                }
                            }
                        }
                    }
                    break;
                // Any reply part carrying data counts as success and raises
                // OnFormatDataSuccessEventHandler after HandleFinishedRequest has started; an
                // empty part is treated as an error.
                case CommandType.FormatData:
                    {
                        logger.TraceLog("FORMAT DATA HANDLER");
                        logger.TraceLog($"Response: {dataPart.StringData}");
                        if (dataPart.HasData)
                        {
                            rootPage.NotifyUser("Device structure are cleared", NotifyType.StatusMessage);
                            HandleFinishedRequest(characteristic);
                            OnFormatDataSuccessEventHandler?.Invoke(characteristic, null);
                        }
                        else
                        {
                            HandleRequestDataError(characteristic);
                        }
                    }
                    break;
                case CommandType.None:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Adds a folder under the selected node. The checks run in this order: a selection exists,
        /// there are fewer than 100 named nodes, the selected node is a folder, the name is not
        /// empty, and the name is unused. The text box is cleared only after all of them pass.
        /// </summary>
        private async void BtnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            TreeViewNode selectedNode = (TreeViewNode)FileTreeView.SelectedItem;
            if (selectedNode is null)
            {
                rootPage.NotifyUser(AppResource.Warning_EmptyNode, NotifyType.ErrorMessage);
                return;
            }
            int currentNodesCount = GetAllObjectsFromTree(FileTreeView).Count;
            if (currentNodesCount >= 100)
            {
                rootPage.NotifyUser(string.Format(AppResource.Warning_StructureLimit, 100),
                    NotifyType.ErrorMessage);
                return;
            }
            var value = (PathDisplay)selectedNode.Content;
            // A Name containing '_' is refused as a parent, because PopulateTreeViewAsync reads
            // that same marker as a file.
            if (value.DataType == FileType.File || value.Name.Contains("_"))
            {
                rootPage.NotifyUser(AppResource.Warning_NodeIsFile, NotifyType.ErrorMessage);
                return;
            }
            var path = value.Path;
            string folderName = TbFolderOrFileName.Text;
            if (string.IsNullOrEmpty(folderName))
            {
                rootPage.NotifyUser(AppResource.Warning_InvalidFolderName, NotifyType.ErrorMessage);
                return;
            }
            if (!IsFileNameExist(selectedNode, folderName))
            {
                rootPage.NotifyUser(string.Format(AppResource.Warning_FolderExist, folderName), NotifyType.ErrorMessage);
                return;
            }
            this.TbFolderOrFileName.Text = string.Empty;
            // The child's Path is the parent's Path plus the name and '/': adding "logs" under "/"
            // gives "/logs/".
            var newFolder = new PathDisplay(folderName, folderName, path + folderName + "/", FileType.Folder);
            var treeViewNode = new TreeViewNode() { Content = newFolder };
            selectedNode.Children.Add(treeViewNode);
            // The count taken before the add is incremented here instead of walking the tree
            // again.
            currentNodesCount++;
            await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => NodesCounter.Text = currentNodesCount.ToString());
            rootPage.NotifyUser(AppResource.Notification_FolderAdded, NotifyType.SuccessMessage);
        }

        /// <summary>
        /// Adds a file under the selected node, with the same checks as adding a folder but
        /// file-specific messages.
        /// </summary>
        private async void BtnAddFile_Click(object sender, RoutedEventArgs e)
        {
            TreeViewNode selectedNode = (TreeViewNode)FileTreeView.SelectedItem;
            if (selectedNode is null)
            {
                rootPage.NotifyUser(AppResource.Warning_EmptyNode, NotifyType.ErrorMessage);
                return;
            }
            int currentNodesCount = GetAllObjectsFromTree(FileTreeView).Count;
            if (currentNodesCount >= 100)
            {
                rootPage.NotifyUser(string.Format(AppResource.Warning_FileLimit, 100),
                    NotifyType.ErrorMessage);
                return;
            }
            var value = (PathDisplay)selectedNode.Content;
            if (value.DataType == FileType.File || value.Name.Contains("_"))
            {
                rootPage.NotifyUser(AppResource.Warning_NodeIsFile, NotifyType.ErrorMessage);
                return;
            }
            var path = value.Path;
            string fileName = TbFolderOrFileName.Text;
            if (string.IsNullOrEmpty(fileName))
            {
                rootPage.NotifyUser(AppResource.Warning_InvalidFileName, NotifyType.ErrorMessage);
                return;
            }
            if (!IsFileNameExist(selectedNode, fileName))
            {
                rootPage.NotifyUser(string.Format(AppResource.Warning_FileExist, fileName), NotifyType.ErrorMessage);
                return;
            }
            this.TbFolderOrFileName.Text = string.Empty;
            var newFileNameDisplay = fileName ?? "";
            // Files keep a trailing '_' in Name and Path while the display name stays as typed:
            // "data" under "/logs/" becomes Name "data_" and Path "/logs/data_/".
            var newFileName = fileName + "_";
            var newFile = new PathDisplay(newFileName, newFileNameDisplay, path + newFileName + "/", FileType.File);
            var treeViewNode = new TreeViewNode() { Content = newFile };
            selectedNode.Children.Add(treeViewNode);
            currentNodesCount++;
            await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => NodesCounter.Text = currentNodesCount.ToString());
            rootPage.NotifyUser(AppResource.Notification_FileAdded, NotifyType.SuccessMessage);
        }

        /// <summary>
        /// Removes the selected node and its whole subtree after confirmation. Nodes at Depth 0,
        /// which covers the root, cannot be removed. The selection is cleared before removal, and
        /// the counter is recomputed from the tree.
        /// </summary>
        private async void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            TreeViewNode selectedNode = (TreeViewNode)FileTreeView.SelectedItem;
            if (selectedNode is null)
            {
                rootPage.NotifyUser(AppResource.Warning_EmptyNode, NotifyType.ErrorMessage);
                return;
            }
            var answer = await NotificationHelper.DisplayAlert(string.Empty, AppResource.Confirmation_Delete);
            if (!answer)
            {
                return;
            }
            if (selectedNode.Depth == 0)
            {
                rootPage.NotifyUser(AppResource.Warning_RootNodeRemoving, NotifyType.ErrorMessage);
                return;
            }
            this.FileTreeView.SelectedItem = null;
            selectedNode.Parent.Children.Remove(selectedNode);
            int currentNodesCount = GetAllObjectsFromTree(FileTreeView).Count;
            await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => NodesCounter.Text = currentNodesCount.ToString());
            rootPage.NotifyUser("Succesfully removed", NotifyType.SuccessMessage);
        }

        /// <summary>
        /// Writes one line per named node in preorder, each Path without its trailing '/', followed
        /// by the end marker that BtnOpenStr_Click requires. Example: "/logs/" and "/logs/data_/"
        /// become "/logs" and "/logs/data_". A cancelled picker returns without saving, and
        /// exceptions are shown as messages.
        /// </summary>
        private async void BtnSaveStr_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Build list with path
                var allNodes = GetAllObjectsFromTree(FileTreeView);
                string allNodesStr = String.Empty;
                foreach (var item in allNodes)
                {
                    allNodesStr += (item.Path.Remove(item.Path.Length - 1, 1)) + StaticServices.END_OF_LINE;
                }
                allNodesStr += (StaticServices.END_OF_GETMEMLIST_COMMAND);
                StorageFile txtFile = await FilePickerHepler.SaveFileAsTextAsync();
                if (txtFile is null) { return; }
                FileUpdateStatus fileUpdateStatus = await FileChangerHelper.SaveTextToFile(txtFile, allNodesStr);
                if (fileUpdateStatus == FileUpdateStatus.Complete || fileUpdateStatus == FileUpdateStatus.CompleteAndRenamed)
                {
                    rootPage.NotifyUser("Successfully saved", NotifyType.SuccessMessage);
                }
                else
                {
                    rootPage.NotifyUser($"{fileUpdateStatus}", NotifyType.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                rootPage.NotifyUser(ex.Message, NotifyType.ErrorMessage);
            }
        }

        /// <summary>
        /// Loads a saved structure into the existing tree. Files without the end marker are
        /// rejected. The rest is split on CRLF, and more than 100 lines, blank ones included, are
        /// refused. Because the tree is not cleared, existing paths are reused and new ones added,
        /// so opening merges rather than replaces.
        /// </summary>
        private async void BtnOpenStr_Click(object sender, RoutedEventArgs e)
        {
            StorageFile storageFile = await FilePickerHepler.GetSingleFileFromFilePickerAsync(".txt");
            if (storageFile is null) { return; }

            var fileRead = await FileChangerHelper.ReadFileData(storageFile);
            if (fileRead.IsSuccessful)
            {
                if (fileRead.MessageValue.Contains(StaticServices.END_OF_GETMEMLIST_COMMAND))
                {
                    string[] structure = fileRead.MessageValue.Replace(StaticServices.END_OF_GETMEMLIST_COMMAND, string.Empty)
                                                              .Split("\r\n", StringSplitOptions.None);
                    if (structure.Length > 100)
                    {
                        rootPage.NotifyUser(string.Format(AppResource.Warning_FileLimit, 100),
                            NotifyType.ErrorMessage);
                        return;
                    }
                    await this.PopulateTreeViewAsync(this.FileTreeView, structure, '/');
                    int currentNodesCount = GetAllObjectsFromTree(FileTreeView).Count;
                    await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => NodesCounter.Text = currentNodesCount.ToString());
                    rootPage.NotifyUser(AppResource.Notification_Opened, NotifyType.SuccessMessage);
                }
                else
                {
                    rootPage.NotifyUser(AppResource.Warning_FileContainsInvalidName, NotifyType.ErrorMessage);
                }
            }
            else
            {
                rootPage.NotifyUser(AppResource.Warning_CannotBeOpened, NotifyType.ErrorMessage);
            }
        }
        /// <summary>
        /// Flattens the tree depth-first, each parent before its children, and drops entries with
        /// an empty Name, which excludes the shared root. The result drives node counts, saving and
        /// the application structure.
        /// </summary>
        private List<PathDisplay> GetAllObjectsFromTree(TreeView treeView)
        {
            List<TreeViewNode> nodes = GetAllNodesFromRootNode(treeView.RootNodes);
            var result = new List<PathDisplay>();
            foreach (var item in nodes)
            {
                var info = (PathDisplay)item.Content;
                if (!string.IsNullOrEmpty(info.Name))
                {
                    result.Add(info);
                }
            }
            return result;
        }

        /// <summary>
        /// Recursive preorder walk: each node is followed immediately by all of its descendants.
        /// </summary>
        private List<TreeViewNode> GetAllNodesFromRootNode(IList<TreeViewNode> rootNodes)
        {
            List<TreeViewNode> nodes = new List<TreeViewNode>();
            foreach (var item in rootNodes)
            {
                nodes.Add(item);
                if (item.HasChildren)
                {
                    nodes.AddRange(GetAllNodesFromRootNode(item.Children));
                }
            }
            return nodes;
        }

        /// <summary>
        /// Enables device replies on the characteristic, preferring indications over notifications.
        /// If it supports neither, the descriptor is written with the enum default, None. The
        /// watcher's value-changed handler is attached only on Success, and any exception is
        /// returned as Unreachable rather than thrown.
        /// </summary>
        private async Task<GattCommunicationStatus> SubForCharacteristic(GattCharacteristic selectedCharacteristic)
        {
            this.logger.TraceLog("SUBSCRIBE For Characteristic");
            var cccdValue = default(GattClientCharacteristicConfigurationDescriptorValue);
            if (selectedCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
            {
                cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
            }
            else if (selectedCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            {
                cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Notify;
            }

            try
            {
                var result = await selectedCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(cccdValue);
                if (result == GattCommunicationStatus.Success)
                {
                    BleWatcher.AddValueChangedHandler(selectedCharacteristic);
                }
                return result;
            }
            catch (Exception)
            {

                return GattCommunicationStatus.Unreachable;
            }
        }

        /// <summary>
        /// Reverse of SubForCharacteristic: writes None to the descriptor and detaches the watcher
        /// handler on success; exceptions become Unreachable.
        /// </summary>
        private async Task<GattCommunicationStatus> UnsubForCharacteristic(GattCharacteristic selectedCharacteristic)
        {
            this.logger.TraceLog("UNSUBSCRIBE For Characteristic");
            try
            {
                var result = await selectedCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
                if (result == GattCommunicationStatus.Success)
                {
                    BleWatcher.RemoveValueChangedHandler(selectedCharacteristic);
                }
                return result;
            }
            catch (Exception)
            {

                return GattCommunicationStatus.Unreachable;
            }
        }


        /// <summary>
        /// Inserts each path into the tree, creating only the missing levels. For "/logs/data_" the
        /// segments "", "logs" and "data_" give the cumulative paths "/", "/logs/" and
        /// "/logs/data_/". An existing node with a matching Path is reused; otherwise a node is
        /// added under the previous level or, at the first level, as a root node.
        /// </summary>
        private async Task PopulateTreeViewAsync(TreeView treeView, string[] paths, char pathSeparator)
        {
            TreeViewNode lastNode = null;

            foreach (string path in paths)
            {
                // Blank lines, such as the one after a final CRLF, are skipped.
                if (path == string.Empty) continue;

                string itemPath = string.Empty;
                var directoryNames = path.Split(pathSeparator);
                foreach (string directoryName in directoryNames)
                {
                    itemPath += directoryName + pathSeparator;


                    FileType fileType = FileType.Folder;
                    // A segment containing '_' becomes a file, and its display name has trailing
                    // underscores trimmed.
                    if (directoryName.Contains("_"))
                    {
                        fileType = FileType.File;
                    }

                    var currentDirectoryName = new PathDisplay(directoryName, directoryName.TrimEnd('_'), itemPath, fileType);
                    // Nodes are matched by full cumulative Path anywhere in the tree, so the same
                    // name under a different parent is not confused with this one.
                    var nodes = GetSameNodes(treeView.RootNodes, itemPath).ToArray();
                    if (nodes.Length == 0)
                    {
                        if (lastNode is null)
                        {
                            lastNode = new TreeViewNode() { Content = currentDirectoryName };
                            await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => treeView.RootNodes.Add(lastNode));
                        }
                        else
                        {
                            var node = new TreeViewNode() { Content = currentDirectoryName };
                            lastNode.Children.Add(node);
                            lastNode = node;
                        }
                        // Avoid to creat a folder again when it's already created
                    }
                    else
                    {
                        lastNode = nodes[0];
                    }
                }
                // Each line starts again from the top, so its first segment is looked up or added
                // at root level.
                lastNode = null;
            }
        }

        /// <summary>
        /// Lazy recursive preorder search that yields every node whose PathDisplay Path equals the
        /// given path.
        /// </summary>
        private IEnumerable<TreeViewNode> GetSameNodes(IList<TreeViewNode> nodes, string path)
        {
            foreach (var item in nodes)
            {
                if ((item.Content as PathDisplay)?.Path == path)
                {
                    yield return item;
                }
                if (item.Children.Count > 0)
                {
                    foreach (var i in GetSameNodes(item.Children, path))
                    {
                        yield return i;
                    }
                }

            }
        }

        /// <summary>
        /// Collects Path + separator + Name for the node and for its direct children only;
        /// grandchildren are not visited.
        /// </summary>
        private List<string> GetNodesToDelete(TreeViewNode treeViewNodeToDelete, string sep)
        {
            var result = new List<string>();
            var nodeContent = (PathDisplay)treeViewNodeToDelete.Content;
            result.Add(nodeContent.Path + sep + nodeContent.Name);
            if (treeViewNodeToDelete.HasChildren)
            {
                foreach (var node in treeViewNodeToDelete.Children)
                {
                    nodeContent = (PathDisplay)node.Content;
                    result.Add(nodeContent.Path + sep + nodeContent.Name);
                }
            }

            return result;
        }
        #endregion

        #region Send Changes
        /// <summary>
        /// Resets the command state and buffers when the page leaves, so a late reply falls into
        /// the None case.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            currentCommand = CommandType.None;
            currentCharacteristicChangesResult.Clear();
            structureChanges.Clear();
            structureElementsToClear.Clear();
        }

        /// <summary>
        /// Starts a confirmed memory-list read; nothing happens while another exchange is busy. It
        /// shows the loader, clears earlier hashes, subscribes, starts the watchdog and sends the
        /// first request. Later requests come from CharacteristicValueChanged until
        /// RequestConfirmationCount identical replies arrive.
        /// </summary>
        private async Task GetConfirmedMemList(bool updateTreeView)
        {
            if (IsBusy)
            {
                return;
            }
            this.TreeViewHasToBeUpdate = updateTreeView;
            var id = this.rootPage.SelectedBleDeviceId;
            if (!string.IsNullOrEmpty(id))
            {
                await this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () => FileGettingLoader.Visibility = Visibility.Visible).AsTask();
                IsBusy = true;
                RecievedMemListHashData.Clear();
                GattCharacteristic characteristic = await BleWatcher.GetCharacteristicsFromDevice(id, StaticServices.SppService, StaticServices.SppCharacteristic);
                if (characteristic is not null)
                {
                    logger.TraceLog($"Required confirmation count: {RequestConfirmationCount}");

                    // currentCommand is set before subscribing and sending so that the first reply
                    // is routed to the list case.
                    currentCommand = CommandType.GetConfirmedMemList;
                    await SubForCharacteristic(characteristic);

                    LastRequestDataTime = DateTime.UtcNow;
                    RequestHistory.Add(currentCommand);

                    DataReceived = false;
                    CurrentRequestId = Guid.NewGuid();
                    // The watchdog ticks each second and keeps running while data arrived in the
                    // last six seconds, then stops. It reports a timeout only if no list was
                    // accepted and a list read is still in progress.
                    Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                    {
                        if ((DateTime.UtcNow - LastRequestDataTime).TotalSeconds > 6)
                        {
                            if (!DataReceived)
                            {
                                if (currentCommand == CommandType.GetConfirmedMemList)
                                    HandleRequestDataError(characteristic, "Time out exception");
                            }
                            return false;
                        }
                        return true;
                    });

                    await RequestMemList(characteristic);
                }
                else
                {
                    IsBusy = false;
                    rootPage.NotifyUser("Error while geting sevice characteristic", NotifyType.ErrorMessage);
                }
            }
            else
            {
                rootPage.NotifyUser("Can not find device", NotifyType.ErrorMessage);
            }
        }

        /// <summary>
        /// Sends the list command once; a failed send closes the exchange through
        /// HandleRequestDataError.
        /// </summary>
        private async Task RequestMemList(GattCharacteristic characteristic)
        {
            logger.TraceLog("Send command: GETMEM*LIST");
            var sendResult = await BleWatcher.SendCommandToChar(characteristic, DeviceConstants.Commands.GetMemList);
            if (sendResult.IsSuccessful)
            {
                rootPage.NotifyUser("The current structure is requested", NotifyType.SuccessMessage);
            }
            else
            {
                HandleRequestDataError(characteristic);
            }
        }

        /// <summary>
        /// Builds StructureDifferences from the tree and starts uploading them. Every application
        /// path that does not start with DeviceConstants.DefaultFilePath and is absent from
        /// CurrentDeviceStructure, compared through GetPurePath, becomes a Create entry. The list
        /// is then pruned or reordered depending on deviceHasUpdatedFW.
        /// </summary>
        private async Task CheckAndApplyChanges(GattCharacteristic characteristic, string deviceStructure = "", bool optimized = true)
        {
            // The application structure is rebuilt from the tree only when it is empty.
            if (!this.CurrentApplicationStructure.Any())
            {
                UpdateCurrentApplicationStructure();
            }

            StructureDifferences.Clear();

            var deviceStructureCorrectPath = this.CurrentApplicationStructure
                                                        .Where(filePath => !filePath.FilePath.StartsWith(DeviceConstants.DefaultFilePath)).ToList();

            foreach (var file in deviceStructureCorrectPath)
            {
                // CREATE FILES AND FOLDERS
                if (!this.CurrentDeviceStructure.Any(deviceFile => file.FilePath.GetPurePath() == deviceFile.FilePath.GetPurePath()))
                {
                    this.StructureDifferences.Add(new DeviceFileDiffModel(file.FilePath)
                    {
                        ReqiuredActionType = ReqiuredActionType.Create
                    });
                }
            }

            // Pruning pass, deepest NodeLevel first. A folder is dropped when an already kept
            // deeper entry's first NodeLevel + 1 PathArray elements equal the folder's own
            // PathArray; files are always kept.
            if (!this.deviceHasUpdatedFW && optimized)
            {
                List<DeviceFileDiffModel> optimizedStructure = new List<DeviceFileDiffModel>();
                foreach (var group in this.StructureDifferences.GroupBy(x => x.NodeLevel).OrderByDescending(x => x.Key))
                {
                    foreach (var file in group)
                    {
                        // Folders already covered by a deeper path are skipped
                        if (file.FileType != FileType.Folder
                            || !optimizedStructure.Where(x => x.NodeLevel > file.NodeLevel)
                                                  .Any(x => string.Join('/', x.PathArray.Take(file.NodeLevel + 1))
                                                            == string.Join('/', file.PathArray)))
                        {
                            optimizedStructure.Add(file);
                        }
                    }
                }
                // Keeps only the entries that survived the pass.
                this.StructureDifferences.RemoveAll(x => !optimizedStructure.Any(o => o == x));
            }
            if (this.StructureDifferences.Any())
            {
                // Re-order several elements depending on firmware type
                if (this.deviceHasUpdatedFW)
                {
                    // Folders go first in their current order, then files in reverse: differences
                    // [file F, folder B, folder A] become [B, A, F]. Here fileList holds the
                    // folders and folderList the files.
                    var fileList = this.StructureDifferences.Where(x => x.FileType == FileType.Folder).ToList();
                    var folderList = this.StructureDifferences.Where(x => x.FileType == FileType.File).Reverse().ToList();
                    this.StructureDifferences.Clear();
                    this.StructureDifferences.AddRange(fileList);
                    this.StructureDifferences.AddRange(folderList);
                }
                this.logger.TraceLog($"Structure changes: {StructureDifferences.Count}");

                // The progress maximum is the number of commands to send; each accepted reply adds
                // one.
                await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    this.FileUploading.Visibility = this.FileUploadingProgressBar.Visibility = Visibility.Visible;
                    this.FileUploadingProgressBar.Minimum = 0;
                    this.FileUploadingProgressBar.Value = 0;
                    this.FileUploadingProgressBar.Maximum = this.StructureDifferences.Count;
                });

                // Subscribing, resetting DataReceived and starting the watchdog all happen before
                // the first command, so its reply is caught and timed. The watchdog reports a
                // timeout after six silent seconds unless the upload has completed.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await SubForCharacteristic(characteristic);
                    CurrentRequestId = Guid.NewGuid();
                    DataReceived = false;
                    LastRequestDataTime = DateTime.UtcNow;
                    Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                    {
                        if ((DateTime.UtcNow - LastRequestDataTime).TotalSeconds > 6)
                        {
                            if (!DataReceived)
                            {
                                HandleRequestDataError(characteristic, "Time out exception");
                            }
                            return false;
                        }
                        return true;
                    });
                    await ApplyNextChanges(characteristic);
                });
            }
            else
            {
                this.logger.TraceLog("No differences found");
                this.rootPage.NotifyUser("No differences found", NotifyType.StatusMessage);
            }
        }

        /// <summary>
        /// Sends one pending change and removes it from StructureDifferences before sending, so a
        /// failed send is not retried. With withRemoving, creates are picked shallowest first, and
        /// removes, deepest first, only once no create remains; otherwise list order decides. With
        /// an empty list nothing is sent and the exchange ends with an error.
        /// </summary>
        private async Task ApplyNextChanges(GattCharacteristic characteristic, bool withRemoving = false)
        {
            // The reply buffer is cleared so that the combined text belongs to this command only.
            currentCharacteristicChangesResult.Clear();
            currentCommand = CommandType.SendChangesQueue;
            this.RequestHistory.Add(currentCommand);

            MessageModel sendResult = new MessageModel(false, "");

            if (this.StructureDifferences.Any())
            {
                DeviceFileDiffModel file;

                if (withRemoving)
                {
                    file = this.StructureDifferences.Where(file => file.ReqiuredActionType == ReqiuredActionType.Create).OrderBy(x => x.NodeLevel).ThenBy(x => x.FileType).ThenByDescending(x => x.FilePath).FirstOrDefault();
                    if (file is null)
                    {
                        file = this.StructureDifferences.Where(file => file.ReqiuredActionType == ReqiuredActionType.Remove).OrderByDescending(x => x.NodeLevel).ThenBy(x => x.FileType).ThenByDescending(x => x.FilePath).FirstOrDefault();
                    }
                }
                else
                {
                    file = this.StructureDifferences.FirstOrDefault();
                }

                string commandToSend = null;
                switch (file.ReqiuredActionType)
                {
                    case ReqiuredActionType.Create:
                        commandToSend = file.FileType == FileType.Folder ? DeviceConstants.Commands.MakeMemDir(file.FilePath.GetPurePath(),
                                                                                                              rootPage.FirmwareVersion)
                                                                        : DeviceConstants.Commands.MakeMemFile(file.FilePath.GetPurePath(),
                                                                                                               rootPage.FirmwareVersion);
                        break;
                    case ReqiuredActionType.Remove:
                        commandToSend = file.FileType == FileType.Folder ? DeviceConstants.Commands.RemoveMemDir(file.FilePath.GetPurePath())
                                                                        : DeviceConstants.Commands.RemoveMemFile(file.FilePath.GetPurePath());
                        break;
                    default:
                        throw new ArgumentException($"Unexpected file type: {file.FileType}");
                }
                // The expected reply is the command's length without its line ending: a
                // 20-character command plus END_OF_LINE expects the reply "20".
                this.sendChangesExpectedCode = commandToSend.Replace(DeviceConstants.Commands.END_OF_LINE, string.Empty).Length;

                StructureDifferences.Remove(file);
                this.logger.TraceLog("Send Command: " + commandToSend);
                this.logger.TraceLog($"Excpected Response Code: { this.sendChangesExpectedCode}");

                sendResult = await BleWatcher.SendCommandToChar(characteristic, commandToSend ?? "");

                this.logger.TraceLog($"Command Result: {sendResult.IsSuccessful}");
            }

            // A failed or skipped send ends the whole exchange through HandleFinishedRequest.
            if (sendResult.IsSuccessful)
            {
                this.rootPage.NotifyUser("Requst for creating structure was sended", NotifyType.SuccessMessage);
            }
            else
            {
                this.rootPage.NotifyUser(AppResource.Warning_CommandError, NotifyType.ErrorMessage);
                HandleFinishedRequest(characteristic);
            }
        }

        /// <summary>
        /// Sends the format command and marks the page busy; completion arrives through the
        /// FormatData case of CharacteristicValueChanged. Calls made while busy are ignored.
        /// </summary>
        private async Task FormatData(GattCharacteristic characteristic)
        {
            if (this.IsBusy)
            {
                return;
            }
            IsBusy = true;

            this.logger.TraceLog("Format Data Command: FORMAT");
            rootPage.NotifyUser(AppResource.Notification_Clearing, NotifyType.StatusMessage);

            currentCommand = CommandType.FormatData;
            this.RequestHistory.Add(currentCommand);

            var sendResult = await BleWatcher.SendCommandToChar(characteristic, DeviceConstants.Commands.Format);

            if (!sendResult.IsSuccessful)
            {
                rootPage.NotifyUser(AppResource.Warning_FormatError, NotifyType.ErrorMessage);
                HandleFinishedRequest(characteristic);
            }
        }

        /// <summary>
        /// Replaces CurrentApplicationStructure with the tree's named paths, passed through
        /// GetPurePath. They are in reverse preorder, so descendants come before their ancestors.
        /// </summary>
        private void UpdateCurrentApplicationStructure()
        {
            List<PathDisplay> abstractDeviceFileList = GetAllObjectsFromTree(this.FileTreeView);
            CurrentApplicationStructure.Clear();
            foreach (var file in abstractDeviceFileList.Reverse<PathDisplay>())
            {
                CurrentApplicationStructure.Add(new DeviceFileInfoModel(file.Path.GetPurePath()));
            }
        }

        /// <summary>
        /// Closes the exchange first, then logs and shows the command error, appending the message
        /// when one is given.
        /// </summary>
        private void HandleRequestDataError(GattCharacteristic characteristic, string message = null)
        {
            HandleFinishedRequest(characteristic);
            if (string.IsNullOrEmpty(message))
            {
                this.logger.TraceLog(AppResource.Warning_CommandError);
                this.rootPage.NotifyUser(AppResource.Warning_CommandError, NotifyType.ErrorMessage);
            }
            else
            {
                this.logger.TraceLog(AppResource.Warning_CommandError + ": " + message);
                this.rootPage.NotifyUser(AppResource.Warning_CommandError + ": " + message, NotifyType.ErrorMessage);
            }
        }

        /// <summary>
        /// One-shot listener: starts the comparison without awaiting it and detaches itself, so
        /// later list confirmations do not trigger uploads.
        /// </summary>
        private void SendStructureOnMemListUpdated(object sender, string data)
        {
            _ = CheckAndApplyChanges(sender as GattCharacteristic, data, true);
            OnGetMemListSuccessEventHandler -= SendStructureOnMemListUpdated;
        }

        /// <summary>
        /// Follow-up to a successful format on the Send path; it detaches itself first so it runs
        /// once. HandleFinishedRequest, started just before this event, is not awaited. The 300 ms
        /// pause comes before the UI-thread work that hides the loader, rebuilds the application
        /// structure and starts CheckAndApplyChanges, which subscribes again.
        /// </summary>
        private async void OnFormatDataSuccessHandler(object sender, EventArgs e)
        {
            OnFormatDataSuccessEventHandler -= OnFormatDataSuccessHandler;

            await Task.Delay(300);
            await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                FileFormatingLoader.Visibility = Visibility.Collapsed;
                UpdateCurrentApplicationStructure();
                await CheckAndApplyChanges(sender as GattCharacteristic, string.Empty, true);
            });
        }

        /// <summary>
        /// Common end of an exchange on success or failure. It hides all loaders, resets the
        /// progress bar, clears IsBusy and currentCommand, detaches the watcher handler,
        /// unsubscribes and empties the buffers. It is async void, so callers continue before the
        /// UI and unsubscribe steps complete.
        /// </summary>
        private async void HandleFinishedRequest(GattCharacteristic characteristic)
        {
            await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                this.FileGettingLoader.Visibility
                    = this.FileFormatingLoader.Visibility
                    = this.FileUploading.Visibility
                    = this.FileUploadingProgressBar.Visibility
                    = Visibility.Collapsed;
                this.FileUploadingProgressBar.Value = 0;
            });
            IsBusy = false;
            currentCommand = CommandType.None;
            this.RequestHistory.Add(currentCommand);

            BleWatcher.RemoveValueChangedHandler(characteristic);
            await UnsubForCharacteristic(characteristic);
            sendChangesExpectedCode = -1;
            currentCharacteristicChangesResult.Clear();
            structureChanges.Clear();
            structureElementsToClear.Clear();
        }
        #endregion

        #region Move Nodes
        /// <summary>
        /// Records the dragged node's parent and index for a possible undo.
        /// </summary>
        private void FileTreeView_DragItemsStarting(TreeView sender, TreeViewDragItemsStartingEventArgs args)
        {
            var item = args.Items?.FirstOrDefault() as TreeViewNode;
            PreviousParent = item?.Parent;
            DraggedItemPreviousPosition = PreviousParent.Children.IndexOf(item);
        }

        /// <summary>
        /// Checks a finished drop and undoes a rejected one by reinserting the node at its recorded
        /// position. Drops at top level or onto a file are reverted, and so is a drop onto a folder
        /// that already holds a child with the same Name. Accepted moves rewrite the Path of the
        /// node and all its descendants.
        /// </summary>
        private void FileTreeView_DragItemsCompleted(TreeView sender, TreeViewDragItemsCompletedEventArgs args)
        {
            var draggedOverItem = args.NewParentItem as TreeViewNode;
            var itemInfo = args.Items?.FirstOrDefault() as TreeViewNode;
            if (draggedOverItem is null)
            {
                // The new position of the item is on the root level, items are not allowed outside of root node
                rootPage.NotifyUser(AppResource.Warning_CannotMoveOutsideRoot, NotifyType.ErrorMessage);
                sender.RootNodes.Remove(itemInfo);
                PreviousParent.Children.Insert(DraggedItemPreviousPosition, itemInfo);
                return;
            }
            var itemContent = draggedOverItem.Content as PathDisplay;
            var dragedItemContent = itemInfo.Content as PathDisplay;
            if (itemContent.DataType == FileType.File)
            {
                // File are not allowed to have a child
                draggedOverItem.Children.Remove(itemInfo);
                PreviousParent.Children.Insert(DraggedItemPreviousPosition, itemInfo);
                return;
            }
            else if (itemContent.DataType == FileType.Folder)
            {
                // The moved node is already among the children, so a count above 1 means another
                // child has the same Name; names are compared exactly, underscore included.
                var sameNodeName = draggedOverItem.Children.Count(node => (node.Content as PathDisplay).Name == dragedItemContent.Name);
                if (sameNodeName > 1)
                {
                    // Two element has to have a different name
                    rootPage.NotifyUser(AppResource.Warning_SameNameItem, NotifyType.ErrorMessage);
                    draggedOverItem.Children.Remove(itemInfo);
                    PreviousParent.Children.Insert(DraggedItemPreviousPosition, itemInfo);
                    return;
                }
                SetNodePath(itemInfo, itemContent.Path);
            }
        }

        /// <summary>
        /// Rebuilds paths recursively from the new parent: moving folder "c" with file "d_" under
        /// "/x/" gives "/x/c/" and "/x/c/d_/".
        /// </summary>
        private void SetNodePath(TreeViewNode node, string parentPath)
        {
            var content = (PathDisplay)node.Content;
            content.Path = parentPath + content.Name + "/";
            foreach (var child in node.Children)
            {
                SetNodePath(child, content.Path);
            }
        }

        /// <summary>
        /// Returns true when the name is free. It returns false if the name equals the selected
        /// node's Name or any child's NameWithoutUnderscore, ignoring case, so "Logs" is refused
        /// under a folder with a child named "logs".
        /// </summary>
        private bool IsFileNameExist(TreeViewNode selectedNode, string fileName)
        {
            var selectedNodeContent = selectedNode.Content as PathDisplay;

            var childNodes = selectedNode.Children.ToList();
            if (selectedNodeContent.Name.Equals(fileName, StringComparison.InvariantCultureIgnoreCase)
                || (childNodes.Any() && childNodes.Select(x => x.Content as PathDisplay).Any(c => fileName.Equals(c.NameWithoutUnderscore,
                                                                                       StringComparison.InvariantCultureIgnoreCase))))
            {
                return false;
            }
            return true;
        }
        #endregion
    }
}
