/*
 * One entry of the item store.
 */
namespace ElteVio.Models
{
    public sealed class Item
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
    }
}
