/*
 * Drives a compass screen by turning compass, magnetometer and GPS readings into strings and
 * numbers that the page binds to, with each setter raising a change notification through
 * SetProperty. StartCommand starts the compass sensor, asks for location permission, takes one
 * position fix, subscribes to continuous position updates, and then starts the magnetometer;
 * StopCommand stops them again. Each position fix fills the coordinate, altitude, speed and
 * accuracy fields on the main thread. A background task then looks up a street address and places
 * a single pin on the map passed to the constructor. The view model also toggles the flashlight,
 * shares the current coordinates and opens the settings and weather pages.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MvvmHelpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using PowerCompass.Helpers;
using PowerCompass.Pages;
using Color = Xamarin.Forms.Color;
using Map = Xamarin.Forms.Maps.Map;
using Utils = PowerCompass.Helpers.Utils;
using Xamarin.Forms.Internals;

namespace PowerCompass.ViewModel
{
    public class CompassViewModel : BaseViewModel
    {
        /// <summary>
        /// Helper object that every handler calls for formatting, location lookups and error
        /// reporting; it is created once in the constructor and shared by all members.
        /// </summary>
        readonly CommonFunctions commFns;
        /// <summary>
        /// Plain auto-property written only by ToggleFlashLightAsync, so unlike the other
        /// properties it raises no change notification when it flips.
        /// </summary>
        public bool IsFlashOn { get; set; }
        public Command StopCommand { get; }
        public Command StartCommand { get; }
        public Command FlashLightCommand { get; }
        public Command OpenSettingsCommand { get; }
        public Command ShareLocationCommand { get; set; }
        public Command OpenWeatherCommand { get; set; }

        string headingDisplay;

        public string HeadingDisplay
        {
            get => headingDisplay;
            set => SetProperty(ref headingDisplay, value);
        }

        double inverseHeading;

        /// <summary>
        /// Set to 360 minus the magnetic heading. For example, a heading of 90 gives 270, and a
        /// heading of 0 gives 360, which is the same angle as 0.
        /// </summary>
        public double InverseHeading
        {
            get => inverseHeading;
            set => SetProperty(ref inverseHeading, value);
        }

        string headingDirection;

        public string HeadingDirection
        {
            get => headingDirection;
            set => SetProperty(ref headingDirection, value);
        }

        string currentTime;

        public string CurrentTime
        {
            get => currentTime;
            set => SetProperty(ref currentTime, value);
        }

        string latitude;

        /// <summary>
        /// Raw latitude as invariant-culture text, with a dot as the decimal separator.
        /// GetGeoCodeAddressAsync, AddPin and the map move parse it back with the same culture, so
        /// it must stay in this form, separate from the formatted LatitudeDisplay.
        /// </summary>
        public string Latitude
        {
            get => latitude;
            set => SetProperty(ref latitude, value);
        }

        string longitude;

        public string Longitude
        {
            get => longitude;
            set => SetProperty(ref longitude, value);
        }

        string latitudeDisplay;

        /// <summary>
        /// First half of the comma-separated text from ChangeCoordinateFormat, trimmed;
        /// LongitudeDisplay takes the second half.
        /// </summary>
        public string LatitudeDisplay
        {
            get => latitudeDisplay;
            set => SetProperty(ref latitudeDisplay, value);
        }

        string longitudeDisplay;

        public string LongitudeDisplay
        {
            get => longitudeDisplay;
            set => SetProperty(ref longitudeDisplay, value);
        }
        
        string altitude;

        public string Altitude
        {
            get => altitude;
            set => SetProperty(ref altitude, value);
        }

        string accuracy;

        public string Accuracy
        {
            get => accuracy;
            set => SetProperty(ref accuracy, value);
        }

        string speed;

        public string Speed
        {
            get => speed;
            set => SetProperty(ref speed, value);
        }

        string coordinateFormat;

        public string CoordinateFormat
        {
            get => coordinateFormat;
            set => SetProperty(ref coordinateFormat, value);
        }

        double declination;

        public double Declination
        {
            get => declination;
            set => SetProperty(ref declination, value);
        }

        string declinationDirection;

        public string DeclinationDirection
        {
            get => declinationDirection;
            set => SetProperty(ref declinationDirection, value);
        }

        string declinationDirectionDisplay;

        public string DeclinationDirectionDisplay
        {
            get => declinationDirectionDisplay;
            set => SetProperty(ref declinationDirectionDisplay, value);
        }

        double trueHeading;

        public double TrueHeading
        {
            get => trueHeading;
            set => SetProperty(ref trueHeading, value);
        }

        string trueHeadingDirection;
        public string TrueHeadingDirection
        {
            get => trueHeadingDirection;
            set => SetProperty(ref trueHeadingDirection, value);
        }

        double magneticHeading;

        public double MagneticHeading
        {
            get => magneticHeading;
            set => SetProperty(ref magneticHeading, value);
        }

        string geoCodeAddress;
        public string GeoCodeAddress
        {
            get => geoCodeAddress;
            set => SetProperty(ref geoCodeAddress, value);
        }

        string magneticStrength;
        public string MagneticStrength
        {
            get => magneticStrength;
            set => SetProperty(ref magneticStrength, value);
        }

        Color magneticStrengthColor;
        public Color MagneticStrengthColor
        {
            get => magneticStrengthColor;
            set => SetProperty(ref magneticStrengthColor, value);
        }

        float magneticStrengthPercentile;
        /// <summary>
        /// Field strength divided by 100, so 50 μT gives 0.5. Nothing clamps it, so a reading of
        /// 130 μT gives 1.3.
        /// </summary>
        public float MagneticStrengthPercentile
        {
            get => magneticStrengthPercentile;
            set => SetProperty(ref magneticStrengthPercentile, value);
        }

        double yAxis;
        public double YAxis
        {
            get => yAxis;
            set => SetProperty(ref yAxis, value);
        }

        double xAxis;
        public double XAxis
        {
            get => xAxis;
            set => SetProperty(ref xAxis, value);
        }

        double zAxis;
        public double ZAxis
        {
            get => zAxis;
            set => SetProperty(ref zAxis, value);
        }

        string trueHeadingDisplay;

        public string TrueHeadingDisplay
        {
            get => trueHeadingDisplay;
            set => SetProperty(ref trueHeadingDisplay, value);
        }

        bool isInternetAvailable;
        /// <summary>
        /// Set only once, in the constructor; nothing else in this class refreshes it.
        /// </summary>
        public bool IsInternetAvailable
        {
            get => isInternetAvailable;
            set => SetProperty(ref isInternetAvailable, value);
        }

        bool isGPSEnabled;
        /// <summary>
        /// Rechecked whenever listening starts and on every address lookup, as well as in the
        /// constructor.
        /// </summary>
        public bool IsGPSEnabled
        {
            get => isGPSEnabled;
            set => SetProperty(ref isGPSEnabled, value);
        }

        /// <summary>
        /// Map control supplied by the page; AddPin replaces its pins and PositionChanged recenters
        /// it, both from the main thread.
        /// </summary>
        readonly Map myMap;

        public CompassViewModel(Map Map)
        {
            commFns = new CommonFunctions();

            // Sensor and location start come first, followed by the magnetometer; StopCommand
            // tears them down in the same order.
            StartCommand = new Command(() =>
            {
                Start();
                MagnetometerStart();
            });

            StopCommand = new Command(() =>
            {
                Stop();
                MagnetometerStop();
            });
            IsGPSEnabled = CrossGeolocator.Current.IsGeolocationEnabled;
            IsInternetAvailable = Connectivity.NetworkAccess == NetworkAccess.Internet;

            // Placeholder values shown until the first compass reading replaces the heading text.
            TrueHeadingDisplay = "";
            DeclinationDirection = "";
            HeadingDisplay = "0°";
            HeadingDirection = "N";
            DeclinationDirectionDisplay = "-";

            FlashLightCommand = new Command(ToggleFlashLightAsync);

            // ShareLocationAsync is async void, so the command only starts it and cannot observe
            // its completion.
            ShareLocationCommand = new Command(() => ShareLocationAsync());
            OpenSettingsCommand = new Command(async () => await Application.Current.MainPage.Navigation.PushAsync(new Settings()));
            OpenWeatherCommand = new Command(async () => await Application.Current.MainPage.Navigation.PushAsync(new WeatherPage()));
            // Shown until the first address lookup sets either an address or "Not available".
            GeoCodeAddress = "Loading ...";
            myMap = Map;
        }
        /// <summary>
        /// Stops the compass and then stops GPS updates on a pool thread without awaiting it. Stop
        /// therefore returns before updates have ceased, and this catch covers only StopCompass and
        /// the scheduling of that task.
        /// </summary>
        void Stop()
        {
            try
            {
                StopCompass();
                var _ = Task.Run(async () =>
                {
                    await StopListeningAsync();
                });
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "Stop");
            }
        }

        void Start()
        {
            try
            {
                StartCompass();
                commFns.HandleDisplayLock();
                // Permission prompts and DisplayAlert must run on the UI thread, so the whole
                // permission flow is posted there and Start itself returns at once.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    if (await Utils.CheckAndRequestLocationPermissionAsync() is PermissionStatus.Granted)
                    {
                        // One immediate fix fills the fields without waiting for the listener's
                        // first PositionChanged event; continuous updates are started after it.
                        await GetPositionAsync();
                        await StartListeningAsync();
                    }
                    else
                    {
                        // When permission is refused, the user may jump to the app's settings
                        // page. Either way listening does not start until Start runs again.
                        if (await Application.Current.MainPage.DisplayAlert("Power Compass", "Need location permission to use this feature. Please turn on location permission.", "Open Settings", "Cancel"))
                        {
                            AppInfo.ShowSettingsUI();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "Start");
            }
        }

        void StartCompass()
        {
            try
            {
                // Guard that stops a second Start from subscribing the handler twice or restarting
                // a running sensor.
                if (Compass.IsMonitoring)
                {
                    return;
                }
                try
                {
                    Compass.ReadingChanged += Compass_ReadingChanged;
                    // UI speed with the low-pass filter flag set, so the library smooths the
                    // heading before raising ReadingChanged.
                    Compass.Start(SensorSpeed.UI, true);
                }
                catch (FeatureNotSupportedException)
                {
                    // The alert is not awaited, so the compass start returns while it is still
                    // showing.
                    Application.Current.MainPage.DisplayAlert("Power Compass", "Unfortunately, the compass cannot find magnetometer sensor on this device. Magnetometer is the primary sensor for any compass apps to function. This, no compass application can be work on this device.", "OK");
                }
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "StartCompass");
            }
        }

        void StopCompass()
        {
            try
            {
                // If the compass is not running, this returns before the location stop below; Stop
                // still requests that stop on its own.
                if (!Compass.IsMonitoring)
                {
                    return;
                }
                try
                {
                    Compass.ReadingChanged -= Compass_ReadingChanged;
                    Compass.Stop();
                }
                catch
                {
                    // going to ignore this for now
                }
                // Also ends GPS updates, so stopping the compass alone stops location tracking as
                // well.
                var _ = Task.Run(async () =>
                {
                    await StopListeningAsync();
                });
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "StopCompass");
            }
        }

        private void Compass_ReadingChanged(object sender, CompassChangedEventArgs e)
        {
            try
            {
                // Derived before the other fields so that every binding sees values from the same
                // reading.
                InverseHeading = 360 - e.Reading.HeadingMagneticNorth;
                MagneticHeading = e.Reading.HeadingMagneticNorth;
                // Rounds half to even, so 90.5 shows as "90°" and 91.5 as "92°".
                HeadingDisplay = Math.Round(e.Reading.HeadingMagneticNorth, MidpointRounding.ToEven).ToString() + "°";
                // Math.Round without a mode also rounds half to even, so the direction lookup gets
                // the same whole degree that the text shows.
                HeadingDirection = commFns.GetDirection(Math.Round(e.Reading.HeadingMagneticNorth));
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "Compass_ReadingChanged");
            }
        }

        void MagnetometerStop()
        {
            try
            {
                // Mirrors StartCompass: returns early when the sensor is idle and ignores failures
                // while unsubscribing and stopping.
                if (!Magnetometer.IsMonitoring)
                {
                    return;
                }
                try
                {
                    Magnetometer.ReadingChanged -= Magnetometer_ReadingChanged;
                    Magnetometer.Stop();
                }
                catch
                {
                    // going to ignore this for now
                }
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "MagnetometerStop");
            }
        }

        void MagnetometerStart()
        {
            try
            {
                // Guard against double subscription when StartCommand runs again while the
                // magnetometer is already running.
                if (Magnetometer.IsMonitoring)
                {
                    return;
                }
                try
                {
                    Magnetometer.ReadingChanged += Magnetometer_ReadingChanged;
                    Magnetometer.Start(SensorSpeed.UI);
                }
                catch (FeatureNotSupportedException)
                {
                }
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "MagnetometerStart");
            }
        }

        private void Magnetometer_ReadingChanged(object sender, MagnetometerChangedEventArgs e)
        {
            try
            {
                var data = e.Reading;
                // Magnitude of the field vector; for example, X=30, Y=40, Z=0 gives sqrt(900+1600)
                // = 50 μT.
                double fieldStrength = Math.Sqrt(data.MagneticField.X * data.MagneticField.X
                                + data.MagneticField.Y * data.MagneticField.Y
                                + data.MagneticField.Z * data.MagneticField.Z);
                MagneticStrength = Math.Round(fieldStrength).ToString() + " μT";
                MagneticStrengthPercentile = (float)fieldStrength / 100.0f;
                // The colour is chosen from the same divided value, so it tracks the percentile
                // and not the raw μT figure.
                MagneticStrengthColor = commFns.GetMagneticStrengthColor(MagneticStrengthPercentile);
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "Magnetometer_ReadingChanged");
            }
        }

        async Task GetPositionAsync()
        {
            try
            {
                // A null result leaves every location field and the pin unchanged.
                var position = await commFns.GetCurrentGeoLocationAsync();
                if (position != null)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // The formatted text is expected to hold latitude and longitude separated
                        // by a comma, with the latitude first.
                        var coordinates = commFns.ChangeCoordinateFormat(position.Latitude, position.Longitude)?.Split(',');
                        LatitudeDisplay = coordinates[0].Trim();
                        LongitudeDisplay = coordinates[1].Trim();
                        Latitude = position.Latitude.ToString(CultureInfo.InvariantCulture);
                        Longitude = position.Longitude.ToString(CultureInfo.InvariantCulture);
                        Altitude = commFns.GetMetricUnit(position.Altitude);
                        // Speed is rounded half away from zero before formatting, so 2.5 becomes 3
                        // and 1.4 becomes 1.
                        Speed = commFns.GetSpeedData(Math.Round(position.Speed, MidpointRounding.AwayFromZero));
                        Accuracy = commFns.GetMetricUnit(position.Accuracy);
                        // AddPin waits for the address lookup, so the pin carries this fix's address.
                        var _ = Task.Run(async () =>
                        {
                            await GetGeoCodeAddressAsync();
                            AddPin();
                        });
                        // Refreshes the coordinate format from the stored "CoordinatesFormat"
                        // value, blocking on the result inside the main-thread callback.
                        CoordinateFormat = commFns.GetLocalSecureDataAsync("CoordinatesFormat").Result;
                    });
                }
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "GetPosition");
            }
        }

        async Task StartListeningAsync()
        {
            try
            {
                // Returns without changes if a listener is already active, so handlers are never
                // attached twice.
                if (CrossGeolocator.Current.IsListening)
                {
                    return;
                }
                IsGPSEnabled = CrossGeolocator.Current.IsGeolocationEnabled;
                // Requests updates at least two seconds and 3 distance units apart, with heading
                // included. The listener settings allow background and deferred updates and turn
                // off automatic pausing.
                await CrossGeolocator.Current.StartListeningAsync(TimeSpan.FromSeconds(2), 3, true, new ListenerSettings
                {
                    ActivityType = ActivityType.AutomotiveNavigation,
                    AllowBackgroundUpdates = true,
                    DeferLocationUpdates = true,
                    DeferralDistanceMeters = 5,
                    DeferralTime = TimeSpan.FromSeconds(3),
                    ListenForSignificantChanges = true,
                    PauseLocationUpdatesAutomatically = false
                });
                // Handlers are attached only after listening has started, and StopListeningAsync
                // detaches them after stopping.
                CrossGeolocator.Current.PositionChanged += PositionChanged;
                CrossGeolocator.Current.PositionError += PositionError;
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "StartListening");
            }
        }

        async Task StopListeningAsync()
        {
            // Has no try/catch of its own; its callers run it inside Task.Run, so an exception
            // here is not passed to CatchError.
            if (!CrossGeolocator.Current.IsListening)
            {
                return;
            }
            await CrossGeolocator.Current.StopListeningAsync();
            CrossGeolocator.Current.PositionChanged -= PositionChanged;
            CrossGeolocator.Current.PositionError -= PositionError;
        }

        /// <summary>
        /// Performs the same field updates as GetPositionAsync for every fix the listener delivers,
        /// and additionally recenters the map.
        /// </summary>
        void PositionChanged(object sender, PositionEventArgs e)
        {
            try
            {
                var position = e.Position;
                // Bound properties and the map are updated together on the main thread, so the
                // Latitude and Longitude read by MoveToRegion below are the values just set.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    var coordinates = commFns.ChangeCoordinateFormat(position.Latitude, position.Longitude)?.Split(',');
                    LatitudeDisplay = coordinates[0].Trim();
                    LongitudeDisplay = coordinates[1].Trim();
                    Latitude = position.Latitude.ToString(CultureInfo.InvariantCulture);
                    Longitude = position.Longitude.ToString(CultureInfo.InvariantCulture);
                    Altitude = commFns.GetMetricUnit(position.Altitude);
                    Speed = commFns.GetSpeedData(Math.Round(position.Speed, MidpointRounding.AwayFromZero));
                    Accuracy = commFns.GetMetricUnit(position.Accuracy);
                    var _ = Task.Run(async () =>
                    {
                        await GetGeoCodeAddressAsync();
                        AddPin();
                    });
                    CoordinateFormat = commFns.GetLocalSecureDataAsync("CoordinatesFormat").Result;
                    
                    // Centres the map on the new fix with a quarter-mile radius; a null coordinate
                    // string is treated as "0".
                    myMap.MoveToRegion(
                        MapSpan.FromCenterAndRadius(
                            new Xamarin.Forms.Maps.Position(Convert.ToDouble(Latitude ?? "0", CultureInfo.InvariantCulture), Convert.ToDouble(Longitude ?? "0", CultureInfo.InvariantCulture)),
                                Distance.FromMiles(0.25)));
                });
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "PositionChanged");
            }
        }

        /// <summary>
        /// Position errors are ignored; the listener stays subscribed and the fields keep their
        /// last values.
        /// </summary>
        void PositionError(object sender, PositionErrorEventArgs e)
        {
        }


        async Task GetGeoCodeAddressAsync()
        {

            try
            {
                IsGPSEnabled = CrossGeolocator.Current.IsGeolocationEnabled;
                // A missing or unparsable coordinate leaves the parsed value at 0, so the lookup
                // then uses that 0.
                double.TryParse(Latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude);
                double.TryParse(Longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude);

                var placemarks = await Xamarin.Essentials.Geocoding.GetPlacemarksAsync(latitude, longitude);
                string Address = string.Empty;

                if (placemarks != null && placemarks.Count() > 0)
                {
                    foreach (var item in placemarks)
                    {
                        // Prefers the first placemark that has a house number (SubThoroughfare),
                        // because it usually gives a more precise street address.
                        if (item?.SubThoroughfare?.Length > 0)
                        {
                            Address = commFns.GetAddressFromLocation(item);
                            break;
                        }
                    }

                    // If no placemark has a house number, the first placemark is formatted
                    // instead.
                    if (Address.Length == 0)
                    {
                        Address = commFns.GetAddressFromLocation(placemarks.FirstOrDefault());
                    }
                    GeoCodeAddress = Address;
                }
                else
                {
                    // An empty or null result shows "Not available", the same text used when the
                    // lookup throws.
                    GeoCodeAddress = "Not available";
                }
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "GetGeoCodeAddress");
                // Set after reporting the error, so the pin added next by the caller carries "Not
                // available" and not a stale address.
                GeoCodeAddress = "Not available";
            }
        }

        void AddPin()
        {
            try
            {
                // Pins belong to a UI control, so this runs on the main thread even when it is
                // called from the background address task.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Clearing before adding keeps exactly one "You" pin on the map.
                    myMap.Pins.Clear();
                    // Reads Latitude and Longitude as they are when this callback runs, and treats
                    // null as "0".
                    var position = new Xamarin.Forms.Maps.Position(Convert.ToDouble(Latitude ?? "0", CultureInfo.InvariantCulture), Convert.ToDouble(Longitude ?? "0", CultureInfo.InvariantCulture));
                    var pin = new Pin { Label = "You", Position = position, Address = GeoCodeAddress, Type = PinType.Place };
                    myMap.Pins.Add(pin);
                });
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "AddPin");
            }
        }

        async void ShareLocationAsync()
        {
            try
            {
                // Shares a map place link built from the raw invariant-culture coordinates, so the
                // decimal separator is always a dot.
                ShareTextRequest request = new ShareTextRequest
                {
                    Uri = "https://www.google.com/maps/place/" + Latitude + "," + Longitude,
                    Title = "Power Compass App"
                };

                await Share.RequestAsync(request);

                //Analytics track button pressed event
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Settings Page - Share App Clicked", null);
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "ShareLocation");
            }
        }

        async void ToggleFlashLightAsync()
        {
            try
            {
                // If flashlight permission is refused, nothing happens and IsFlashOn keeps its
                // value.
                if (await Utils.CheckAndRequestFlashlightPermissionAsync() is PermissionStatus.Granted)
                {
                    if (IsFlashOn == false)
                    {
                        await Flashlight.TurnOnAsync();
                    }
                    else if (IsFlashOn == true)
                    {
                        await Flashlight.TurnOffAsync();
                    }
                    // Flips the flag only after the on or off call returns; if that call throws,
                    // the catch is reached first and the flag stays as it was.
                    IsFlashOn = !IsFlashOn;
                }
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "ToggleFlashLight");
            }
        }
    }
}
