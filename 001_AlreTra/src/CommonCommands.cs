/*
 * Exposes a shared command that opens the URL string passed as its parameter with the system
 * launcher.
 */
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlreTra
{
    public static class CommonCommands
    {
        public static ICommand OpenUri
        {
            get
            {
                return new Command<string>((url) =>
                {
                    Launcher.OpenAsync(new System.Uri(url));
                });
            }
        }
    }
}
