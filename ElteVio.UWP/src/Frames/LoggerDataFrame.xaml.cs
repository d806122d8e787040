/*
 * Fetches log files from the Bluetooth LE device chosen on the main page, turns the replies into
 * path-keyed log entries, and shows them in a tree that can be saved as JSON or CSV, or reloaded
 * from JSON. The Get button subscribes to the serial characteristic, resets the shared request
 * state, starts a one-second polling timer and sends the command. Each notification then reaches
 * CharacteristicValueChanged, which handles it according to currentCommand. After more than three
 * seconds with no notification, the timer either parses the buffered reply through
 * HandleLogDataReceived or reports a timeout. Both paths end in HandleFinishedRequest, which hides
 * the loader, resets the command and unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls;
using TelmeNo.Models;
using TelmeNo.Services;
using ElteVio.Localization;
using ElteVio.UWP.Extensions;
using ElteVio.UWP.Helpers;
using ElteVio.UWP.Models;
using Xamarin.Forms;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using TreeView = Microsoft.UI.Xaml.Controls.TreeView;
using TreeViewNode = Microsoft.UI.Xaml.Controls.TreeViewNode;
using ElteVio.UWP.StaticData;
using ElteVio.Constants;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Storage.Provider;
using Serilog;

namespace ElteVio.UWP.Frames
{
    public sealed partial class LoggerDataFrame
    {
        /// <summary>
        /// Tells CharacteristicValueChanged which reply the incoming notifications belong to; None
        /// has no case in that switch, so notifications that arrive while it is set are ignored.
        /// </summary>
        public enum TypeOfCommandSent
        {
            None,
            GetLogList,
            GetLogAll,
            GetLogData
        }

        /// <summary>
        /// Looks up the characteristic, sends commands and registers value handlers; the
        /// constructor subscribes to its CharValueChanged event so every chunk reaches
        /// CharacteristicValueChanged.
        /// </summary>
        private DnaBluetoothLEAdvertisementWatcher BleWatcher { get; set; }
        public bool IsBusy { get; private set; }
        /// <summary>
        /// Set when a request starts and again on each notification; the polling timer measures the
        /// silence since this moment.
        /// </summary>
        public DateTime LastRequestDataTime { get; private set; }
        public bool DataReceived { get; private set; }
        /// <summary>
        /// Becomes true once a buffered chunk carries the sequence-ending marker, and decides
        /// whether the timer parses the reply or reports a timeout.
        /// </summary>
        public bool LogDataReceived { get; private set; }
        private MainPage rootPage = MainPage.Current;
        /// <summary>
        /// Holds the ids of requests that produced at least one notification; an id is added once,
        /// however many chunks arrive for it.
        /// </summary>
        private IList<Guid> RequestHistory { get; set; } = new List<Guid>();
        private Guid CurrentRequestId { get; set; }

        /// <summary>
        /// Chunks of the active reply in arrival order; cleared when a Get starts and when a
        /// request finishes, so replies never mix.
        /// </summary>
        private List<ReceivedDataPart> currentCharacteristicChangesResult = new List<ReceivedDataPart>();
        private List<string> structureChanges = new List<string>();
        private TypeOfCommandSent currentCommand = TypeOfCommandSent.None;
        ILogger logger = App.Logger;

        /// <summary>
        /// Queue of paths still to fetch in the list-then-fetch flow; its first element is the path
        /// whose content is currently requested.
        /// </summary>
        List<string> memsFileArray = new List<string>();
        private string memData = "";
        /// <summary>
        /// Accumulated log entries that feed the tree; a Get does not clear them, so entries from
        /// repeated requests merge by path, and only unloading the page empties them.
        /// </summary>
        List<LogMemData> memNodes = new List<LogMemData>();

        public LoggerDataFrame()
        {
            this.InitializeComponent();
            InitalizeLocalizationText();
            // The JSON item must stay at index 0, because saving treats SelectedIndex 0 as JSON
            // and anything else as CSV.
            CbFileTypeList.Items.Clear();
            CbFileTypeList.Items.Add(new ComboBoxItem { Content = "JSON Document", Tag = 0 });
            CbFileTypeList.Items.Add(new ComboBoxItem { Content = "CSV Document", Tag = 1 });
            CbFileTypeList.SelectedIndex = 0;

            BleWatcher = new DnaBluetoothLEAdvertisementWatcher();
            // Copies the notified buffer into a byte array and wraps it with the timestamp ticks,
            // so the handler below works on plain bytes.
            BleWatcher.CharValueChanged += (sender, args) =>
            {
                var reader = DataReader.FromBuffer(args.CharacteristicValue);
                var data = new byte[args.CharacteristicValue.Length];
                reader.ReadBytes(data);

                CharacteristicValueChanged(sender, new ReceivedDataPart(args.Timestamp.Ticks, data));
            };
        }

        private void InitalizeLocalizationText()
        {
            SaveLabel.Text = AppResource.Label_Save;
            OpenLabel.Text = AppResource.Label_Open;
            GetLabel.Text = AppResource.Label_Get;
        }

        /// <summary>
        /// Runs once per notification as async void; refreshing LastRequestDataTime first is what
        /// keeps the polling timer from ending a request that is still streaming.
        /// </summary>
        private async void CharacteristicValueChanged(GattCharacteristic characteristic, ReceivedDataPart dataPart)
        {
            LastRequestDataTime = DateTime.UtcNow;
            if (!RequestHistory.Contains(CurrentRequestId))
            {
                RequestHistory.Add(CurrentRequestId);
            }

            switch (currentCommand)
            {
                // Chunks are buffered until the last part arrives. The combined text, with the end
                // marker removed, is split on CRLF, and each non-empty line becomes both a tree
                // entry and a queued path.
                case TypeOfCommandSent.GetLogList:
                    currentCharacteristicChangesResult.Add(dataPart);

                    if (dataPart.IsLastPart)
                    {
                        foreach (var line in currentCharacteristicChangesResult
                            .CombineData()
                            .Replace(StaticServices.END_OF_COMMAND, "")
                            .Split("\r\n"))
                        {
                            if (string.IsNullOrEmpty(line))
                                continue;

                            memNodes.Add(new LogMemData(line));
                            memsFileArray.Add(line);
                        }

                        if (memsFileArray.Count > 0)
                        {
                            // Switching to GetLogData before sending matters because the reply's
                            // notifications must be handled by the file-content case. A send
                            // failure resets the command to None, so any later chunks are ignored.
                            currentCommand = TypeOfCommandSent.GetLogData;
                            var sendedResponse = await BleWatcher.SendCommandToChar(characteristic,
                                string.Concat(StaticServices.GetLogFile, memsFileArray.First(), StaticServices.END_OF_LINE));
                            if (sendedResponse.IsSuccessful)
                            {
                                rootPage.NotifyUser(
                                  string.Format(AppResource.MeasurementAcquistionMessage, memsFileArray.Count),
                                  NotifyType.StatusMessage);
                            }
                            else
                            {
                                rootPage.NotifyUser(
                                  AppResource.MeasurementDataRequestErrorMessage,
                                  NotifyType.ErrorMessage);
                                currentCommand = TypeOfCommandSent.None;
                            }
                        }
                        else
                        {
                            // No paths were listed, so the current entries are redrawn and the
                            // request is closed straight away.
                            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                                () =>
                                {
                                    TreeViewLogger.RootNodes.Clear();
                                    PopulateTreeViewAsync(TreeViewLogger, memNodes, '/');
                                });
                            HandleFinishedRequest(characteristic);
                        }
                    }
                    break;
                case TypeOfCommandSent.GetLogData:
                    // Each single notification is treated as one whole file body; the end marker
                    // is stripped and CRLF becomes LF, so "a\r\nb" becomes "a\nb".
                    var responseData = dataPart.StringData.Replace(StaticServices.END_OF_GETLOGFILE_COMMAND, "").Replace("\r\n", "\n");

                    // The content is stored on the first entry whose path contains ".log". The
                    // head of the path queue is removed in both branches, so the queue shrinks by
                    // one per notification.
                    var item = this.memNodes.Where(el => el.MemPath.Contains(".log")).FirstOrDefault();
                    if (item != null)
                    {
                        item.MemData = responseData;
                        this.memsFileArray.Remove(memsFileArray.First());
                    }
                    else
                    {
                        this.memsFileArray.Remove(memsFileArray.First());
                    }

                    this.memData = "";

                    // While paths remain, the next one is requested and the status shows how many
                    // are left; once the queue is empty the tree is redrawn and the request
                    // closed.
                    if (memsFileArray.Count > 0)
                    {
                        var sendedResponse = await BleWatcher.SendCommandToChar(characteristic,
                        string.Concat(StaticServices.GetLogFile, memsFileArray.First(), StaticServices.END_OF_LINE));
                        if (sendedResponse.IsSuccessful)
                        {
                            rootPage.NotifyUser(
                              string.Format(AppResource.LogAcquistionMessage, memsFileArray.Count),
                              NotifyType.StatusMessage);
                        }
                        else
                        {
                            rootPage.NotifyUser(
                              AppResource.LogDataRequestErrorMessage,
                              NotifyType.ErrorMessage);
                        }
                    }
                    else
                    {
                        await Dispatcher.RunAsync(
                           CoreDispatcherPriority.Normal,
                           () =>
                           {
                               TreeViewLogger.RootNodes.Clear();
                               PopulateTreeViewAsync(TreeViewLogger, memNodes, '/');
                           });
                        rootPage.NotifyUser(
                          AppResource.MeasurementLogReceivedMessage,
                          NotifyType.SuccessMessage);
                        HandleFinishedRequest(characteristic);
                    }
                    break;
                // Chunks are only buffered here; parsing waits for the polling timer, which fires
                // after the device has gone quiet.
                case TypeOfCommandSent.GetLogAll:
                    currentCharacteristicChangesResult.ConcatDataPart(dataPart);

                    if (dataPart.StringData.Contains(DeviceConstants.Commands.GetSequenceResponseCommandEnding))
                    {
                        LogDataReceived = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Needs a selected device id and the serial characteristic. The value handler is
        /// registered only when the subscription write succeeds, but the command is still sent when
        /// it fails.
        /// </summary>
        private async void BtnGetLogger_Click(object sender, RoutedEventArgs e)
        {
            var deviceId = rootPage.SelectedBleDeviceId;

            if (!string.IsNullOrEmpty(deviceId))
            {
                var characteristic = await BleWatcher.GetCharacteristicsFromDevice(deviceId, DeviceConstants.SppService, DeviceConstants.SppCharacteristic);

                if (characteristic != null)
                {
                    var writeStatus = await this.SubForCharacteristic(characteristic);

                    if (writeStatus == GattCommunicationStatus.Success)
                    {
                        BleWatcher.AddValueChangedHandler(characteristic);
                    }

                    // The request state is reset before the command is sent, so the first reply
                    // chunk already lands in an empty buffer under GetLogAll with a fresh request
                    // id.
                    this.currentCommand = TypeOfCommandSent.GetLogAll;
                    this.memsFileArray.Clear();
                    this.LastRequestDataTime = DateTime.UtcNow;
                    this.DataReceived = false;
                    this.LogDataReceived = false;
                    this.CurrentRequestId = Guid.NewGuid();
                    this.currentCharacteristicChangesResult.Clear();
                    await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        GettingLoader.Visibility = Visibility.Visible;
                    });

                    // Returning true keeps the timer ticking. For example, if the last chunk
                    // arrived at 10 s, the ticks at 11, 12 and 13 s see at most three seconds of
                    // silence and continue, while the tick at 14 s ends the request and returns
                    // false.
                    Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                    {
                        if ((DateTime.UtcNow - LastRequestDataTime).TotalSeconds <= 3)
                            return true;

                        if (LogDataReceived) HandleLogDataReceived(characteristic, currentCharacteristicChangesResult.CombineData());
                        else
                        {
                            this.logger.TraceLog("Timeout exception");
                            HandleRequestDataError(characteristic, AppResource.TimeOutRequestMessage);
                        }
                        return false;
                    });

                    logger.TraceLog($"Command {DeviceConstants.Commands.GetLogAll} sent");
                    var sendedResponse = await BleWatcher.SendCommandToChar(characteristic,
                      string.Concat(DeviceConstants.Commands.GetLogAll, DeviceConstants.Commands.END_OF_LINE));
                    if (sendedResponse.IsSuccessful)
                    {
                        this.rootPage.NotifyUser(AppResource.CommandSentSuccessMessage,
                          NotifyType.SuccessMessage);
                    }
                    else
                    {
                        // Only the handler is detached here; the timer started above keeps running
                        // and later reports a timeout, because LogDataReceived stays false.
                        BleWatcher.RemoveValueChangedHandler(characteristic);
                        rootPage.NotifyUser(AppResource.CommandSendingErrorMessage, NotifyType.ErrorMessage);
                    }
                }
                else
                {
                    rootPage.NotifyUser(AppResource.DeviceCharacteristicReadingException, NotifyType.ErrorMessage);
                }
            }
            else
            {
                rootPage.NotifyUser(AppResource.CannotFindDeviceMessage, NotifyType.ErrorMessage);
            }
        }

        // Save as File Button
        private async void BtnSaveLogger_Click(object sender, RoutedEventArgs e)
        {
            // Entries are read back from the displayed tree rather than from memNodes, so content
            // loaded with Open is saved as well.
            var memNodes = this.GetAllObjectsFromTree(this.TreeViewLogger);

            bool isJsonFormat = CbFileTypeList.SelectedIndex == 0;

            StorageFile file;

            if (isJsonFormat)
                file = await FilePickerHepler.SaveFileAsJsonAsync();
            else
                file = await FilePickerHepler.SaveFileAsCsvAsync();

            // The picker returns null when the user cancels, and then nothing is written.
            if (file == null) return;

            string memStr;
            if (isJsonFormat)
                memStr = JsonHelper.AsJsonList(memNodes);
            else
            {
                // CSV output is each entry's MemData lines with empty lines dropped, plus one
                // blank line per entry; for example "h\n\nr" writes "h", "r" and then an empty
                // line.
                var csvBuilder = new StringBuilder();
                foreach (var node in memNodes)
                {
                    foreach (var line in node.MemData.Split('\n'))
                    {
                        if (!string.IsNullOrEmpty(line))
                            csvBuilder.AppendLine(line);
                    }
                    csvBuilder.AppendLine();
                }
                memStr = csvBuilder.ToString();
            }

            FileUpdateStatus result = await FileChangerHelper.SaveTextToFile(file, memStr);
            // Both completion states count as success; any other status is shown by its enum name.
            if (result == FileUpdateStatus.Complete || result == FileUpdateStatus.CompleteAndRenamed)
                rootPage.NotifyUser(AppResource.SuccessSavedMessage, NotifyType.SuccessMessage);
            else
                rootPage.NotifyUser(result.ToString(), NotifyType.ErrorMessage);
        }

        // Get from File Button
        private async void BtnOpenLogger_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the tree with the entries read from a JSON file; memNodes is left as it
            // was.
            List<LogMemData> memStr = await GetMemStr();
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                                () =>
                                {
                                    TreeViewLogger.RootNodes.Clear();
                                    PopulateTreeViewAsync(TreeViewLogger, memStr, '/');
                                });
        }

        /// <summary>
        /// Returns an empty list when the picker is cancelled or the read fails (the failure also
        /// notifies the user), so the caller then clears the tree.
        /// </summary>
        private async Task<List<LogMemData>> GetMemStr()
        {
            List<LogMemData> res = new List<LogMemData>();
            StorageFile file = await FilePickerHepler.GetSingleFileFromFilePickerAsync(".json");

            if (file != null)
            {
                MessageModel msg = await FileChangerHelper.ReadFileData(file);

                if (msg.IsSuccessful)
                {
                    res = JsonHelper.AsObjectList<LogMemData>(msg.MessageValue);
                }
                else
                {
                    rootPage.NotifyUser(AppResource.DataReadingErrorMessage, NotifyType.ErrorMessage);
                }
            }
            return res;
        }

        /// <summary>
        /// A null list returns an unsuccessful result with an empty message instead of writing a
        /// file.
        /// </summary>
        private MessageModel WriteMemNodesToFile(List<MemNode> memStr, string filePath)
        {
            if (memStr != null)
            {
                string jsonStr = JsonHelper.AsJsonList(memStr);
                return FileChangerHelper.WriteFileData(filePath, jsonStr);
            }
            else
            {
                return new MessageModel(false, "");
            }
        }

        /// <summary>
        /// True for any non-empty path that contains an underscore.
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
        /// Takes the first line and keeps the text after its last '/'; for example "File :
        /// /a/b_\r\n..." gives "b_".
        /// </summary>
        private string GetFileNameFromMems(string fileMem)
        {
            return fileMem.Split("\r\n").First().Split("/").Last();
        }

        /// <summary>
        /// Removes the header prefix from the first line, either "File : " or the CSV indicator;
        /// for example "File : /a/b_" gives "/a/b_".
        /// </summary>
        private string GetFilePathFromMems(string fileMem, bool csv = false)
        {
            if (!csv)
                return fileMem.Split("\r\n").First().Replace("File : ", string.Empty);
            else return fileMem.Split("\r\n").First().Replace(DeviceConstants.CSVFormatIndicator, string.Empty);
        }

        /// <summary>
        /// Flattens the tree and skips nodes with an empty name, which come from empty segments
        /// such as a leading separator. The stored path loses its trailing separator, so "/a/b/"
        /// becomes "/a/b", and intermediate folder nodes are saved as entries too.
        /// </summary>
        private List<LogMemData> GetAllObjectsFromTree(TreeView treeView)
        {
            var allNodes = this.GetAllNodesFromRootNode(treeView.RootNodes);
            var resultList = new List<LogMemData>();
            foreach (var node in allNodes)
            {
                var pathDisplay = (PathDisplay)node.Content;
                if (!string.IsNullOrEmpty(pathDisplay.Name))
                    resultList.Add(new LogMemData(pathDisplay.Path.Remove(pathDisplay.Path.Length - 1), pathDisplay.NameWithMemData, pathDisplay.AddData));
            }
            return resultList;
        }

        /// <summary>
        /// Pre-order depth-first walk: each node is listed before its descendants.
        /// </summary>
        private List<TreeViewNode> GetAllNodesFromRootNode(IList<TreeViewNode> rootNodes)
        {
            var output = new List<TreeViewNode>();
            foreach (var node in rootNodes)
            {
                output.Add(node);
                if (node.HasChildren)
                    output.AddRange(GetAllNodesFromRootNode(node.Children));
            }
            return output;
        }

        /// <summary>
        /// Indicate is preferred over Notify; a characteristic with neither gets a None write. Any
        /// exception is reported as Unreachable, so callers just compare against Success.
        /// </summary>
        private async Task<GattCommunicationStatus> SubForCharacteristic(GattCharacteristic selectedCharacteristic)
        {
            try
            {
                GattClientCharacteristicConfigurationDescriptorValue cccdValue =
                  GattClientCharacteristicConfigurationDescriptorValue.None;
                if (selectedCharacteristic.CharacteristicProperties
                  .HasFlag(GattCharacteristicProperties.Indicate))
                {
                    cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
                }
                else if (selectedCharacteristic.CharacteristicProperties
                  .HasFlag(GattCharacteristicProperties.Notify))
                {
                    cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Notify;
                }

                return await selectedCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(cccdValue);
            }
            catch (Exception)
            {
                return GattCommunicationStatus.Unreachable;
            }
        }

        /// <summary>
        /// Called by the polling timer with the combined buffer; it upserts one entry per file
        /// segment, then redraws the tree and closes the request.
        /// </summary>
        private async void HandleLogDataReceived(GattCharacteristic characteristic, string responseData) {
            this.logger.TraceLog("HandleMemDataRecieved START");
            
            // Shared exit for replies with no usable content: redraw the current entries, report
            // that no log data was found, and finish the request.
            Action finished = async () => {
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                   () =>
                   {
                       TreeViewLogger.RootNodes.Clear();
                       PopulateTreeViewAsync(TreeViewLogger, memNodes, '/');
                   });
                rootPage.NotifyUser(AppResource.NoLogDataFoundMessage, NotifyType.StatusMessage);
                this.HandleFinishedRequest(characteristic);
            };
            
            if (string.IsNullOrEmpty(responseData) || !responseData.Contains(DeviceConstants.Commands.END_OF_COMMAND))
                finished();
            else
            {
                // With the sequence ending removed, the reply is split on the end-of-command
                // marker into one segment per file.
                var responseLines = responseData.Replace(DeviceConstants.Commands.GetSequenceResponseCommandEnding, string.Empty).Split(DeviceConstants.Commands.END_OF_COMMAND);
                
                // Every segment being marked empty counts as no data at all. A mix only skips the
                // empty segments in the loop below.
                if (responseLines.All(x => x.Contains(DeviceConstants.Commands.FileIsEmpty))) finished();
                else
                {
                    foreach (var line in responseLines)
                    {
                        if (string.IsNullOrWhiteSpace(line) || line.Contains(DeviceConstants.Commands.FileIsEmpty)) continue;

                        // Both variants of the start string are removed, so either form of segment
                        // header leaves the same raw text.
                        var rawMemData = line.Replace(DeviceConstants.Commands.LoggingDataBeginString, string.Empty).Replace(DeviceConstants.Commands.LoggingDataBeginStringAlt, string.Empty);
                        var csvFormat = line.Contains(DeviceConstants.CSVFormatIndicator);
                        logger.TraceLog("LOGDATA ");  
                        logger.TraceLog(rawMemData);
                        var fileName = GetFileNameFromMems(rawMemData);
                        var filePath = GetFilePathFromMems(rawMemData, csvFormat);
                        string data;
                        
                        // Header rows are kept as they are. Other rows have their first field
                        // turned into a label, for example "12,3.4,5" gives id "12:" and rest
                        // "3.4,5", and a numeric id is run through ToFixedString(6).
                        if (csvFormat) {
                            var csvBuilder = new StringBuilder();
                            foreach(var csvLine in rawMemData.Split("\r\n")) 
                            {
                                if (string.IsNullOrWhiteSpace(csvLine)) continue;
                                if (csvLine.StartsWith(DeviceConstants.LogTableHeader)) csvBuilder.Append(csvLine).Append("\n");
                                else {
                                    var idPrefix = csvLine.Split(',').First() + ",";
                                    string id = idPrefix.Replace(",", ":");
                                    // Escaping makes the field match literally, and the count of 1
                                    // removes only its first occurrence, so an identical value
                                    // later in the row survives.
                                    string rest = new Regex(Regex.Escape(idPrefix)).Replace(csvLine, string.Empty, 1).Trim();
                                    id = int.TryParse(id.Trim(':'), out _) ? id.ToFixedString(6) : id;
                                    csvBuilder.Append(id + " " + rest + "\n");
                                }
                            }
                            data = csvBuilder.ToString();                                
                        }
                        else data = rawMemData.Replace(DeviceConstants.Commands.END_OF_COMMAND, string.Empty).Replace("\r\n", "\n");
                        
                        // Entries are keyed by path, so fetching again overwrites an existing
                        // entry's data instead of adding a duplicate.
                        if (!this.memNodes.Any(n => n.MemPath == filePath))
                        {
                            this.memNodes.Add(new LogMemData(filePath));
                        }
                        var item = this.memNodes.Where(el => el.MemPath == filePath).FirstOrDefault();
                        if (item != null)
                        {
                            // Trailing underscores are trimmed from the file name inside the
                            // displayed data ("b_" becomes "b"); the untouched segment is kept in
                            // CsvData, which the tree carries as AddData.
                            item.MemData = data.Replace(fileName, fileName.TrimEnd('_'));
                            item.CsvData = rawMemData;
                        }
                    }
                    this.logger.TraceLog("HandleLogDataReceived FINISHED ");
                    await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                       () =>
                       {
                           TreeViewLogger.RootNodes.Clear();
                           PopulateTreeViewAsync(TreeViewLogger, memNodes, '/');
                       });
                    rootPage.NotifyUser(AppResource.LogDataReceivedMessage, NotifyType.SuccessMessage);    
                    this.HandleFinishedRequest(characteristic);
                }
            }
        }

        /// <summary>
        /// Writes None to the descriptor to stop notifications; exceptions are mapped to
        /// Unreachable, as in the subscribe method.
        /// </summary>
        private async Task<GattCommunicationStatus> UnsubForCharacteristic(GattCharacteristic selectedCharacteristic)
        {
            try
            {
                return await selectedCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
            }
            catch (Exception)
            {
                return GattCommunicationStatus.Unreachable;
            }
        }

        /// <summary>
        /// Searches the whole tree for nodes whose Path equals the given prefix. A matching node's
        /// children are not searched, which is sound because a descendant's prefix is always
        /// longer.
        /// </summary>
        private IEnumerable<TreeViewNode> GetSameNodes(IList<TreeViewNode> nodes, string path)
        {
            foreach (TreeViewNode node in nodes)
            {
                if ((node.Content as PathDisplay)?.Path == path)
                {
                    yield return node;
                }
                else if (node.Children.Count > 0)
                {
                    foreach (TreeViewNode child in GetSameNodes(node.Children, path))
                    {
                        yield return child;
                    }
                }
            }
        }

        /// <summary>
        /// Each entry's path is walked one segment at a time, building a cumulative prefix with a
        /// trailing separator; for "/a/b" the prefixes are "/", "/a/" and "/a/b/". An existing node
        /// with that prefix is reused, otherwise a new node is created under the previous one.
        /// </summary>
        private async Task PopulateTreeViewAsync(TreeView treeView, List<LogMemData> paths, char pathSeparator)
        {
            treeView.RootNodes.Clear();
            TreeViewNode lastNode = null;
            foreach (LogMemData path in paths)
            {
                string partialPath = string.Empty;
                foreach (string item in path.MemPath.Split(pathSeparator))
                {
                    partialPath += item + pathSeparator;
                    // Empty segments, such as the one before a leading separator, become Folder
                    // nodes; every named segment is typed File.
                    FileType filetype = FileType.Folder;
                    if (!string.IsNullOrEmpty(item))
                        filetype = FileType.File;

                    // Every node built for this entry carries the entry's full MemData and
                    // CsvData, including intermediate nodes.
                    var pathDisplay = new PathDisplay(item, item, partialPath, filetype, path.MemData) { AddData = path.CsvData };

                    TreeViewNode[] sameItems = GetSameNodes(treeView.RootNodes, partialPath).ToArray();
                    if (sameItems.Length == 0)
                    {
                        if (lastNode == null)
                        {
                            lastNode = new TreeViewNode
                            {
                                Content = pathDisplay
                            };
                            // Root nodes are added through the dispatcher, while children are
                            // attached directly to nodes that are already in the tree.
                            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                              () =>
                              {
                                  treeView.RootNodes.Add(lastNode);
                              });
                        }
                        else
                        {
                            TreeViewNode newNode = new TreeViewNode
                            {
                                Content = pathDisplay
                            };
                            lastNode.Children.Add(newNode);
                            lastNode = newNode;
                        }
                    }
                    else
                    {
                        lastNode = sameItems[0];
                    }
                }
                // Clearing lastNode makes the next path start again from the root level.
                lastNode = null;
            }
        }

        /// <summary>
        /// Closes the request first and then reports the error, adding the detail text when one is
        /// given.
        /// </summary>
        private void HandleRequestDataError(GattCharacteristic characteristic, string message = null)
        {
            this.HandleFinishedRequest(characteristic);

            if (String.IsNullOrEmpty(message))
            {
                this.rootPage.NotifyUser(AppResource.CommandSendingErrorMessage,
                  NotifyType.ErrorMessage);
            }
            else
            {
                this.rootPage.NotifyUser($"{AppResource.CommandSendingErrorMessage}: {message}",
                  NotifyType.ErrorMessage);
            }
        }

        /// <summary>
        /// Resetting the command to None makes late notifications fall through the switch. The
        /// handler is removed and the descriptor unsubscribed, and the buffers are cleared for the
        /// next request.
        /// </summary>
        private async void HandleFinishedRequest(GattCharacteristic characteristic)
        {
            await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                GettingLoader.Visibility = Visibility.Collapsed;
            });

            this.IsBusy = false;
            this.currentCommand = TypeOfCommandSent.None;
            BleWatcher.RemoveValueChangedHandler(characteristic);
            await this.UnsubForCharacteristic(characteristic);
            this.currentCharacteristicChangesResult.Clear();
            this.structureChanges.Clear();
        }

        /// <summary>
        /// Drops all fetched entries and request state when the page unloads; the characteristic
        /// subscription is not touched here.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            this.currentCharacteristicChangesResult.Clear();
            this.currentCommand = TypeOfCommandSent.None;
            this.memsFileArray.Clear();
            this.memData = "";
            this.memNodes.Clear();
        }
    }
}
