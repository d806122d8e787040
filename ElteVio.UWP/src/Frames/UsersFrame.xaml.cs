/*
 * Manages a list of user records kept as JSON in the app's local folder file "Users.json", editing
 * them through a form of text boxes and a combo box whose items carry each UserModel in their Tag.
 * Users is the in-memory list: it is loaded at construction, changed by save and delete, and
 * written back whole to the file after each change. SelectedUser decides what save does. When it
 * is null, save adds a new user; when it is set, save replaces the entry with the same Id.
 * Whenever a user is chosen or saved, it is also pushed to MainPage as its selected user. A
 * separate button can replace the list with one read from a picked JSON file.
 */
using TelmeNo.Models;
using ElteVio.UWP.Helpers;
using ElteVio.UWP.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace ElteVio.UWP.Frames
{
    public sealed partial class UsersFrame : Page
    {
        /// <summary>
        /// Read from MainPage.Current once, when the page is constructed, so later changes to
        /// Current are not seen here.
        /// </summary>
        MainPage rootPage = MainPage.Current;

        /// <summary>
        /// Null means the next save adds a new user; otherwise the save replaces the stored user
        /// whose Id matches this one.
        /// </summary>
        UserModel SelectedUser = null;
        /// <summary>
        /// Starts empty but is replaced by the loaded result, which is null when Users.json does
        /// not exist, so code that appends must handle null.
        /// </summary>
        List<UserModel> Users = new List<UserModel>();

        public UsersFrame()
        {
            InitializeComponent();
            // Not awaited, so the combo fills after the constructor returns, and exceptions from
            // this load are not observed here.
            _ = GetUsersFromLocalFolder();
            InitalizeLocalizationText();
        }

        private void InitalizeLocalizationText()
        {
            AddLabel.Text = Localization.AppResource.Label_Add;
            SaveLabel.Text = Localization.AppResource.Label_Save;
            DeleteLabel.Text = Localization.AppResource.Label_Delete;
            OpenLabel.Text = Localization.AppResource.Label_Open;
            LogoLabel.Text = Localization.AppResource.Label_Logo;
            CbUsersList.Header = Localization.AppResource.Header_Users;
            CbUsersList.PlaceholderText = Localization.AppResource.Placeholder_SelectedUser;
            TbFieldNameCompany.Text = Localization.AppResource.Label_Company;
            TbFieldNameContactPerson.Text = Localization.AppResource.Label_ContactPerson;
            TbFieldNameAddress.Text = Localization.AppResource.Label_Address;
            TbFieldNameZipCode.Text = Localization.AppResource.Label_ZipCode;
            TbFieldNamePlace.Text = Localization.AppResource.Label_Place;
            TbFieldNamePhone.Text = Localization.AppResource.Label_Phone;
            TbFieldNameEmail.Text = Localization.AppResource.Label_Email;
            TbFieldNameTestPerson.Text = Localization.AppResource.Label_TestPerson;
        }

        private async void BtnSaveUsers_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedUser == null)
            {
                UserModel userModel = GetUserModel();
                // Starts as success with an empty message so that a user without an image passes
                // the check below without any copy.
                MessageModel ImageCopyStatus = new MessageModel(true, "");
                if (!string.IsNullOrEmpty(userModel.ImagePath))
                {
                    // On success MessageValue holds the copied file's path, which replaces the
                    // form path; on failure it holds the error text shown in the else branch.
                    ImageCopyStatus = FilePickerHepler.CopyFileToLocalFolder(userModel.ImagePath);
                    if (ImageCopyStatus.IsSuccessful)
                        userModel.ImagePath = ImageCopyStatus.MessageValue;
                }

                if (ImageCopyStatus.IsSuccessful)
                {
                    // Users is null when no file was found at startup; assigning the new list back
                    // means later edits and deletes work on the same list.
                    List<UserModel> allUsers = Users ?? new List<UserModel>();

                    if (Users == null)
                        Users = allUsers;
                    allUsers.Add(userModel);
                   
                    // The file is created if missing, and the full list, not only the new user, is
                    // serialized into it.
                    StorageFile storageFile = await FilePickerHepler.GetOrCreateFileFromLocalFolder("Users.json");
                    MessageModel writeFileToPath = WriteAllUsersToFile(allUsers, storageFile.Path);

                    if (writeFileToPath.IsSuccessful)
                    {
                        rootPage.NotifyUser(Localization.AppResource.User_SuccessfullyAddedMessage, NotifyType.SuccessMessage);
                        
                        CbUsersList.Items.Clear();
                        // Rebuilds every item so the combo matches the saved list; the Tag lets
                        // the selection handler get the model back.
                        foreach (var _user in Users)
                        {
                            CbUsersList.Items.Add(new ComboBoxItem { Content = _user.ToString(), Tag = _user });
                            // Selects the item for the model that was just added so it shows as
                            // the current user.
                            if (_user == userModel)
                                CbUsersList.SelectedIndex = CbUsersList.Items.Count - 1;
                        }
                        #region Set Selected User in MainPage

                        rootPage.SelectedUser = userModel;
                        rootPage.ChangeSelectedUserName(rootPage.SelectedUser.ContactPerson);

                        #endregion
                    }
                    else
                    {
                        rootPage.NotifyUser(Localization.AppResource.ErrorMessage, NotifyType.ErrorMessage);
                    }

                }
                else
                {
                    rootPage.NotifyUser(ImageCopyStatus.MessageValue, NotifyType.ErrorMessage);
                }

            }
            else
            {
                // Builds a fresh model from the form text, and this replaces the stored entry as a
                // whole.
                UserModel userModel = GetUserModel();
                List<UserModel> allUsers = Users;

                MessageModel ImageCopyStatus = new MessageModel(true, "");

                var AllUsers = Users;
                // Copies only when the form has a path whose file-name part differs from the
                // stored ImagePath. For example, form path C:\pics\logo.png gives logo.png, and if
                // the stored value is logo.png no copy is made.
                if (AllUsers[AllUsers.FindIndex(ind => ind.Id.Equals(SelectedUser.Id))].ImagePath != Path.GetFileName(userModel.ImagePath)
                    && !string.IsNullOrEmpty(userModel.ImagePath))
                {
                    ImageCopyStatus = FilePickerHepler.CopyFileToLocalFolder(userModel.ImagePath);
                    if (ImageCopyStatus.IsSuccessful)
                        userModel.ImagePath = ImageCopyStatus.MessageValue;
                }

                if (ImageCopyStatus.IsSuccessful)
                {
                    // allUsers is the same list object as Users, so the replacement is visible
                    // through Users before the file is written.
                    allUsers[allUsers.FindIndex(ind => ind.Id.Equals(SelectedUser.Id))] = userModel;
                    StorageFile storageFile = await FilePickerHepler.GetOrCreateFileFromLocalFolder("Users.json");

                    MessageModel writeFileToPath = WriteAllUsersToFile(allUsers, storageFile.Path);

                    if (writeFileToPath.IsSuccessful)
                    {
                        rootPage.NotifyUser(Localization.AppResource.User_SuccessfullyEditedMessage, NotifyType.SuccessMessage);

                        CbUsersList.Items.Clear();
                        foreach (var _user in Users)
                        {
                            CbUsersList.Items.Add(new ComboBoxItem { Content = _user.ToString(), Tag = _user, });
                            if (_user == userModel)
                                CbUsersList.SelectedIndex = CbUsersList.Items.Count - 1;
                        }

                        #region Set Selected User in MainPage

                        rootPage.SelectedUser = userModel;
                        rootPage.ChangeSelectedUserName(rootPage.SelectedUser.ContactPerson);

                        #endregion
                    }
                    else
                    {
                        rootPage.NotifyUser("Error", NotifyType.ErrorMessage);
                    }
                }
                else
                {
                    rootPage.NotifyUser(ImageCopyStatus.MessageValue, NotifyType.ErrorMessage);
                }
            }
        }
        private async void BtnDeleteUser_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedUser != null)
            {
                List<UserModel> allUsers = Users;

                // Removes the entry by Id, then the remaining list is written to the file.
                allUsers.RemoveAt(allUsers.FindIndex(ind => ind.Id.Equals(SelectedUser.Id)));
                StorageFile storageFile = await FilePickerHepler.GetOrCreateFileFromLocalFolder("Users.json");

                MessageModel writeFileToPath = WriteAllUsersToFile(allUsers, storageFile.Path);

                if (writeFileToPath.IsSuccessful)
                {
                    rootPage.NotifyUser(Localization.AppResource.User_SuccessfullyDeletedMessage, NotifyType.SuccessMessage);

                    // Rebuilt without setting a selection, so the combo shows no user afterwards.
                    CbUsersList.Items.Clear();
                    foreach (var _user in Users)
                    {
                        CbUsersList.Items.Add(new ComboBoxItem { Content = _user.ToString(), Tag = _user });
                    }
                }
                else
                {
                    rootPage.NotifyUser(Localization.AppResource.ErrorMessage, NotifyType.ErrorMessage);
                }
            }
            else
            {
                rootPage.NotifyUser(Localization.AppResource.User_NotSelectedMessage, NotifyType.ErrorMessage);
            }
        }
        private void BtnCreateUser_Click(object sender, RoutedEventArgs e)
        {
            ClearUserForm();
            // Set after ClearUserForm so the next save takes the add branch.
            SelectedUser = null;
        }
        private void CbUsersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Null when the selection is cleared, for example after Items.Clear or ClearUserForm.
            // In that case the form and MainPage's user are left as they were.
            SelectedUser = ((ComboBoxItem)CbUsersList.SelectedItem)?.Tag as UserModel;

            if (SelectedUser != null)
            {
                SetUserForm(SelectedUser);

                #region Set Selected User in MainPage

                rootPage.SelectedUser = SelectedUser;
                rootPage.ChangeSelectedUserName(SelectedUser.ContactPerson);

                #endregion
            }
        }
        private async Task GetUsersFromLocalFolder()
        {
            // Returns null when Users.json is absent, leaving the combo untouched. Returns an
            // empty list when the read fails, which clears the combo.
            Users = await GetAllUsers("Users.json");

            if (Users != null)
            {
                CbUsersList.Items.Clear();
                foreach (var _user in Users)
                {
                    CbUsersList.Items.Add(new ComboBoxItem { Content = _user.ToString(), Tag = _user });
                }
            }
        }
        private async void BtnGetUsers_Click(object sender, RoutedEventArgs e)
        {
            List<UserModel> users = await GetAllUsers();

            // Null only when no file was picked. A read failure gives an empty list, which
            // replaces the current users. The imported list is only written to Users.json by the
            // next save or delete.
            if (users != null)
            {
                Users = users;
                CbUsersList.Items.Clear();
                foreach (var _user in Users)
                {
                    CbUsersList.Items.Add(new ComboBoxItem { Content = _user.ToString(), Tag = _user });
                }
            }
        }
        private async void BtnFieldNameImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // "*" lets any file type be picked as a logo.
                var file = await FilePickerHepler.GetSingleFileFromFilePickerAsync("*");
                if (file != null)
                {
                    // Application now has read/write access to the picked file                 
                    StorageFile copyFile = await file.CopyAsync(ApplicationData.Current.LocalFolder, $"{Guid.NewGuid()}.jpg", NameCollisionOption.ReplaceExisting);
                    // The copy in the local folder gets a new GUID name with a .jpg extension
                    // whatever the source type. The text box then holds that local path, which a
                    // later save passes to CopyFileToLocalFolder.
                    TbUserModelImage.Text = copyFile.Path;
                    SetLogoImagePreview(copyFile.Path);
                }
            }
            catch (Exception ex)
            {
                // Picker and copy failures are shown to the user instead of escaping the async
                // void handler.
                rootPage.NotifyUser(ex.Message, NotifyType.ErrorMessage);
            }
        }

        #region Helps

        /// <summary>
        /// The path must form an absolute URI, such as a full file path or an ms-appx URI, or the
        /// Uri constructor throws. BitmapCreateOptions.None allows a cached image to be reused.
        /// </summary>
        private void SetLogoImagePreview(string path, UriKind uriKind = UriKind.Absolute)
        {
            // Clears the container first so it always holds a single preview image.
            ILogoPreView.Children.Clear();
            ILogoPreView.Children.Add(new Image
            {
                Source = new Windows.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path, uriKind))
                {
                    CreateOptions = Windows.UI.Xaml.Media.Imaging.BitmapCreateOptions.None
                }
            });
        }

        /// <summary>
        /// Serializes the whole list on each call. A null list writes nothing and reports failure
        /// with an empty message.
        /// </summary>
        private MessageModel WriteAllUsersToFile(List<UserModel> users, string filePath)
        {
            if (users != null)
            {
                string usersStrJson = JsonHelper.AsJsonList(users);
                return FileChangerHelper.WriteFileData(filePath, usersStrJson);
            }
            return new MessageModel(false, "");
        }
        /// <summary>
        /// With a file name, reads that file from the local folder; without one, asks the user to
        /// pick a .json file.
        /// </summary>
        private async Task<List<UserModel>> GetAllUsers(string fileName = null)
        {
            List<UserModel> res = new List<UserModel>();

            StorageFile storageFile = null;

            if (fileName != null)
            {
                storageFile = await FilePickerHepler.GetFileFromLocalFolder(fileName);
            }
            else
            {
                storageFile = await FilePickerHepler.GetSingleFileFromFilePickerAsync(".json");
            }


            if (storageFile != null)
            {
                MessageModel getStr = await FileChangerHelper.ReadFileData(storageFile);

                if (getStr.IsSuccessful)
                {
                    res = JsonHelper.AsObjectList<UserModel>(getStr.MessageValue);
                }
                else
                {
                    // After notifying, the method still returns the empty list, so callers cannot
                    // tell a read error from a file with no users.
                    rootPage.NotifyUser(Localization.AppResource.DataReadingErrorMessage, NotifyType.ErrorMessage);
                }
            }
            else
            {
                // Null means no file was found or picked, which callers use to keep their current
                // list.
                return null;
            }

            return res;
        }
        private void SetUserForm(UserModel userModel)
        {
            if (userModel != null)
            {
                TbUserModelCompany.Text = userModel.Company;
                TbUserModelContactPerson.Text = userModel.ContactPerson;
                TbUserModelAddress.Text = userModel.Address;
                TbUserModelZipCode.Text = userModel.ZipCode;
                TbUserModelPlace.Text = userModel.Place;
                TbUserModelPhone.Text = userModel.Phone;
                TbUserModelEmail.Text = userModel.Email;
                TbUserModelTestPerson.Text = userModel.TestPerson;
                TbUserModelImage.Text = userModel.ImagePath;
                // Users without an image get the packaged default logo in the preview.
                if (!string.IsNullOrEmpty(userModel.ImagePath))
                    SetLogoImagePreview(userModel.ImagePath, UriKind.Absolute);
                else
                    SetLogoImagePreview("ms-appx:///Images/defLogoGr.png", UriKind.Absolute);
            }
            else
            {
                ClearUserForm();
            }
        }
        /// <summary>
        /// Also clears the combo selection, so the selection handler sees null and keeps the
        /// MainPage user unchanged.
        /// </summary>
        private void ClearUserForm()
        {
            TbUserModelCompany.Text = "";
            TbUserModelContactPerson.Text = "";
            TbUserModelAddress.Text = "";
            TbUserModelZipCode.Text = "";
            TbUserModelPlace.Text = "";
            TbUserModelPhone.Text = "";
            TbUserModelEmail.Text = "";
            TbUserModelTestPerson.Text = "";
            TbUserModelImage.Text = "";
            SetLogoImagePreview("ms-appx:///Images/defLogoGr.png", UriKind.Absolute);
            CbUsersList.SelectedItem = null;
        }
        /// <summary>
        /// Reads the form text as is, with no validation; the image path is whatever the text box
        /// holds.
        /// </summary>
        private UserModel GetUserModel()
        {
            string userModelCompany = TbUserModelCompany.Text;
            string userModelContactPerson = TbUserModelContactPerson.Text;
            string userModelAddress = TbUserModelAddress.Text;
            string userModelZipCode = TbUserModelZipCode.Text;
            string userModelPlace = TbUserModelPlace.Text;
            string userModelPhone = TbUserModelPhone.Text;
            string userModelEmail = TbUserModelEmail.Text;
            string userModelTestPerson = TbUserModelTestPerson.Text;
            string userModelImagePath = TbUserModelImage.Text;

            return new UserModel(userModelCompany, userModelContactPerson, userModelAddress, userModelZipCode,
                userModelPlace, userModelPhone, userModelEmail, userModelTestPerson, userModelImagePath);
        }


        #endregion


    }
}
