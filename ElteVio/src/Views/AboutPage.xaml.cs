/*
 * Code-behind for the about page; it only loads the page's XAML layout.
 */
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ElteVio.Views
{
    [DesignTimeVisible(false)]
    public sealed partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
        }
    }
}
