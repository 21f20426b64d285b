using System;
using System.IO;
using PowerCompass.Helpers;
using Xamarin.Essentials;
using Xunit;

namespace PowerCompass.Tests
{
    /// <summary>The rules of CommonFunctions and LatLngUTMConverter that the jobs rest on.</summary>
    public class RuleTests
    {
        readonly CommonFunctions commFns = new CommonFunctions();

        public RuleTests()
        {
            Environment.SetEnvironmentVariable("PHONE_STORAGE", Path.Combine(Path.GetTempPath(), "powercompass-" + Guid.NewGuid()));
        }

        [Fact]
        public void DirectionWrapsAroundNorth()
        {
            Assert.Equal("N", commFns.GetDirection(0));
            Assert.Equal("N", commFns.GetDirection(21));
            Assert.Equal("NE", commFns.GetDirection(22));
            Assert.Equal("NW", commFns.GetDirection(336));
            Assert.Equal("N", commFns.GetDirection(337));
            Assert.Equal("N", commFns.GetDirection(360));
            Assert.Equal("", commFns.GetDirection(400));
        }

        [Fact]
        public void UnitConversionsRoundAsTheirCallersShowThem()
        {
            Assert.Equal("36 kph", commFns.GetSpeedData(10));
            Assert.Equal(9, commFns.MeterToKiloMeterPH(2.46));
            Assert.Equal(1, commFns.MeterToKm(1499));
            Assert.Equal(2, commFns.MeterToKm(2500));
            Assert.Equal("100 m", commFns.GetMetricUnit(100.4));

            commFns.SaveLocalSecureData("SpeedMetric", "Imperial");
            Assert.Equal("22.37 mph", commFns.GetSpeedData(10));
            Assert.Equal("328 ft", commFns.GetMetricUnit(100));
        }

        [Fact]
        public void MagneticStrengthColourBoundsAreInclusive()
        {
            Assert.Equal(System.Drawing.Color.Green, commFns.GetMagneticStrengthColor(0.5f));
            Assert.Equal(System.Drawing.Color.Orange, commFns.GetMagneticStrengthColor(0.8f));
            Assert.Equal(System.Drawing.Color.DarkOrange, commFns.GetMagneticStrengthColor(1.0f));
            Assert.Equal(System.Drawing.Color.Red, commFns.GetMagneticStrengthColor(1.01f));
        }

        [Fact]
        public void AddressSkipsPartsAlreadyShown()
        {
            var place = new Placemark { FeatureName = "Main Street", Thoroughfare = "Main Street", SubLocality = "Manhattan", Locality = "New York", AdminArea = "York", CountryName = "United States", PostalCode = "10001" };
            Assert.Equal("Main Street, Manhattan, New York, United States, 10001", commFns.GetAddressFromLocation(place));
            Assert.Equal("", commFns.GetAddressFromLocation(null));
        }

        [Fact]
        public void DeclinationIsTheTenthLineOfText()
        {
            string html = "<html><style>p { color: red; }</style><script>var a = 1;</script>";
            for (int i = 1; i <= 12; i++)
            {
                html += "<p>line " + i + "&nbsp;</p>\n  \n";
            }
            Assert.Equal("line 10", commFns.ExtractDeclinationDetails(html));
            Assert.Equal("", commFns.ExtractDeclinationDetails("<p>one</p>\n<p>two</p>"));
        }

        [Fact]
        public void UtmMatchesThePublishedGridPositionOfTheCNTower()
        {
            // 43°38'33.24"N 79°23'13.7"W is published as zone 17T, 630084 m E, 4833438 m N.
            var result = new LatLngUTMConverter("").ConvertLatLngToUtm(43 + 38 / 60.0 + 33.24 / 3600, -(79 + 23 / 60.0 + 13.7 / 3600));
            Assert.Equal("17T", result.ZoneNumber + result.ZoneLetter);
            Assert.Equal(630084, Math.Floor(result.Easting));
            Assert.Equal(4833438, Math.Floor(result.Northing));
        }
    }
}
