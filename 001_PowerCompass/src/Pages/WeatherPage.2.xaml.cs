using Newtonsoft.Json.Linq;
using Plugin.Geolocator.Abstractions;
using PowerCompass.Helpers;
using System;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PowerCompass.Pages
{
    public partial class WeatherPage : ContentPage
    {
        /// <summary>
        /// Cannot be awaited; SetPageCountAsync catches and reports its own errors.
        /// </summary>
        async void hz() { await commFns.SetPageCountAsync(); }
    }
}
