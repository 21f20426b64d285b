/*
 * Central lookup of string settings: advertising unit and app identifiers, the weather service
 * endpoint with its key, and outbound links for the privacy, social and store pages.
 */
namespace PowerCompass.Helpers
{
    public static class AppConstants
    {
        public static string BannerAdUnitId { get { return "YOUR_BANNER_AD_UNIT_ID"; } }
        public static string WeatherBannerAdUnitId { get { return "YOUR_WEATHER_BANNER_AD_UNIT_ID"; } }
        public static string InterstitialAdUnitId { get { return "YOUR_INTERSTITIAL_AD_UNIT_ID"; } }
        public static string MetricsRewardAdUnitId { get { return "YOUR_METRICS_REWARD_AD_UNIT_ID"; } }
        public static string AdsAppID { get { return "YOUR_ADS_APP_ID"; } }
        /// <summary>
        /// Unlike the ad identifiers above, which are get-only properties, these are writable
        /// public static fields, so any code can reassign them at run time.
        /// </summary>
        public static string OpenWeatherMapEndpoint = "https://api.openweathermap.org/data/2.5/weather";
        public static string OpenWeatherMapAPIKey = "YOUR_OPENWEATHERMAP_API_KEY";
        public static string PrivacyPolicyURL = "https://apps.example/privacy";
        public static string FacebookURL = "https://social.example/compass-page";
        public static string AppStoreURL = "https://play.google.com/store/apps/details?id=com.example.compass";
    }
}
