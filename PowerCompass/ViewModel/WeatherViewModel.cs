/*
 * View model of the weather screen. RefreshWeatherCommand gets the current position, queries the
 * configured OpenWeatherMap endpoint for that point and spreads the reply into bindable strings
 * for condition, wind, visibility, sunrise and sunset, plus the whole WeatherData. IsBusy disables
 * the command while a refresh runs, and Message carries the loading and failure text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using MvvmHelpers;
using Newtonsoft.Json;
using PowerCompass.Helpers;
using PowerCompass.Models;
using Xamarin.Forms;

namespace PowerCompass.ViewModel
{
    /// <summary>
    /// Backs the weather screen: the OpenWeatherMap observation at the current fix, asked in metric
    /// units, with wind in the units chosen in settings.
    /// </summary>
    public class WeatherViewModel : BaseViewModel
    {
        readonly CommonFunctions commFns;
        public Command RefreshWeatherCommand { get; }

        WeatherData weather;
        public WeatherData Weather
        {
            get => weather;
            set => SetProperty(ref weather, value);
        }

        string condition;
        public string Condition
        {
            get => condition;
            set => SetProperty(ref condition, value);
        }

        string wind;
        public string Wind
        {
            get => wind;
            set => SetProperty(ref wind, value);
        }

        string visibility;
        public string Visibility
        {
            get => visibility;
            set => SetProperty(ref visibility, value);
        }

        string sunrise;
        public string Sunrise
        {
            get => sunrise;
            set => SetProperty(ref sunrise, value);
        }

        string sunset;
        public string Sunset
        {
            get => sunset;
            set => SetProperty(ref sunset, value);
        }

        string message;
        public string Message
        {
            get => message;
            set => SetProperty(ref message, value);
        }

        public WeatherViewModel()
        {
            commFns = new CommonFunctions();
            // The command can run only while no refresh is in progress.
            RefreshWeatherCommand = new Command(async () => await RefreshWeatherAsync(), () => !IsBusy);
        }

        async Task RefreshWeatherAsync()
        {
            IsBusy = true;
            // Bound controls re-query the !IsBusy check only when ChangeCanExecute is raised;
            // setting IsBusy alone does not update them.
            RefreshWeatherCommand.ChangeCanExecute();
            try
            {
                Message = "Loading ...";
                var position = await commFns.GetCurrentGeoLocationAsync();
                if (position == null)
                {
                    // The catch below turns this into Message "Weather not available: no location
                    // fix. Please turn on location."
                    throw new InvalidOperationException("no location fix. Please turn on location.");
                }
                // Invariant culture keeps the decimal separator a dot (48.5, never 48,5 under a
                // comma culture). The key is escaped so reserved characters cannot break the
                // query.
                string strUrl = AppConstants.OpenWeatherMapEndpoint
                    + "?lat=" + position.Latitude.ToString(CultureInfo.InvariantCulture)
                    + "&lon=" + position.Longitude.ToString(CultureInfo.InvariantCulture)
                    + "&appid=" + Uri.EscapeDataString(AppConstants.OpenWeatherMapAPIKey) + "&units=metric";
                // A new client is used per refresh and disposed afterwards. Hitting the 15-second
                // timeout throws, which lands in the catch below.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var response = await client.GetAsync(strUrl);
                    // Only 200 counts as success; for example, a 401 reply sets Message to
                    // "Weather not available: the server answered 401."
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new HttpRequestException("the server answered " + (int)response.StatusCode + ".");
                    }
                    var data = JsonConvert.DeserializeObject<WeatherData>(await response.Content.ReadAsStringAsync());
                    // A reply without a weather list, or with an empty one, leaves Condition as
                    // "".
                    var now = data.Weather?.FirstOrDefault();
                    Title = data.Title;
                    Condition = now == null ? "" : now.WeatherName + ", " + now.Description;
                    Wind = commFns.GetSpeedData(data.Wind?.Speed);
                    Visibility = commFns.MeterToKm(data.Visibility) + " km";
                    // A missing sys block passes 0 instead of null.
                    Sunrise = commFns.ConvertLongTimeToDateTime(data.Sys?.Sunrise ?? 0);
                    Sunset = commFns.ConvertLongTimeToDateTime(data.Sys?.Sunset ?? 0);
                    // Weather is assigned last. If a failure happens earlier, the previous
                    // WeatherData stays, while strings already set above keep their new values.
                    Weather = data;
                }
                Message = "";
            }
            catch (Exception ex)
            {
                Message = "Weather not available: " + ex.Message;
                commFns.CatchError(ex, "RefreshWeather");
            }
            finally
            {
                // Runs on success and failure alike, so the command is always re-enabled.
                IsBusy = false;
                RefreshWeatherCommand.ChangeCanExecute();
            }
        }
    }
}
