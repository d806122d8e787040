/*
 * Names the two menu destinations: browsing items and the about page.
 */
namespace ElteVio.Models
{
    public enum MenuItemType
    {
        Browse,
        About
    }
}
