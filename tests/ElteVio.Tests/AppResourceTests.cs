/*
 * Checks the resource class by reflection: every public static string property must return
 * non-empty text. Two texts are pinned, one of them carrying a {0} placeholder for string.Format.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using ElteVio.Localization;
using Xunit;

namespace ElteVio.Tests
{
    public class AppResourceTests
    {
        [Fact]
        public void X7_EveryPropertyReturnsItsText()
        {
            var properties = typeof(AppResource).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string)).ToList();

            // Adding or removing a resource string changes this count.
            Assert.Equal(134, properties.Count);
            Assert.All(properties, p => Assert.False(string.IsNullOrEmpty((string)p.GetValue(null)), p.Name));
            Assert.Equal("Tool version: ", AppResource.AboutFrame_SoftwareVersionLabel);
            Assert.Equal("Sending command to device wasn't success {0}", AppResource.CommandSendingErrorMessage);
        }
    }
}
