// Stand-in for MarcTron.Plugin (Plugin.MtAdmob), an ad service: LoadInterstitial makes one
// interstitial loaded, ShowInterstitial shows it on the stand-in phone's screen as a line and
// unloads it, and MTAdView is an empty banner view that keeps its AdsId.
using Android.App;
using Xamarin.Forms;

namespace MarcTron.Plugin
{
    public class MTAdmob
    {
        bool interstitialLoaded;

        public bool UserPersonalizedAds { get; set; }
        public bool ComplyWithFamilyPolicies { get; set; }
        public bool UseRestrictedDataProcessing { get; set; }
        public string AdsId { get; set; }

        public bool IsInterstitialLoaded() => interstitialLoaded;

        public void LoadInterstitial(string adUnitId) => interstitialLoaded = true;

        public void ShowInterstitial()
        {
            if (interstitialLoaded)
            {
                interstitialLoaded = false;
                Phone.Current.Did("interstitial ad shown");
            }
        }
    }

    public static class CrossMTAdmob
    {
        public static MTAdmob Current { get; } = new MTAdmob();
    }
}

namespace MarcTron.Plugin.Controls
{
    public class MTAdView : View
    {
        public string AdsId { get; set; }
    }
}
