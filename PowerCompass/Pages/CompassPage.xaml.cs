/*
 * Runs a compass page that switches between a main view and a map view. It starts and stops the
 * view model's commands as the page appears and disappears, and shows interstitial ads. The view
 * model is built around the map control. A shared CommonFunctions instance keeps the page count
 * and decides on ads for the constructor, OnAppearing and Location_Tapped. A back press either
 * leads to a rating prompt or falls through to default handling, chosen at random.
 */
using MarcTron.Plugin;
using Microsoft.AppCenter.Analytics;
using PowerCompass.Helpers;
using PowerCompass.ViewModel;
using System;
using System.Diagnostics;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace PowerCompass.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CompassPage : ContentPage
    {
        readonly CompassViewModel vm;
        readonly CommonFunctions commFns;

        public CompassPage()
        {
            InitializeComponent();
            commFns = new CommonFunctions();
            // The map control from the XAML is passed in here, so InitializeComponent must run
            // first or myMap would not yet be set.
            BindingContext = vm = new CompassViewModel(this.myMap);

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await commFns.SetPageCountAsync();
            });
        }


        #region Overide Methods 

        /// <summary>
        /// OnAppearing Override Method
        /// </summary>
        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();
                // Skipping StartCommand in designer preview keeps the view model from starting
                // outside a running app.
                if (!DesignMode.IsDesignModeEnabled)
                {
                    vm.StartCommand.Execute(null);
                }

                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // A load is requested only when no ad is loaded. The check below reads the
                    // state again, so a load that has not finished leaves isAdLoaded false and no
                    // ad is shown this time.
                    if (!CrossMTAdmob.Current.IsInterstitialLoaded())
                    {
                        CrossMTAdmob.Current.LoadInterstitial(AppConstants.InterstitialAdUnitId);
                    }

                    var isAdLoaded = CrossMTAdmob.Current.IsInterstitialLoaded();
                    if (isAdLoaded)
                    {
                        // Show ads after upper count
                        isAdLoaded = await commFns.ShowAdsAsync();
                    }

                    // An ad is shown only when one is loaded and ShowAdsAsync also returns true.
                    if (isAdLoaded)
                    {
                        CrossMTAdmob.Current.ShowInterstitial();
                    }
                });
            }
            catch (Exception ex)
            {
                // Only exceptions thrown synchronously are caught here; those inside the
                // dispatched lambda run later, outside this try.
                commFns.CatchError(ex, nameof(OnAppearing));
            }
        }

        /// <summary>
        /// On Disappearing Override Method
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Analytics.TrackEvent("App Closed", null);
            if (!DesignMode.IsDesignModeEnabled)
            {
                // Pairs with StartCommand in OnAppearing, so each appearance is matched by a stop.
                vm.StopCommand.Execute(null);
            }
        }

        /// <summary>
        /// On Back Button Pressed Override Method
        /// </summary>
        /// <returns></returns>
        protected override bool OnBackButtonPressed()
        {
            // Next(1000) gives 0 to 999, and an even value takes the custom path. For example, 482
            // takes it, while 483 uses the default back handling.
            var random = new Random().Next(1000);
            if (random % 2 == 0)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // On the main view the press opens the prompt; on the map view it only returns
                    // to the main view.
                    if (stMainView.IsVisible)
                    {
                        // DisplayAlert returns true for the first button, "Exit", and false for
                        // "RATE".
                        var isExit = await DisplayAlert("Rate us", "If you like this app, please give us a 5 STAR rating to support us. Thank you.", "Exit", "RATE");
                        if (!isExit)
                        {
                            await Launcher.OpenAsync(new Uri(AppConstants.AppStoreURL));
                        }
                        else if (Device.RuntimePlatform == Device.Android)
                        {
                            // On other platforms, choosing Exit does nothing further.
                            Process.GetCurrentProcess().Kill();
                        }
                    }
                    else
                    {
                        stMainView.IsVisible = true;
                        stMapView.IsVisible = false;
                    }
                });
                // Returning true consumes the back press at once, before the dispatched prompt has
                // finished.
                return true;
            }

            // else do default
            return base.OnBackButtonPressed();
        }

        #endregion


        #region Commands 

        /// <summary>
        /// Location Tapped 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Location_Tapped(object sender, EventArgs e)
        {
            try
            {
                Analytics.TrackEvent("Map view opened", null);

                stMainView.IsVisible = false;
                stMapView.IsVisible = true;

                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // Unlike OnAppearing, this path never requests a load, so an ad shows only if
                    // one is already loaded.
                    await commFns.SetPageCountAsync();

                    // Show Ads when map clicked
                    var isAdLoaded = CrossMTAdmob.Current.IsInterstitialLoaded();
                    if (isAdLoaded)
                    {
                        // Show ads after upper count
                        isAdLoaded = await commFns.ShowAdsAsync();
                    }

                    if (isAdLoaded)
                    {
                        CrossMTAdmob.Current.ShowInterstitial();
                    }
                });
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, nameof(Location_Tapped));
            }
        }

        /// <summary>
        /// Map Go Back Button Tapped
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void GoBack_Tapped(object sender, EventArgs e)
        {
            try
            {
                // Same view swap as the map branch of OnBackButtonPressed.
                stMainView.IsVisible = true;
                stMapView.IsVisible = false;
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, nameof(GoBack_Tapped));
            }
        }

        #endregion

        /// <summary>
        /// Being async void, no caller can await it or observe an exception from SetPageCountAsync.
        /// </summary>
        private async void UpdatePageCount()
        {
            await commFns.SetPageCountAsync();
        }

        /// <summary>
        /// Each pin binds Position, Address and Description on its item, so the bound items need
        /// those property names or the bindings resolve to nothing.
        /// </summary>
        private static DataTemplate CreatePinTemplate()
        {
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
