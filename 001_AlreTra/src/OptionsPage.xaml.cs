/*
 * Options page that shows an alpha-program switch once the AlphaProgram setting is on, and
 * refreshes the notification token when debug notifications change. The constructor resolves the
 * notification service and subscribes to global settings changes. OnAppearing and the tap handler
 * both call CheckAlphaVersion, which inserts the switch cell, and the switch writes back to the
 * shared AlphaProgram setting.
 */
using BichonFX;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreTra
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OptionsPage : ContentPage
    {
        private INotificationService _NotificationService;

        /// <summary>
        /// Taps left before unlocking. Starting at 7, the seventh tap brings it to 0. It is not
        /// reset while the page lives.
        /// </summary>
        private int _NumberOfTapBeforeAlpha;

        /// <summary>
        /// Stays null until the switch is built. CheckAlphaVersion checks it so the cell is added
        /// at most once per page.
        /// </summary>
        private SwitchCell _AlphaCell;

        public OptionsPage()
        {
            this.InitializeComponent();
            this._NumberOfTapBeforeAlpha = 7;

            this._NotificationService = DependencyService.Get<INotificationService>();
            ServicesContainer.Instance.GlobalSettings.PropertyChanged += this.GlobalSettings_PropertyChanged;
        }

        #region Override methods
        protected override void OnAppearing()
        {
            this.CheckAlphaVersion();

            base.OnAppearing();
        }
        #endregion

        #region Events handler
        private void GlobalSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other setting changes are ignored here.
            if (e.PropertyName == nameof(ServicesContainer.Instance.GlobalSettings.DebugNotifications))
            {
                this._NotificationService.RefreshToken();
            }
        }

        private void CrashIt(object sender, EventArgs e)
        {
            throw new ArgumentNullException("Crash it!");
        }

        private void AlphaVersionAccess(object sender, EventArgs e)
        {
            // Once the program is on, taps no longer count down.
            if (ServicesContainer.Instance.GlobalSettings.AlphaProgram)
            {
                return;
            }

            this._NumberOfTapBeforeAlpha--;

            if (this._NumberOfTapBeforeAlpha <= 0)
            {
                ServicesContainer.Instance.GlobalSettings.AlphaProgram = true;
                this.CheckAlphaVersion();
            }
        }

        private void CheckAlphaVersion()
        {
            if (ServicesContainer.Instance.GlobalSettings.AlphaProgram && this._AlphaCell == null)
            {
                var alphaCell = new SwitchCell()
                {
                    Text = "α version",
                    On = ServicesContainer.Instance.GlobalSettings.AlphaProgram,
                };
                alphaCell.OnChanged += this.AlphaCell_OnChanged;
                this._AlphaCell = alphaCell;

                // Index 3 of the first section.
                this.OptionsTable.Root[0].Insert(3, alphaCell);
            }
        }

        private void AlphaCell_OnChanged(object sender, ToggledEventArgs e)
        {
            // Switching off clears the setting, but the cell stays because _AlphaCell remains set.
            ServicesContainer.Instance.GlobalSettings.AlphaProgram = (sender as SwitchCell).On;
        }
        #endregion
    }
}
