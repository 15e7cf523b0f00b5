/*
 * Hosts a master-detail page whose menu pops over the content and cannot be swiped open until the
 * debug menu is unlocked; any real size change after the first layout calls
 * MainPage.RefreshCarousel.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreTra
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainNavigationPage : MasterDetailPage
    {
        /// <summary>
        /// -1 means no size has been allocated yet, so the first allocation only records the size
        /// without refreshing.
        /// </summary>
        double _Width = -1, _Height = -1;

        public MainNavigationPage()
        {
            InitializeComponent();
            MasterBehavior = MasterBehavior.Popover;
            IsGestureEnabled = false;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (_Width != -1 && _Height != -1)
            {
                if (_Width != width || _Height != height)
                {
                    MainPage.RefreshCarousel();
                }
            }
            _Width = width;
            _Height = height;
        }

        public async System.Threading.Tasks.Task NavigateFromMenu(int id)
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                // On Android, waits 100 ms before closing the menu.
                await System.Threading.Tasks.Task.Delay(100);
            }
            IsPresented = false;
        }

        /// <summary>
        /// When e is true, swipe gestures are enabled and the menu opens; when false, both are
        /// turned off.
        /// </summary>
        private void MainPage_DebugMenuUnblocked(object sender, bool e)
        {
            IsGestureEnabled = e;
            IsPresented = e;
        }
    }
}
