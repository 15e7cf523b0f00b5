using Android.App;
using Android.Content;
using Android.OS;

namespace AlreTra.Droid
{
    /// <summary>
    /// The icon's entry: starts MainActivity, which keeps its notification intent filter.
    /// </summary>
    [Activity(Label = "AlreTra", Icon = "@mipmap/icon", Theme = "@style/MainTheme", MainLauncher = true, NoHistory = true)]
    public class LauncherActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            StartActivity(new Intent(this, typeof(MainActivity)));
            Finish();
        }
    }
}
