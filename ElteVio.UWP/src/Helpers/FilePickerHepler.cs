/*
 * Wraps UWP storage access for the app's local folder and the system file and folder pickers.
 * Local-folder lookups and the copy-with-rename routine all resolve names against the shared
 * static storageFolder field, the copy using its Path with System.IO calls. The pickers only
 * return the chosen StorageFile or StorageFolder, and callers do any reading or writing. Failures
 * reach callers in different ways: null from local-folder lookups, a false MessageModel from the
 * copy, and exceptions from the pickers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace ElteVio.UWP.Helpers
{
    public static class FilePickerHepler
    {
        /// <summary>
        /// Public and writable, so reassigning it redirects every lookup and copy in this class to
        /// another folder.
        /// </summary>
        public static StorageFolder storageFolder = ApplicationData.Current.LocalFolder;
        /// <summary>
        /// Returns null both when the file is missing and on any other failure, so callers cannot
        /// tell the two apart and must null-check.
        /// </summary>
        public static async Task<StorageFile> GetFileFromLocalFolder(string fileName)
        {
            try
            {
                return await storageFolder.GetFileAsync(fileName);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch(Exception)
            {
                return null;
            }
        }
        public static async Task<StorageFile> GetOrCreateFileFromLocalFolder(string fileName)
        {
            try
            {
                return await storageFolder.GetFileAsync(fileName);
            }
            catch (FileNotFoundException)
            {
                // Only the not-found case creates the file; any other error falls through to the
                // null return below.
                return await storageFolder.CreateFileAsync(fileName);
            }
            catch(Exception)
            {
                return null;
            }

        }
        public static async Task<StorageFile> GetSingleFileFromFilePickerAsync(string fileTypeFilter = "*")
        {
            try
            {
                var filePicker = new FileOpenPicker();
                filePicker.ViewMode = PickerViewMode.Thumbnail;
                // A null or empty filter leaves the picker's filter list empty instead of adding
                // an entry.
                if (!string.IsNullOrEmpty(fileTypeFilter))
                {
                    filePicker.FileTypeFilter.Add(fileTypeFilter);
                }
                // Yields null when the user cancels the picker.
                return await filePicker.PickSingleFileAsync();
            }
            catch(Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// The four save helpers differ only in the offered file type; each returns null if the
        /// user cancels, and none writes content.
        /// </summary>
        public static async Task<StorageFile> SaveFileAsTextAsync()
        {
            var savePicker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary
            };
            savePicker.FileTypeChoices.Add("Text document", new List<string>() { ".txt" });

            return await savePicker.PickSaveFileAsync();
        }
        public static async Task<StorageFile> SaveFileAsJsonAsync()
        {
            var savePicker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary
            };
            savePicker.FileTypeChoices.Add("JSON document", new List<string>() { ".json" });

            return await savePicker.PickSaveFileAsync();
        }
        public static async Task<StorageFile> SaveFileAsCsvAsync()
        {
            var savePicker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary
            };
            savePicker.FileTypeChoices.Add("CSV document", new List<string>() { ".csv" });

            return await savePicker.PickSaveFileAsync();
        }

        public static async Task<StorageFile> SaveFileAsPdfAsync()
        {
            var savePicker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary
            };
            savePicker.FileTypeChoices.Add("Pdf document", new List<string>() { ".pdf" });

            return await savePicker.PickSaveFileAsync();
        }
        public static async Task<StorageFolder> GetFolderFromFolderPickerAsync()
        {
            try
            {
                var folderPicker = new FolderPicker();
                folderPicker.SuggestedStartLocation = PickerLocationId.Desktop;
                // The "*" filter lets the folder picker show all files while browsing.
                folderPicker.FileTypeFilter.Add("*");

                return await folderPicker.PickSingleFolderAsync();
            }
            catch (Exception)
            {
                throw;
            }
        }
        public static TelmeNo.Models.MessageModel CopyFileToLocalFolder(string filePath)
        {
            try
            {
                string newFileName = filePath;
                // Skips copying when the source already sits in the local folder under the same
                // name; the paths are compared as plain strings joined with a backslash.
                if (filePath != storageFolder.Path + "\\" + Path.GetFileName(filePath))
                {
                    if (!File.Exists(storageFolder.Path + "\\" + Path.GetFileName(filePath))) //不重复移动
                    {
                        // Resets the source file's own attributes to Normal, clearing flags such
                        // as read-only, before it is copied.
                        File.SetAttributes(filePath, System.IO.FileAttributes.Normal);
                        File.Copy(filePath, storageFolder.Path + "\\" + Path.GetFileName(filePath));
                    }
                    else //要移动的文件名重复，添加文件名末尾
                    {
                        File.SetAttributes(filePath, System.IO.FileAttributes.Normal);
                        // The new name keeps the source directory and adds a "(n)" suffix; only
                        // its file-name part sets the copy target.
                        newFileName = AddNumToFileName(filePath);
                        File.Copy(filePath, storageFolder.Path + "\\" + Path.GetFileName(newFileName));
                    }
                    // The success message carries the source path, or that path with its suffix,
                    // not the local-folder path.
                    return new TelmeNo.Models.MessageModel(true, newFileName);
                }
                else
                {
                    return new TelmeNo.Models.MessageModel(true, newFileName);
                }
            }
            catch(Exception e)
            {
                // Any IO failure becomes a false result carrying the exception message instead of
                // propagating.
                return new TelmeNo.Models.MessageModel(false, e.Message);
            }
        }

        private static string AddNumToFileName(string filePath)
        {
            string extension = Path.GetExtension(filePath);
            string tempName = filePath.Substring(0, filePath.Length - extension.Length);
            string tempFilePath = filePath;
            int index = 1;
            // Example: for C:\a\report.txt with report.txt and report(1).txt already local, the
            // loop tries report(1) and then report(2), returning C:\a\report(2).txt.
            while (File.Exists(storageFolder.Path + "\\" + Path.GetFileName(tempFilePath)))
            {
                tempFilePath = tempName + "(" + index.ToString() + ")" + extension;
                index += 1;
            }
            return tempFilePath;

        }
    }
}
