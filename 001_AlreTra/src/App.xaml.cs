/*
 * Loads the app's XAML part, then makes a new MainNavigationPage the root page.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreTra
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            MainPage = new MainNavigationPage();
        }
    }
}
