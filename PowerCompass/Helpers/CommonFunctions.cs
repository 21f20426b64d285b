/*
 * Stateless helpers for unit conversion, compass and coordinate text, addresses, device location,
 * stored settings and error reporting. Settings are read through GetLocalSecureDataAsync, which
 * falls back to Preferences when SecureStorage throws, matching the fallback in
 * SaveLocalSecureData; synchronous methods wait on it through Result. Nearly every method catches
 * its own exceptions, reports them via CatchError and returns a fallback such as an empty string,
 * 0 or the raw input.
 */
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace PowerCompass.Helpers
{
    public class CommonFunctions
    {
        /// <summary>
        /// Treats the input as metres per second: 10 becomes 36 kph, or, when SpeedMetric is
        /// imperial or mph in any case, 36 × 0.62137 = 22.37 mph.
        /// </summary>
        public string GetSpeedData(double? meterValue)
        {
            try
            {
                string strMetricType = GetLocalSecureDataAsync("SpeedMetric").Result;
                double dblKm = MeterToKiloMeterPH(meterValue);
                if (strMetricType.Length > 0 && (strMetricType.ToLower() == "imperial" || strMetricType.ToLower() == "mph"))
                {
                    double dblMiles = KiloMeterToMiles(dblKm);
                    return dblMiles + " mph";
                }
                return dblKm + " kph";
            }
            catch (Exception ex) { CatchError(ex, "GetSpeedData"); }
            return "";
        }

        public string GetMetricUnit(double? meterValue)
        {
            try
            {
                string strMetricType = GetLocalSecureDataAsync("SpeedMetric").Result;
                if (strMetricType.Length > 0 && (strMetricType.ToLower() == "imperial" || strMetricType.ToLower() == "mph"))
                {
                    // 100 m × 3.2808 = 328.08, which is rounded to 328.1 and then to a whole 328
                    // ft.
                    double dblFt = Math.Round(Math.Round(meterValue.GetValueOrDefault() * 3.2808, 1));
                    return dblFt + " ft";
                }
                double dblM = Math.Round(meterValue.GetValueOrDefault());
                return dblM + " m";
            }
            catch (Exception ex) { CatchError(ex, "GetMetricUnit"); return meterValue.ToString(); }
        }

        public double MeterToKiloMeterPH(double? meterValue)
        {
            try
            {
                // Rounds to one decimal before scaling by 3.6, so 2.46 m/s becomes 2.5 and then 9
                // km/h.
                double dblData = ToDecimalPoint(meterValue.GetValueOrDefault(), 1) * 3600 / 1000;
                return Math.Round(dblData, 1);
            }
            catch (Exception ex) { CatchError(ex, "MeterToKiloMeter"); }
            return 0;
        }

        public double KiloMeterToMiles(double? kiloMeterValue)
        {
            try
            {
                // Rounds to two decimals both before and after applying the miles-per-kilometre
                // factor, and null counts as 0.
                double dblData = ToDecimalPoint(kiloMeterValue.GetValueOrDefault(), 2) * 0.62137;
                return Math.Round(dblData, 2);
            }
            catch (Exception ex) { CatchError(ex, "KiloMeterToMiles"); }
            return 0;
        }

        public double MeterToMilesPH(double? meterValue)
        {
            try
            {
                // Divides by the metres in a mile with no time factor, so 5000 gives 3.11.
                double dblData = ToDecimalPoint(meterValue, 2) / 1609.344;
                return Math.Round(dblData, 2);
            }
            catch (Exception ex) { CatchError(ex, "MeterToMiles"); }
            return 0;
        }

        public double MeterToKm(double? meterValue)
        {
            try
            {
                double dblData = ToDecimalPoint(meterValue.GetValueOrDefault(), 1) / 1000;
                // With no digits argument this yields whole kilometres under round-half-to-even:
                // 2500 m gives 2, and 3500 m gives 4.
                return Math.Round(dblData);
            }

            catch (Exception ex) { CatchError(ex, "MeterPSToKmPH"); }
            return 0;
        }

        public string GetDirection(double headingDegree)
        {
            try
            {
                string[] directions = { "N", "NE", "E", "SE", "S", "SW", "W", "NW", "N" };
                // Adding 23 and dividing by 45 picks 45-degree sectors that start 23 degrees
                // early, so 21 is N and 22 is NE; the ninth entry wraps 337 to 359 back to N.
                // Headings of 382 and up, or below -67, fall outside the array and return an empty
                // string.
                int directionNum = (Convert.ToInt32(headingDegree) + 23) / 45;
                return directions[directionNum];
            }
            catch (Exception ex) { CatchError(ex, "GetDirection"); }
            return "";
        }

        /// <summary>
        /// Null counts as 0. Math.Round throws for digit counts outside 0 to 15, and the value then
        /// comes back unrounded.
        /// </summary>
        public double ToDecimalPoint(double? Value, int intDecimalPoint = 0)
        {
            try
            {
                return Math.Round(Value.GetValueOrDefault(), intDecimalPoint);
            }
            catch (Exception ex) { CatchError(ex, "ToDecimalPoint"); }
            return Value.GetValueOrDefault();
        }

        /// <summary>
        /// Returns null when geolocation is unavailable or disabled, or when the lookup fails or
        /// times out. DesiredAccuracy is set on the shared CrossGeolocator.Current instance.
        /// </summary>
        public async Task<Position> GetCurrentGeoLocationAsync()
        {
            Position position = null;
            try
            {
                var locator = CrossGeolocator.Current;
                locator.DesiredAccuracy = 1;
                if (!locator.IsGeolocationAvailable || !locator.IsGeolocationEnabled)
                {
                    return null;
                }

                // Waits up to five seconds with no cancellation token and asks the plugin to
                // include heading in the result.
                position = await locator.GetPositionAsync(TimeSpan.FromSeconds(5), null, true);
            }
            catch (Exception ex) { CatchError(ex, "GetCurrentGeoLocation"); }

            return position;
        }

        /// <summary>
        /// As an async void method it returns before the write completes. On a SecureStorage
        /// failure the value goes to Preferences, where GetLocalSecureDataAsync looks when its own
        /// read fails.
        /// </summary>
        public async void SaveLocalSecureData(string strKey, string strValue)
        {
            try
            {
                await SecureStorage.SetAsync(strKey, strValue == null ? string.Empty : strValue);
            }
            catch (Exception ex)
            {
                Preferences.Set(strKey, strValue);
                CatchError(ex, "SaveLocalSecureData");
            }
        }

        public async Task<string> GetLocalSecureDataAsync(string strKey)
        {
            try
            {
                string strData = string.Empty;
                if (strKey != null)
                {
                    // A null key or a missing entry yields an empty string rather than null.
                    strData = await SecureStorage.GetAsync(strKey) ?? string.Empty;
                }
                return strData;
            }
            catch (Exception ex)
            {
                CatchError(ex, "ExtractDeclinationDetails");
                return Preferences.Get(strKey, string.Empty);
            }
        }

        /// <summary>
        /// Up to 0.5 is green, up to 0.8 orange, up to 1.0 dark orange, and anything higher, or
        /// NaN, is red.
        /// </summary>
        public Color GetMagneticStrengthColor(float Strength)
        {
            try
            {
                if (Strength <= 0.5)
                {
                    return Color.Green;
                }
                else if (Strength > 0.5 && Strength <= 0.8f)
                {
                    return Color.Orange;
                }
                else if (Strength > 0.8f && Strength <= 1.0)
                {
                    return Color.DarkOrange;
                }
                return Color.Red;
            }
            catch (Exception ex) { CatchError(ex, "GetMagneticStrengthColor"); }
            return Color.Blue;
        }

        /// <summary>
        /// Each part after FeatureName is appended only when it is non-empty and not already
        /// present. SubThoroughfare is checked against FeatureName, and the locality and admin
        /// parts are checked by substring. Country and postal code are appended whenever non-empty.
        /// A null place yields an empty string.
        /// </summary>
        public string GetAddressFromLocation(Placemark place)
        {
            try
            {
                string strAddress = string.Empty;
                strAddress += place.FeatureName;
                strAddress += place.SubThoroughfare?.Length > 0 && place.SubThoroughfare != place.FeatureName ? ", " + place.SubThoroughfare : "";
                strAddress += (place.Thoroughfare?.Length > 0 && strAddress != place.Thoroughfare) ? ", " + place.Thoroughfare : "";
                strAddress += (place.SubLocality?.Length > 0 && !strAddress.Contains(place.SubLocality)) ? ", " + place.SubLocality : "";
                strAddress += (place.Locality?.Length > 0 && !strAddress.Contains(place.Locality)) ? ", " + place.Locality : "";
                strAddress += (place.AdminArea?.Length > 0 && !strAddress.Contains(place.AdminArea)) ? ", " + place.AdminArea : "";
                strAddress += place.CountryName?.Length > 0 ? ", " + place.CountryName : "";
                strAddress += place.PostalCode?.Length > 0 ? ", " + place.PostalCode : "";
                return strAddress;
            }
            catch (Exception ex) { CatchError(ex, "GetAddressFromLocation"); }
            return string.Empty;
        }

        public string ExtractDeclinationDetails(string strHTMLData)
        {
            try
            {
                string pattern = @"<.*?>";
                // Script and style blocks are removed before the general tag pass so that their
                // inner text is removed as well.
                Regex rgxScripts = new Regex(@"(\<script(.+?)\</script\>)|(\<style(.+?)\</style\>)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                strHTMLData = rgxScripts.Replace(strHTMLData, string.Empty);
                strHTMLData = Regex.Replace(strHTMLData, pattern, string.Empty);
                strHTMLData = Regex.Replace(strHTMLData, @"^\s+$[\r\n]*", "", RegexOptions.Multiline);
                strHTMLData = strHTMLData.Replace("&nbsp;", string.Empty);
                // Returns the tenth remaining line, at index 9; fewer lines or a null input throw
                // and give an empty string.
                return strHTMLData.Trim().Split(new[] { '\n' })[9];
            }
            catch (Exception ex) { CatchError(ex, "ExtractDeclinationDetails"); }
            return string.Empty;
        }

        public string ChangeCoordinateFormat(double latitude, double longitude)
        {
            try
            {
                string strDataFormat = GetLocalSecureDataAsync("CoordinatesFormat").Result;
                // An empty setting means DD. Any unrecognised value also falls through to
                // six-decimal degrees, such as 51.5074,-0.1278, written in the invariant culture
                // so the comma between the numbers stays unambiguous.
                if (strDataFormat.Length == 0)
                {
                    strDataFormat = "DD";
                }
                if (strDataFormat == "DMS")
                {
                    return DecimalToDMS(latitude, longitude);
                }
                else if (strDataFormat == "DDM")
                {
                    return DecimalToDDM(latitude, longitude);
                }
                else if (strDataFormat == "UTM")
                {
                    LatLngUTMConverter converter = new LatLngUTMConverter("");
                    LatLngUTMConverter.UTMResult result = converter.ConvertLatLngToUtm(latitude, longitude);
                    // Zone number and letter, a space, then easting and northing rounded to two
                    // decimals and joined by a comma.
                    return result.ZoneNumber.ToString() + result.ZoneLetter + " " + ToDecimalPoint(result.Easting, 2).ToString(CultureInfo.InvariantCulture) + "," + ToDecimalPoint(result.Northing, 2).ToString(CultureInfo.InvariantCulture);
                }
                return ToDecimalPoint(latitude, 6).ToString(CultureInfo.InvariantCulture) + "," + ToDecimalPoint(longitude, 6).ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex) { CatchError(ex, "ChangeCoordinateFormat"); }
            return latitude.ToString() + "," + longitude.ToString();
        }


        private string DecimalToDMS(double latitude, double longitude)
        {
            try
            {
                int lat, lon;
                // Rounding to whole arc-seconds first lets 59.6 seconds carry into the next
                // minute. Example: -33.8688 becomes -121928 s, and integer division truncates that
                // to -33; the positive remainder 3128 gives 52' 8". The letter S comes from the
                // original sign, which also covers values such as -0.5 that have 0 whole degrees.
                lat = (int)Math.Round(latitude * 3600);
                int deg = lat / 3600;
                lat = Math.Abs(lat % 3600);
                int min = lat / 60;
                lat %= 60;
                lon = (int)Math.Round(longitude * 3600);
                int deg1 = lon / 3600;
                lon = Math.Abs(lon % 3600);
                int min1 = lon / 60;
                lon %= 60;
                return string.Format(
                                    "{0}° {1}' {2}\" {3}, {4}° {5}' {6}\" {7}",
                                    Math.Abs(deg), min, lat, latitude >= 0 ? "N" : "S",
                                    Math.Abs(deg1), min1, lon, longitude >= 0 ? "E" : "W");
            }
            catch (Exception ex) { CatchError(ex, "DecimalToDMS"); }
            return latitude.ToString() + "," + longitude.ToString();
        }

        private string DecimalToDDM(double latitude, double longitude)
        {
            try
            {
                int deg = (int)Math.Round(latitude * 3600) / 3600;
                // Minutes are the leftover magnitude times 60: 51.5074 gives 51° and 0.5074 × 60 =
                // 30.444.
                double min = (Math.Abs(latitude) - Math.Abs(deg)) * 60;

                int deg1 = (int)Math.Round(longitude * 3600) / 3600;
                double min1 = (Math.Abs(longitude) - Math.Abs(deg1)) * 60;

                return string.Format(CultureInfo.InvariantCulture, "{0}° {1} {2}, {3}° {4} {5}", Math.Abs(deg), ToDecimalPoint(min, 3), latitude >= 0 ? "N" : "S", Math.Abs(deg1), ToDecimalPoint(min1, 3), longitude >= 0 ? "E" : "W");

            }
            catch (Exception ex) { CatchError(ex, "DecimalToDDM"); }
            return latitude.ToString() + "," + longitude.ToString();
        }

        public string ConvertLongTimeToDateTime(long dateTime)
        {
            try
            {
                DateTime dateTimeReference = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                DateTime dtData = dateTimeReference.AddSeconds(dateTime);
                // The epoch DateTime has Unspecified kind, which ToLocalTime treats as UTC, so
                // Unix seconds become device-local 24-hour time.
                dtData = dtData.ToLocalTime();
                return dtData.ToString("HH:mm");
            }
            catch (Exception ex) { CatchError(ex, "ConvertLongTimeToDateTime"); }
            return dateTime.ToString();
        }

        public void HandleDisplayLock()
        {
            try
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    string strDisplayLock = GetLocalSecureDataAsync("KeepScreenOn").Result;
                    // Only the exact value ON keeps the screen on; the setting is applied later on
                    // the main thread.
                    DeviceDisplay.KeepScreenOn = strDisplayLock.Length > 0 && strDisplayLock == "ON";
                });
            }
            catch (Exception ex) { CatchError(ex, "HandleDisplay"); }
        }

        /// <summary>
        /// Reports to App Center Crashes tagged with FnName and swallows any reporting failure, so
        /// callers' catch blocks never throw from here.
        /// </summary>
        public void CatchError(Exception ex, string strFnName)
        {
            try
            {
                var data = new Dictionary<string, string> { { "FnName", strFnName } };
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, properties: data);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sends an App Center Analytics event named by the message, carrying the same FnName
        /// property.
        /// </summary>
        public void CatchMessage(string strMessage, string strFnName)
        {
            try
            {
                var data = new Dictionary<string, string> { { "FnName", strFnName } };
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent(strMessage, data);
            }
            catch (Exception) { }
        }

        public async Task<bool> ShowAdsAsync()
        {
            try
            {
                // Multiples of 6 show ads. A missing count reads as an empty string, which
                // Convert.ToInt32 rejects, so the result is false.
                if (Convert.ToInt32(await GetLocalSecureDataAsync("ClickCount")) % 6 == 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex) { CatchError(ex, "ShowAds"); }
            return false;
        }

        public async Task SetPageCountAsync()
        {
            try
            {
                string strPageCount = await GetLocalSecureDataAsync("ClickCount");
                // Starts at 1 when nothing is stored; a non-numeric value throws before saving and
                // leaves the count unchanged.
                int count = string.IsNullOrEmpty(strPageCount) ? 1 : Convert.ToInt32(strPageCount) + 1;
                SaveLocalSecureData("ClickCount", count.ToString());
            }
            catch (Exception ex) { CatchError(ex, "SetPageCount"); }
        }
    }
}
