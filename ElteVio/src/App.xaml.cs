/*
 * Starts the application by registering the mock data store with the dependency service and then
 * showing the main page; the lifecycle hooks do nothing.
 */
using ElteVio.Services;
using ElteVio.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ElteVio
{
    public sealed partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            // Registered before the main page is built, so the store can be resolved while that
            // page is being constructed.
            DependencyService.Register<MockDataStore>();
            MainPage = new MainPage();
        }

        protected sealed override void OnStart()
        {
        }

        protected sealed override void OnSleep()
        {
        }

        protected sealed override void OnResume()
        {
        }
    }
}
