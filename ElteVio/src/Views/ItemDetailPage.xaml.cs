/*
 * Shows one item's details by binding the page to an ItemDetailViewModel, which is either passed
 * in by the caller or built around a sample item.
 */
using System.ComponentModel;
using ElteVio.Models;
using ElteVio.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ElteVio.Views
{
    [DesignTimeVisible(false)]
    public sealed partial class ItemDetailPage : ContentPage
    {
        ItemDetailViewModel viewModel;

        public ItemDetailPage(ItemDetailViewModel viewModel)
        {
            InitializeComponent();

            // The view model is kept in a field and also used as the binding context.
            BindingContext = this.viewModel = viewModel;
        }

        /// <summary>
        /// Builds its own sample item, so the page can be created without a caller-supplied view
        /// model.
        /// </summary>
        public ItemDetailPage()
        {
            InitializeComponent();

            var item = new Item
            {
                Text = "Item 1",
                Description = "This is an item description."
            };

            viewModel = new ItemDetailViewModel(item);
            BindingContext = viewModel;
        }
    }
}
