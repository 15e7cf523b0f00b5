// Stand-in for the BichonFX library, which no registry serves: the carousel that reports the
// finger's down and up, the notification service interface and the HTTP helper.
using System;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BichonFX
{
    /// <summary>
    /// CarouselView whose platform renderer reports the touches through OnDown, OnMove and OnUp.
    /// </summary>
    public class BichonCarouselView : CarouselView
    {
        public static readonly BindableProperty AlwaysSnapToAnItemProperty = BindableProperty.Create(nameof(AlwaysSnapToAnItem), typeof(bool), typeof(BichonCarouselView), false);

        public event EventHandler OnDowned;
        public event EventHandler OnUpped;

        public bool AlwaysSnapToAnItem
        {
            get { return (bool)GetValue(AlwaysSnapToAnItemProperty); }
            set { SetValue(AlwaysSnapToAnItemProperty, value); }
        }

        public void OnDown(PointF point)
        {
            OnDowned?.Invoke(this, EventArgs.Empty);
        }

        public void OnMove(PointF point)
        {
        }

        public void OnUp(PointF point)
        {
            OnUpped?.Invoke(this, EventArgs.Empty);
        }
    }

    public interface INotificationService
    {
        void RefreshToken();
    }

    public static class Utilities
    {
        static readonly HttpClient _Client = new HttpClient();

        /// <summary>
        /// POSTs the JSON body; callers await it without a try, so a network failure is dropped.
        /// </summary>
        public static async Task SendRequest(string url, string json)
        {
            try
            {
                await _Client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
            }
            catch (HttpRequestException)
            {
            }
        }
    }
}
