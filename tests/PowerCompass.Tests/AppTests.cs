using System;
using System.Globalization;
using System.IO;
using PowerCompass.Helpers;
using PowerCompass.Pages;
using Xamarin.Forms;
using Xunit;

namespace PowerCompass.Tests
{
    /// <summary>Each job of the app, driven on the stand-in phone as a user drives it.</summary>
    public class AppTests
    {
        [Fact]
        public void FirstStartAsksConsentAndAgreeOpensTheCompassForGood()
        {
            var errors = new StringWriter();
            // Standard error is captured so the start-up message written there can be checked.
            Console.SetError(errors);
            var phone = Start.App();
            Assert.StartsWith("== UserConsent ==", phone.Screen());
            Assert.Contains("AppCenter started", errors.ToString());

            Assert.StartsWith("== Power Compass ==", phone.Do("tap Agree"));
            // A single page in the stack after agreeing means the compass replaced the consent
            // page instead of being pushed above it.
            Assert.IsType<CompassPage>(Assert.Single(phone.CurrentPage.Navigation.NavigationStack));

            // With storage kept, the next start skips consent and opens the compass directly.
            Assert.StartsWith("== Power Compass ==", Start.App(keepStorage: true).Screen());
        }

        [Fact]
        public void ViewPrivacyPolicyOpensItsLink()
        {
            Assert.Contains("phone: opened " + AppConstants.PrivacyPolicyURL, Start.App().Do("tap View Privacy Policy"));
        }

        [Fact]
        public void HeadingAndFieldReadingsShowOnTheDial()
        {
            var phone = Start.Compass(fix: null);
            // A heading of 100° turns the dial back by 360 − 100 = 260°, so north shows as turned
            // 260° and the heading reads east.
            string screen = phone.Do("heading 100");
            Assert.Contains("N (turned 260°)\n100°\nE\n", screen);

            // Field components 30, 0 and 40 μT give a magnitude of √(30² + 0² + 40²) = 50 μT.
            screen = phone.Do("field 30 0 40");
            Assert.Contains("Magnetic field 50 μT\nbar 50% #FF008000", screen);
        }

        [Fact]
        public void AFixShowsPositionUnitsAndAddress()
        {
            var phone = Start.Compass();
            string screen = phone.Screen();
            // The default fix gives altitude 35 m, speed 10 m/s and accuracy 5 m. The speed shows
            // as 10 × 3.6 = 36 kph, and the address is looked up from the point.
            Assert.Contains("51.5007\n-0.1246\nAltitude 35 m\nSpeed 36 kph\nAccuracy 5 m\nElizabeth Tower, Bridge Street, Westminster, London, England, United Kingdom, SW1A 0AA", screen);

            // A fix at 10, 10 finds no address, so that line reads Not available.
            Assert.Contains("\nNot available\n", phone.Do("gps 10 10"));
        }

        [Fact]
        public void ADeniedLocationOffersTheSettings()
        {
            var phone = Start.App();
            phone.Do("tap Agree");
            string screen = phone.Do("tap Deny");
            Assert.Contains("alert: Power Compass: Need location permission to use this feature. Please turn on location permission.  [Open Settings]  [Cancel]", screen);
            Assert.Contains("phone: opened the app's settings", phone.Do("tap Open Settings"));
        }

        [Fact]
        public void TheMapPinsTheFixAndFollowsIt()
        {
            var phone = Start.Compass();
            string screen = phone.Do("tap Location");
            // Opening the map pins the last fix but leaves the region unset, so the map text
            // starts with a bare "map".
            Assert.Contains("map\npin You at 51.5007,-0.1246: Elizabeth Tower", screen);
            Assert.DoesNotContain("[Share]", screen);

            // A new fix moves the region onto it. The 402 m is the radius printed in whole meters;
            // a quarter mile, for example, is 0.25 × 1609.344 = 402.336 m and prints as 402.
            screen = phone.Do("gps 51.5014 -0.1419");
            Assert.Contains("map at 51.5014,-0.1419 within 402 m\npin You at 51.5014,-0.1419: Buckingham Palace", screen);
            // One pin after two fixes shows that the pin is replaced, not added.
            Assert.Single(phone.CurrentPage.FindByName<Xamarin.Forms.Maps.Map>("myMap").Pins);

            // Share is hidden while the map is open and comes back on the compass.
            Assert.Contains("[Share]", phone.Do("tap Go back"));
        }

        [Fact]
        public void BackOnTheCompassOffersRatingTheApp()
        {
            // The page takes the back press at random, and when it does not, back leaves the app.
            var phone = Start.App();
            phone.Do("tap Agree");
            string screen = phone.Do("back");
            // Each restart keeps storage, so consent stays given. The loop stops at the first
            // start whose back press raised the alert, trying at most 40 times.
            for (int i = 0; i < 40 && phone.Ended; i++)
            {
                phone = Start.App(keepStorage: true);
                screen = phone.Do("back");
            }
            Assert.Contains("alert: Rate us: If you like this app, please give us a 5 STAR rating to support us. Thank you.  [Exit]  [RATE]", screen);
            Assert.Contains("phone: opened " + AppConstants.AppStoreURL, phone.Do("tap RATE"));
        }

        [Fact]
        public void ShareSendsTheMapsLinkOfTheFix()
        {
            Assert.Contains("phone: share sheet: Power Compass App: https://www.google.com/maps/place/51.5007,-0.1246", Start.Compass().Do("tap Share"));

            // A phone set to a language that writes a decimal comma.
            var commaCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            // Only the decimal separator changes. The checks below show that coordinates are
            // written the same under this culture, including the comma between latitude and
            // longitude in the link.
            commaCulture.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.DefaultThreadCurrentCulture = commaCulture;
            try
            {
                var phone = Start.Compass();
                Assert.Contains("51.5007\n-0.1246\n", phone.Screen());
                Assert.Contains("https://www.google.com/maps/place/51.5007,-0.1246", phone.Do("tap Share"));
            }
            finally
            {
                // Reset so that later tests, which run one at a time, see the default culture
                // again.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public void FlashlightTurnsOnAndOffOnceAllowed()
        {
            var phone = Start.Compass();
            // The flashlight asks for camera permission first, and allowing it turns the light on
            // in the same step.
            Assert.Contains("prompt: Allow PowerCompass to use CAMERA?", phone.Do("tap Flashlight"));
            Assert.Contains("phone: flashlight on", phone.Do("tap Allow"));
            Assert.Contains("phone: flashlight off", phone.Do("tap Flashlight"));
        }

        [Fact]
        public void SettingsChangeFormatUnitsScreenAndTheme()
        {
            var phone = Start.Compass();
            phone.Do("tap Settings");
            phone.Do("pick DMS");
            phone.Do("pick Imperial");
            Assert.Contains("phone: screen kept on", phone.Do("pick ON"));
            phone.Do("pick Dark");
            // Dark theme sets the page background to #1A1A1A, and the restart below shows that the
            // choice is stored.
            Assert.Equal(Color.FromHex("#1A1A1A"), phone.CurrentPage.BackgroundColor);

            phone = Start.App(keepStorage: true);
            Assert.Equal(Color.FromHex("#1A1A1A"), phone.CurrentPage.BackgroundColor);
            phone.Do("tap Allow");
            string screen = phone.Do("gps -0.5 -0.25 100 10 5");
            // In imperial units, 100 m is 100 / 0.3048 ≈ 328 ft, 10 m/s is 22.37 mph and 5 m is
            // about 16 ft. In DMS, latitude -0.5 is 0° 30' 0" S and longitude -0.25 is 0° 15' 0"
            // W.
            Assert.Contains("DMS\n0° 30' 0\" S\n0° 15' 0\" W\nAltitude 328 ft\nSpeed 22.37 mph\nAccuracy 16 ft", screen);

            Assert.Contains("Units: Imperial", phone.Do("tap Settings"));
            phone.Do("pick DDM");
            // DDM shows whole degrees and decimal minutes, so 0.5° becomes 30 minutes.
            Assert.Contains("0° 30 S\n0° 15 W", phone.Do("back"));
            phone.Do("tap Settings");
            phone.Do("pick UTM");
            // Longitude -0.25 lies in UTM zone floor((−0.25 + 180) / 6) + 1 = 30, and latitude
            // -0.5 lies in band M. South of the equator the northing counts down from 10,000,000
            // m, which gives 9944670.82 here.
            Assert.Contains("30M 806112.9\n9944670.82\nAltitude 328 ft\nSpeed 22.37 mph\nAccuracy 16 ft\nNot available", phone.Do("back"));
        }

        [Fact]
        public void WeatherShowsTheNearestStationAndRefetches()
        {
            Start.WeatherServer();
            var phone = Start.Compass();
            string screen = phone.Do("tap Weather");
            // The check stops at Sunrise, whose time is not compared.
            Assert.Contains("London\nGB\nClouds, broken clouds\nTemperature 12.3 °C\nFeels like 11.6 °C\nHumidity 81 %\nPressure 1012 hPa\nWind 14.8 kph\nVisibility 10 km\nSunrise ", screen);

            phone.Do("tap Go back");
            phone.Do("tap Settings");
            phone.Do("pick Imperial");
            phone.Do("back");
            // After switching to imperial, the wind of 14.8 kph is shown as 14.8 / 1.609344 ≈ 9.2
            // mph.
            Assert.Contains("Wind 9.2 mph", phone.Do("tap Weather"));

            // With nothing listening on a free port, the refetch fails. The endpoint stays changed
            // until Start.WeatherServer sets it again.
            AppConstants.OpenWeatherMapEndpoint = "http://127.0.0.1:" + Start.FreePort() + "/data/2.5/weather";
            Assert.Contains("Weather not available: ", phone.Do("tap Refresh"));
        }

        [Fact]
        public void WeatherWithoutAFixSaysSo()
        {
            Start.WeatherServer();
            var phone = Start.Compass(fix: null);
            phone.Do("tap Weather");
            // Until polls because this message appears only after a timeout.
            Assert.Contains("Weather not available: no location fix.", phone.Until("Weather not available"));
        }

        [Fact]
        public void EverySixthVisitShowsALoadedInterstitial()
        {
            var phone = Start.Compass(fix: null);
            // The loop numbers the visits from 2. Four taps of Location show no ad, and the next
            // tap, counted as the sixth visit, shows the loaded interstitial.
            for (int visit = 2; visit <= 5; visit++)
            {
                Assert.DoesNotContain("interstitial", phone.Do("tap Location"));
                phone.Do("tap Go back");
            }
            Assert.Contains("phone: interstitial ad shown", phone.Do("tap Location"));
        }
    }
}
