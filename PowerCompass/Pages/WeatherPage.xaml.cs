/*
 * Code-behind for the weather page. The constructor hides the navigation bar, binds a new view
 * model and queues a page-count update on the main thread. Each appearance scales the page in,
 * tries to show an interstitial ad, then runs the view model's refresh command. The refresh button
 * replays its animation and runs the same command, and the back button pops the page. Errors are
 * passed to commFns.CatchError with a label for where they happened.
 */
using Newtonsoft.Json.Linq;
using Plugin.Geolocator.Abstractions;
using PowerCompass.Helpers;
using PowerCompass.ViewModel;
using System;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PowerCompass.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WeatherPage : ContentPage
    {
        CommonFunctions commFns;
        #region Constructor
        public WeatherPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            commFns = new CommonFunctions();
            InitializeComponent();
            // The same vm instance serves the XAML bindings and the commands that OnAppearing and
            // Refresh_OnClick run.
            BindingContext = vm = new WeatherViewModel();

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await commFns.SetPageCountAsync();
            });
        }
        #endregion

        #region Private members
        private readonly WeatherViewModel vm;
        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Settings Page Opened");
                // Commit the animation
                var parentAnim = new Animation(
                    v => Scale = v, 0, 1);
                // Scale goes from 0 to 1 over 100 ms, updating every 5 ms, with CubicIn easing.
                parentAnim.Commit(this, "SimpleAnimation", 5, 100, Easing.CubicIn);

                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    if (!MarcTron.Plugin.CrossMTAdmob.Current.IsInterstitialLoaded())
                        MarcTron.Plugin.CrossMTAdmob.Current.LoadInterstitial(AppConstants.InterstitialAdUnitId);

                    // Checked again after loading, so if the ad is not ready yet, no ad is shown
                    // on this appearance.
                    bool showAd = MarcTron.Plugin.CrossMTAdmob.Current.IsInterstitialLoaded();
                    if(showAd)
                        showAd = await commFns.ShowAdsAsync();

                    // The ad is shown only when it is loaded and ShowAdsAsync also returns true.
                    if (showAd)
                        MarcTron.Plugin.CrossMTAdmob.Current.ShowInterstitial();
                });

                if (vm.RefreshWeatherCommand.CanExecute(null))
                    vm.RefreshWeatherCommand.Execute(null);
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "Weather page OnAppearing");
            }
        }

        private void GoBack_Tapped(object sender, EventArgs e)
        {
            try
            {
                // PopAsync is not awaited, so this catch sees only exceptions thrown before the
                // call returns.
                Navigation.PopAsync(true);
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "GoBack_Tapped");
            }
        }

        private void Refresh_OnClick(object sender, EventArgs e)
        {
            try
            {
                refreshAnim.PlayAnimation();
                if (vm.RefreshWeatherCommand.CanExecute(null))
                    vm.RefreshWeatherCommand.Execute(null);
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "Refresh_OnClick");
            }
        }
        #endregion

        async void UpdatePageCount() { await commFns.SetPageCountAsync(); }
    }
}
