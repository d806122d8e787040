/*
 * Does the host's part for the Xamarin.Forms app here: installs the platform stand-in, creates the
 * real App and prints what its pages show.
 */
using System;
using System.Linq;
using ElteVio;
using ElteVio.Models;
using ElteVio.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.StandIn;

// Must run before the App is created, since Xamarin.Forms elements need their platform services
// set.
PlatformStandIn.Init();
var app = new App();
var main = (MainPage)app.MainPage;

Print(main.CurrentPage);
await main.NavigateFromMenu(MenuItemType.Browse);
Print(main.CurrentPage);
var items = (ListView)((ContentPage)main.CurrentPage).Content;
// Setting SelectedItem raises ItemSelected as a tap would, so the first item's detail page is
// pushed and printed next.
items.SelectedItem = items.ItemsSource.Cast<Item>().First();
Print(main.CurrentPage);
// Goes back to the menu first, so About is pushed directly above it.
await main.PopToRootAsync();
await main.NavigateFromMenu(MenuItemType.About);
Print(main.CurrentPage);

static void Print(Page page)
{
    Console.WriteLine($"== {page.GetType().Name}: {page.Title}");
    PrintView((page as ContentPage)?.Content);
}

static void PrintView(View view)
{
    // Layouts are walked into, and labels and list entries are printed. Store items print as text
    // and description, other entries by ToString, and any other view prints nothing.
    switch (view)
    {
        case Layout<View> layout:
            foreach (var child in layout.Children)
                PrintView(child);
            break;
        case Label label:
            Console.WriteLine("  " + label.Text);
            break;
        case ListView list:
            foreach (var entry in list.ItemsSource)
                Console.WriteLine("  - " + (entry is Item item ? $"{item.Text}: {item.Description}" : entry));
            break;
    }
}
