using System;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

using PowerCompass.Helpers;

namespace PowerCompass.Pages
{
    public partial class CompassPage : ContentPage
    {
        /// <summary>
        /// Callers cannot await this; control returns to them at the first await.
        /// </summary>
        private async void UpdatePageCount()
        {
            await commFns.SetPageCountAsync();
        }

        private static DataTemplate CreatePinTemplate()
        {
            // Each bound item needs Position, Address and Description properties; the map creates
            // a fresh Pin per item.
            return new DataTemplate(() =>
            {
                var pin = new Pin();
                pin.SetBinding(Pin.PositionProperty, "Position");
                pin.SetBinding(Pin.AddressProperty, "Address");
                pin.SetBinding(Pin.LabelProperty, "Description");
                return pin;
            });
        }
    }
}
