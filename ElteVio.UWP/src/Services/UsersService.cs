/*
 * Loads a stored list of users from a JSON file.
 */
using TelmeNo.Models;
using ElteVio.UWP.Helpers;
using ElteVio.UWP.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;

namespace ElteVio.UWP.Services
{
    public sealed class UsersService
    {
        async Task<List<UserModel>> GetAllUsers(string fileName = null)
        {
            var res = new List<UserModel>();
            StorageFile file = null;

            // A given fileName is looked up in the app's local folder. Otherwise the user picks a
            // .json file.
            if (fileName != null)
            {
                file = await FilePickerHepler.GetFileFromLocalFolder(fileName);
            }
            else
            {
                file = await FilePickerHepler.GetSingleFileFromFilePickerAsync(".json");
            }

            if (file != null)
            {
                var getSavedMemberData = await FileChangerHelper.ReadFileData(file);

                if (getSavedMemberData.IsSuccessful)
                {
                    res = JsonHelper.AsObjectList<UserModel>(getSavedMemberData.MessageValue);
                }
            }
            else
            {
                // Null means no file was obtained, while a failed read still returns the empty
                // list created above.
                return null;
            }

            return res;
        }
    }
}
