/*
 * Bridges a XAML binding between bool and text: values display as their ToString form, and edited
 * text goes back through bool.Parse.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace ElteVio.UWP.Converters
{
    internal sealed class BoolStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            return value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            return bool.Parse(value.ToString());
        }
    }
}
