/*
 * Lets the user keep a list of customers in a local "Customers.json" file and edit it through a
 * form and a combo box. The constructor starts loading the file, and each combo box item carries
 * its CustomerModel in Tag. Choosing an item sets SelectedCustomer and fills the form. Save adds a
 * new customer when SelectedCustomer is null and otherwise replaces the entry whose Id matches.
 * Save and delete both rewrite the whole list to the file and rebuild the combo box.
 */
using ElteVio.UWP.Models;
using TelmeNo.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace ElteVio.UWP.Frames
{
    public sealed partial class CustomersFrame : Page
    {
        //Field to store varibles from form
        CustomerModel SelectedCustomer = null;
        /// <summary>
        /// Captured once at construction and used only to show success and error messages.
        /// </summary>
        private MainPage rootPage = MainPage.Current;
        /// <summary>
        /// In-memory copy of the customers shown in the combo box; it becomes null if the
        /// constructor's load finds no file, which the save path handles.
        /// </summary>
        private List<CustomerModel> Customers = new();

        public CustomersFrame()
        {
            this.InitializeComponent();
            this.GetCustomersFromLocalFolder();
            InitalizeLocalizationText();
        }
        private void InitalizeLocalizationText()
        {
            this.NewLabel.Text = Localization.AppResource.Label_Add;
            this.SaveLabel.Text = Localization.AppResource.Label_Save;
            this.DeleteLabel.Text = Localization.AppResource.Label_Delete;
            this.OpenLabel.Text = Localization.AppResource.Label_Open;
            this.CbCustomersList.Header = Localization.AppResource.Header_Customers;
            this.CbCustomersList.PlaceholderText = Localization.AppResource.Placeholder_SelectedCustomer;
            this.TbFieldNameCompany.Text = Localization.AppResource.Label_Company;
            this.TbFieldNameContactPerson.Text = Localization.AppResource.Label_ContactPerson;
            this.TbFieldNameAddress.Text = Localization.AppResource.Label_Address;
            this.TbFieldNameZipCode.Text = Localization.AppResource.Label_ZipCode;
            this.TbFieldNamePlace.Text = Localization.AppResource.Label_Place;
            this.TbFieldNamePhone.Text = Localization.AppResource.Label_Phone;
            this.TbFieldNameEmail.Text = Localization.AppResource.Label_Email;
            this.TbFieldNameCustomerNo.Text = Localization.AppResource.Label_CustomerNo;
        }

        /// <summary>
        /// Two branches share one flow: build a CustomerModel from the form, change the list, write
        /// the full list, and refill the combo box only when the write succeeds.
        /// </summary>
        private async void BtnSaveCustomers_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedCustomer == null)
            {
                var customer = GetCustomerModel();
                // When no file existed at load, Customers is null; the new list is stored back so
                // the refresh loop below has a list to go through.
                var allCustomers = this.Customers ?? new List<CustomerModel>();
                this.Customers ??= allCustomers;
                allCustomers.Add(customer);
                var customerFile = await Helpers.FilePickerHepler.GetOrCreateFileFromLocalFolder("Customers.json");
                if (WriteAllCustomersToFile(allCustomers, customerFile.Path).IsSuccessful)
                {
                    rootPage.NotifyUser(Localization.AppResource.Customer_SuccessfulyAddedMessage, NotifyType.SuccessMessage);
                    CbCustomersList.Items.Clear();
                    foreach (var c in Customers) { CbCustomersList.Items.Add(new ComboBoxItem() { Content = c.ToString(), Tag = c }); }
                }
                else { rootPage.NotifyUser("Error", NotifyType.ErrorMessage); }
            }
            else
            {
                var customer = GetCustomerModel();
                var allCustomers = this.Customers;
                // Replaces the entry in place by matching Id with the one currently selected, so
                // its position in the file and the combo box stays the same.
                allCustomers[allCustomers.FindIndex(ind => ind.Id.Equals(SelectedCustomer.Id))] = customer;
                var customerFile = await Helpers.FilePickerHepler.GetOrCreateFileFromLocalFolder("Customers.json");
                if (WriteAllCustomersToFile(allCustomers, customerFile.Path).IsSuccessful)
                {
                    rootPage.NotifyUser(Localization.AppResource.Customer_SuccessfulyEditedMessage, NotifyType.SuccessMessage);
                    CbCustomersList.Items.Clear();
                    foreach (var c in Customers) { CbCustomersList.Items.Add(new ComboBoxItem() { Content = c.ToString(), Tag = c }); }
                }
                else { rootPage.NotifyUser("Error", NotifyType.ErrorMessage); }

            }

        }

        private async void BtnDeleteCustomer_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedCustomer != null)
            {

                var allCustomers = this.Customers;
                // Removes the entry whose Id matches the selection; the form is not cleared here.
                allCustomers.RemoveAt(allCustomers.FindIndex(ind => ind.Id.Equals(SelectedCustomer.Id)));
                var customerFile = await Helpers.FilePickerHepler.GetOrCreateFileFromLocalFolder("Customers.json");
                if (WriteAllCustomersToFile(allCustomers, customerFile.Path).IsSuccessful)
                {
                    rootPage.NotifyUser(Localization.AppResource.Customer_SuccessfulyDeletedMessage, NotifyType.SuccessMessage);
                    CbCustomersList.Items.Clear();
                    foreach (var c in Customers) { CbCustomersList.Items.Add(new ComboBoxItem() { Content = c.ToString(), Tag = c }); }
                }
                else { rootPage.NotifyUser("Error", NotifyType.ErrorMessage); }
            }
            else { rootPage.NotifyUser(Localization.AppResource.Customer_NotSelectedMessage, NotifyType.ErrorMessage); }
        }

        /// <summary>
        /// Resetting SelectedCustomer after clearing the form makes the next save take the add
        /// branch instead of overwriting the last selected customer.
        /// </summary>
        private void BtnCreateCustomer_Click(object sender, RoutedEventArgs e)
        {
            ClearCustomerForm();
            SelectedCustomer = null;
        }

        private void CbCustomersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the selection is cleared, SelectedItem is null, the ?. gives null, and
            // SetCustomerForm then empties the form.
            SelectedCustomer = ((ComboBoxItem)this.CbCustomersList.SelectedItem)?.Tag as CustomerModel;
            SetCustomerForm(SelectedCustomer);
        }

        /// <summary>
        /// Null means no file was found, so the combo box is left as it is; an unreadable file
        /// gives an empty list and empties the combo box.
        /// </summary>
        private async Task GetCustomersFromLocalFolder()
        {

            this.Customers = await GetAllCustomers("Customers.json");
            if (this.Customers is not null)
            {
                CbCustomersList.Items.Clear();
                foreach (var c in this.Customers)
                    this.CbCustomersList.Items.Add(new ComboBoxItem() { Content = c.ToString(), Tag = c });
            }
        }
        /// <summary>
        /// Serializes the whole list and writes it to the file; a null list writes nothing and
        /// returns an unsuccessful result with an empty message.
        /// </summary>
        private MessageModel WriteAllCustomersToFile(List<CustomerModel> customers, string filePath)
        {
            if (customers is not null)
            {
                string json = Helpers.JsonHelper.AsJsonList(customers);
                return Helpers.FileChangerHelper.WriteFileData(filePath, json);
            }
            else
                return new MessageModel(false, "");
        }

        /// <summary>
        /// Any non-null fileName reads "Customers.json" from the local folder whatever its value;
        /// null opens a picker for a .json file. Returns null when no file is obtained, and an
        /// empty list after an error notice when reading fails.
        /// </summary>
        private async Task<List<CustomerModel>> GetAllCustomers(string? fileName = null)
        {
            List<CustomerModel> res = new();
            StorageFile? file;
            if (fileName != null)
                file = await Helpers.FilePickerHepler.GetFileFromLocalFolder("Customers.json");
            else
                file = await Helpers.FilePickerHepler.GetSingleFileFromFilePickerAsync(".json");

            if (file is not null)
            {
                var readedFile = await Helpers.FileChangerHelper.ReadFileData(file);
                if (readedFile.IsSuccessful)
                    res = Helpers.JsonHelper.AsObjectList<CustomerModel>(readedFile.MessageValue);
                else rootPage.NotifyUser(Localization.AppResource.DataReadingErrorMessage, NotifyType.ErrorMessage);
            }
            else return null;
            return res;
        }


        /// <summary>
        /// A null model clears the form instead of filling it.
        /// </summary>
        private void SetCustomerForm(CustomerModel customerModel)
        {
            if (customerModel is not null)
            {
                TbCustomerModelCompany.Text = customerModel.Company;
                TbCustomerModelContactPerson.Text = customerModel.ContactPerson;
                TbCustomerModelAddress.Text = customerModel.Address;
                TbCustomerModelZipCode.Text = customerModel.ZipCode;
                TbCustomerModelPlace.Text = customerModel.Place;
                TbCustomerModelPhone.Text = customerModel.Phone;
                TbCustomerModelEmail.Text = customerModel.Email;
                TbCustomerModelCustomerNo.Text = customerModel.CustomerNo;
            }
            else ClearCustomerForm();
        }
        private void ClearCustomerForm()
        {
            TbCustomerModelCompany.Text = "";
            TbCustomerModelContactPerson.Text = "";
            TbCustomerModelAddress.Text = "";
            TbCustomerModelZipCode.Text = "";
            TbCustomerModelPlace.Text = "";
            TbCustomerModelPhone.Text = "";
            TbCustomerModelEmail.Text = "";
            TbCustomerModelCustomerNo.Text = "";
            // Clearing the selection also unlinks the combo box from the customer that was being
            // edited.
            CbCustomersList.SelectedItem = null;
        }

        /// <summary>
        /// Reads the eight text fields in the order the CustomerModel constructor takes them.
        /// </summary>
        private CustomerModel GetCustomerModel()
        {
            var company = TbCustomerModelCompany.Text;
            var contactPerson = TbCustomerModelContactPerson.Text;
            var address = TbCustomerModelAddress.Text;
            var zipCode = TbCustomerModelZipCode.Text;
            var place = TbCustomerModelPlace.Text;
            var phone = TbCustomerModelPhone.Text;
            var email = TbCustomerModelEmail.Text;
            var customerNo = TbCustomerModelCustomerNo.Text;
            return new CustomerModel(company, contactPerson, address, zipCode, place, phone, email, customerNo);
        }

        /// <summary>
        /// A picked file replaces the in-memory list and the combo box, but nothing is written
        /// until the next save or delete, which then goes to "Customers.json"; cancelling the
        /// picker leaves everything unchanged.
        /// </summary>
        private async void BtnGetCustomers_Click(object sender, RoutedEventArgs e)
        {
            var customers = await GetAllCustomers();
            if (customers is not null)
            {
                this.Customers = customers;
                CbCustomersList.Items.Clear();
                foreach (var c in this.Customers) { CbCustomersList.Items.Add(new ComboBoxItem() { Content = c.ToString(), Tag = c }); }
            }
        }
    }
}
