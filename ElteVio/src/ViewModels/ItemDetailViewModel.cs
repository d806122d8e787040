/*
 * Holds the item that the detail page shows, with the item's text as the page title.
 */
using ElteVio.Models;

namespace ElteVio.ViewModels
{
    public sealed class ItemDetailViewModel
    {
        public ItemDetailViewModel(Item item)
        {
            Item = item;
            Title = item?.Text;
        }

        public Item Item { get; }
        public string Title { get; }
    }
}
