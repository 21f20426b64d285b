/*
 * Sets up the app at launch: records version tracking, loads the theme, sets ad options, then
 * picks the first page from a stored consent value. OnStart then starts analytics and crash
 * reporting, while sleep and resume do nothing.
 */
using PowerCompass.Helpers;
using PowerCompass.Pages;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PowerCompass
{
    public partial class App : Application
    {
        readonly CommonFunctions commFns;

        public App()
        {
            InitializeComponent();
            commFns = new CommonFunctions();

            VersionTracking.Track();
            ThemeManager.LoadTheme();

            MarcTron.Plugin.CrossMTAdmob.Current.UserPersonalizedAds = true;
            MarcTron.Plugin.CrossMTAdmob.Current.ComplyWithFamilyPolicies = true;
            MarcTron.Plugin.CrossMTAdmob.Current.UseRestrictedDataProcessing = true;
            MarcTron.Plugin.CrossMTAdmob.Current.AdsId = AppConstants.AdsAppID;

            // Only the exact string "true" opens CompassPage, and any other or missing value shows
            // UserConsent. Reading Result waits for the lookup, so MainPage is set before the
            // constructor returns.
            if (commFns.GetLocalSecureDataAsync("Userconsent").Result == "true")
                MainPage = new NavigationPage(new CompassPage());
            else
                MainPage = new NavigationPage(new UserConsent());
        }

        protected override void OnStart()
        {
            // Handle when your app starts

            try
            {
                // Any exception from this start is caught and dropped, so launch goes on.
                Microsoft.AppCenter.AppCenter.Start("android=00000000-0000-0000-0000-000000000000;",
                typeof(Microsoft.AppCenter.Analytics.Analytics), typeof(Microsoft.AppCenter.Crashes.Crashes));
            }
            catch (Exception)
            {

            }
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}
