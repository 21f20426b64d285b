/*
 * Android launch activity: on creation it takes an optional weather endpoint from the environment,
 * initialises Xamarin.Essentials, Xamarin.Forms and the maps, then loads the shared App, and it
 * hands permission results to Xamarin.Essentials.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using PowerCompass.Helpers;

namespace PowerCompass.Droid
{
    [Activity(Label = "PowerCompass", MainLauncher = true)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // OPENWEATHERMAP_ENDPOINT points the weather page at another server, such as the
            // stand-in of stubs/OpenWeatherMap.
            string strEndpoint = Environment.GetEnvironmentVariable("OPENWEATHERMAP_ENDPOINT");
            if (!string.IsNullOrEmpty(strEndpoint))
            {
                // Set before LoadApplication, so the endpoint is in place before any weather
                // refresh reads it; an unset or empty variable keeps the default.
                AppConstants.OpenWeatherMapEndpoint = strEndpoint;
            }

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            global::Xamarin.FormsMaps.Init(this, savedInstanceState);
            LoadApplication(new App());
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Without this forwarding, Permissions.RequestAsync, as awaited in Utils, would never
            // learn the user's answer.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
