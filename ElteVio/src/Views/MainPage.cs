/*
 * The app's main page: a navigation page whose first page lists the menu entries. Browse lists the
 * items of the registered store and opens one in the detail page; About opens the about page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ElteVio.Models;
using ElteVio.Services;
using ElteVio.ViewModels;
using Xamarin.Forms;

namespace ElteVio.Views
{
    /// <summary>
    /// Every menu choice pushes a page onto this navigation stack, above the menu page, which stays
    /// as its root.
    /// </summary>
    public sealed class MainPage : NavigationPage
    {
        public MainPage() : base(new ContentPage { Title = "ElteVio" })
        {
            // Lists every MenuItemType value in declaration order, each shown by its ToString.
            var menu = new ListView { ItemsSource = Enum.GetValues(typeof(MenuItemType)).Cast<MenuItemType>().ToList() };
            menu.ItemSelected += async (sender, e) =>
            {
                if (e.SelectedItem is MenuItemType id)
                    await NavigateFromMenu(id);
            };
            ((ContentPage)RootPage).Content = menu;
        }

        /// <summary>
        /// Called by the menu's selection handler, and directly by hosts and tests; a value with no
        /// case pushes nothing.
        /// </summary>
        public async Task NavigateFromMenu(MenuItemType id)
        {
            switch (id)
            {
                case MenuItemType.Browse:
                    // The store is looked up on every Browse and its items are copied into a list,
                    // so the page shows the store as it was when the page opened.
                    var items = await DependencyService.Get<IDataStore<Item>>().GetItemsAsync(true);
                    var list = new ListView { ItemsSource = items.ToList() };
                    list.ItemTemplate = new DataTemplate(typeof(TextCell));
                    list.ItemTemplate.SetBinding(TextCell.TextProperty, nameof(Item.Text));
                    list.ItemTemplate.SetBinding(TextCell.DetailProperty, nameof(Item.Description));
                    // Selecting a row pushes its detail page, making the stack menu, list, detail.
                    list.ItemSelected += async (sender, e) =>
                    {
                        if (e.SelectedItem is Item item)
                            await PushAsync(new ItemDetailPage(new ItemDetailViewModel(item)));
                    };
                    await PushAsync(new ContentPage { Title = nameof(MenuItemType.Browse), Content = list });
                    break;
                case MenuItemType.About:
                    await PushAsync(new AboutPage());
                    break;
            }
        }
    }
}
