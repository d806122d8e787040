/*
 * Reads and writes file contents and reports the outcome as a value rather than throwing. Reads
 * and picker-based saves work on StorageFile references, while WriteFileData works on a plain path
 * through System.IO. Reads and path writes return a MessageModel, which pairs a success flag with
 * either the file text or an error message. The two save methods return the FileUpdateStatus from
 * CachedFileManager, bracketing each write between DeferUpdates and CompleteUpdatesAsync in that
 * order.
 */
using TelmeNo.Models;
using ElteVio.Localization;
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Provider;

namespace ElteVio.UWP.Helpers
{
    /// <summary>
    /// 读取、更改、写入文件的工具类
    /// </summary>
    public static class FileChangerHelper
    {
        /// <summary>
        /// 读取文件
        /// </summary>
        /// <param name="selectedFile">文件</param>
        /// <returns>读取的结果</returns>
        public static async Task<MessageModel> ReadFileData(StorageFile selectedFile)
        {

            try
            {
                // A null file and a failed read both return false with empty content, so a caller
                // sees the same result for either case.
                if (selectedFile != null)
                {
                    var content = await Windows.Storage.FileIO.ReadTextAsync(selectedFile);

                    return new MessageModel(true, content);
                }
                return new MessageModel(false, "");
            }
            catch (Exception ex)
            {
                return new MessageModel(false, "");
            } 
        }

        /// <summary>
        /// 覆盖原文件内容
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="data">数据</param>
        /// <returns>写入的结果</returns>
        public static MessageModel WriteFileData(string filePath, string data)
        {
            try
            {
                // Only an existing file is written; a missing path returns the localized no-access
                // message and creates nothing, and an existing file's content is replaced with
                // data followed by a line terminator.
                if (System.IO.File.Exists(filePath))
                {
                    using StreamWriter sw = new StreamWriter(filePath);
                    //开始写入
                    sw.WriteLine(data);
                    //清空缓冲区
                    sw.Close();
                    return new MessageModel(true, "");
                }
                return new MessageModel(false, AppResource.FileNoAccessMessage);
            }
            catch (Exception exc)
            {
                // Any exception from opening or writing, such as denied access, comes back as its
                // message with a false flag.
                return new MessageModel(false, exc.Message);
            }
        }

        /// <summary>  
        /// 文件保存  
        /// </summary>  
        /// <param name="selectedFile">通过文件选择器获取的文件引用</param>  
        /// <param name="content">输入文件待保存内容</param>  
        /// <returns>文件操作结果</returns>  
        public static async Task<FileUpdateStatus> SaveTextToFile(StorageFile selectedFile, string content)
        {
            try
            {
                //开启文件内容改变操作列表的监听  
                Windows.Storage.CachedFileManager.DeferUpdates(selectedFile);
                // The write happens while updates are deferred, and CompleteUpdatesAsync then
                // reports whether the file's provider accepted the change.
                await Windows.Storage.FileIO.WriteTextAsync(selectedFile, content);
                //完成对文件内容的本次改动  
                return await Windows.Storage.CachedFileManager.CompleteUpdatesAsync(selectedFile);
            }
            catch (Exception ex)
            {
                // Any exception in the sequence, including one from DeferUpdates, is reported only
                // as Failed, and its details are dropped.
                return FileUpdateStatus.Failed;
            }
        }

        /// <summary>
        /// 图片保存
        /// </summary>
        /// <param name="selectedFile">通过文件选择器获取的文件引用</param>
        /// <param name="content">输入文件待保存内容</param>
        /// <returns>文件操作结果</returns>
        public static async Task<FileUpdateStatus> SaveDataToFile(StorageFile selectedFile, byte[] content)
        {
            try
            {
                //开启文件内容改变操作列表的监听  
                Windows.Storage.CachedFileManager.DeferUpdates(selectedFile);
                // Follows the same defer, write, complete sequence as SaveTextToFile, but writes
                // the raw bytes unchanged.
                await Windows.Storage.FileIO.WriteBytesAsync(selectedFile, content);
                //完成对文件内容的本次改动  
                return await Windows.Storage.CachedFileManager.CompleteUpdatesAsync(selectedFile);
            }
            catch (Exception ex)
            {
                return FileUpdateStatus.Failed;
            }
        }
    }
}
