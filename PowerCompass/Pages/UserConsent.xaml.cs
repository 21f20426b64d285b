/*
 * Shows the privacy consent page. Agreeing saves a "Userconsent" flag through CommonFunctions,
 * then swaps this page for CompassPage. Closing ends the process on Android. Tapping the policy
 * link opens AppConstants.PrivacyPolicyURL. Each handler passes exceptions to
 * CommonFunctions.CatchError with a label.
 */
using PowerCompass.Helpers;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Microsoft.AppCenter.Analytics;
using Xamarin.Essentials;

namespace PowerCompass.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserConsent : ContentPage
    {
        readonly CommonFunctions commFns;
        public UserConsent()
        {

            InitializeComponent();

            commFns = new CommonFunctions();
        }
        private async void BtnAgree_ClickedAsync(object sender, EventArgs e)
        {
            try
            {
                // The flag is stored before navigating, so it stays saved even if the push fails.
                commFns.SaveLocalSecureData("Userconsent", "true");
                await Navigation.PushAsync(new CompassPage());
                // After the push, CompassPage is last in the stack, so index Count - 2 is this
                // consent page; removing it stops Back from returning here.
                Navigation.RemovePage(Navigation?.NavigationStack[Navigation.NavigationStack.Count - 2]);
                Analytics.TrackEvent("User Consent - Privacy policy agreed");
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex,"btnAgree_Clicked");
            }
        }

        private void BtnClose_Clicked(object sender, EventArgs e)
        {
            try
            {
                // On other platforms this handler does nothing.
                if (Device.RuntimePlatform == Device.Android)
                {
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "btnClose_Clicked");
            }
        }

        private async void PrivacyPolicyGesture_TappedAsync(object sender, EventArgs e)
        {
            try
            {
                await Launcher.OpenAsync(new Uri(AppConstants.PrivacyPolicyURL));
                Analytics.TrackEvent("User Consent - Privacy policy clicked");
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "btnAgree_Clicked");
            }
        }
    }
}
