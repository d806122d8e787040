/*
 * Runs the Forms app on PlatformStandIn and checks start-up and menu navigation, then checks
 * MockDataStore on its own. The Forms tests share the static platform services and
 * DependencyService, so they are kept in one xUnit collection, which runs its tests one after
 * another. The store tests use their own instance and need no collection.
 */
using System.Linq;
using System.Threading.Tasks;
using ElteVio.Models;
using ElteVio.Services;
using ElteVio.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.StandIn;
using Xunit;

namespace ElteVio.Tests
{
    [Collection("Forms")]
    public class AppTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the platform is installed before every one.
        /// </summary>
        public AppTests() => PlatformStandIn.Init();

        [Fact]
        public void X1_StartRegistersStoreAndShowsMenu()
        {
            var app = new App();

            var main = Assert.IsType<MainPage>(app.MainPage);
            Assert.IsType<MockDataStore>(DependencyService.Get<IDataStore<Item>>());
            var menu = (ListView)((ContentPage)main.CurrentPage).Content;
            Assert.Equal(new[] { MenuItemType.Browse, MenuItemType.About }, menu.ItemsSource.Cast<MenuItemType>());
        }

        [Fact]
        public async Task X2_BrowseListsStoreItemsAndOpensDetail()
        {
            var main = (MainPage)new App().MainPage;
            var store = DependencyService.Get<IDataStore<Item>>();
            // By default DependencyService hands out one shared store, so this item is expected to
            // appear on the Browse page.
            await store.AddItemAsync(new Item { Id = "browse", Text = "Browsed", Description = "Shown in detail" });

            await main.NavigateFromMenu(MenuItemType.Browse);
            var list = (ListView)((ContentPage)main.CurrentPage).Content;
            Assert.Equal((await store.GetItemsAsync()).Select(i => i.Id), list.ItemsSource.Cast<Item>().Select(i => i.Id));
            // Selecting raises ItemSelected, and the detail page is expected on top as soon as
            // this returns.
            list.SelectedItem = list.ItemsSource.Cast<Item>().Single(i => i.Id == "browse");

            var detail = Assert.IsType<ItemDetailPage>(main.CurrentPage);
            Assert.Equal("Browsed", detail.Title);
            // The detail page is expected to hold exactly two labels: the item's text, then its
            // description.
            var labels = ((StackLayout)detail.Content).Children.Cast<Label>().Select(l => l.Text);
            Assert.Equal(new[] { "Browsed", "Shown in detail" }, labels);
        }

        [Fact]
        public async Task X3_AboutOpensAboutPage()
        {
            var main = (MainPage)new App().MainPage;

            await main.NavigateFromMenu(MenuItemType.About);

            Assert.IsType<AboutPage>(main.CurrentPage);
            Assert.Equal(2, main.Navigation.NavigationStack.Count);
        }
    }

    public class MockDataStoreTests
    {
        [Fact]
        public async Task X4_AddUpdateDeleteGetList()
        {
            IDataStore<Item> store = new MockDataStore();
            // Counted first because the constructor already adds three sample items.
            var count = (await store.GetItemsAsync()).Count();

            Assert.True(await store.AddItemAsync(new Item { Id = "a", Text = "A" }));
            Assert.True(await store.UpdateItemAsync(new Item { Id = "a", Text = "B" }));
            Assert.Equal("B", (await store.GetItemAsync("a")).Text);
            // One more than at the start, showing the update replaced the item rather than adding
            // one.
            Assert.Equal(count + 1, (await store.GetItemsAsync()).Count());
            Assert.True(await store.DeleteItemAsync("a"));
            Assert.Null(await store.GetItemAsync("a"));
            Assert.Equal(count, (await store.GetItemsAsync()).Count());
        }

        [Fact]
        public async Task UnknownIdIsNotUpdatedOrDeleted()
        {
            var store = new MockDataStore();

            Assert.False(await store.UpdateItemAsync(new Item { Id = "missing" }));
            Assert.False(await store.DeleteItemAsync("missing"));
        }
    }
}
