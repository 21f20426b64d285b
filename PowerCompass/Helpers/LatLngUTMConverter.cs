using System;

namespace PowerCompass.Helpers
{
    /// <summary>
    /// Converts latitude and longitude in decimal degrees to UTM on the WGS 84 ellipsoid. Any datum
    /// name, including "" or null, gives WGS 84. Latitudes outside -80..84 are not rejected; they
    /// get band C or X.
    /// </summary>
    public class LatLngUTMConverter
    {
        private const string BandLetters = "CDEFGHJKLMNPQRSTUVWX";
        private const double K0 = 0.9996;
        private readonly double a;
        private readonly double f;

        public LatLngUTMConverter(string datumName)
        {
            // Only WGS 84 is supported, so the name is not checked.
            a = 6378137.0;
            f = 1 / 298.257223563;
        }

        public UTMResult ConvertLatLngToUtm(double latitude, double longitude)
        {
            // Longitude is brought into -180..180, so 180 becomes -180 and falls in zone 1.
            double lon = ((longitude + 180) % 360 + 360) % 360 - 180;
            int zone = (int)Math.Floor((lon + 180) / 6) + 1;
            if (latitude >= 56 && latitude < 64 && lon >= 3 && lon < 12)
            {
                zone = 32;
            }
            else if (latitude >= 72 && latitude < 84 && lon >= 0 && lon < 42)
            {
                zone = lon < 9 ? 31 : lon < 21 ? 33 : lon < 33 ? 35 : 37;
            }
            int band = Math.Max(0, Math.Min(19, (int)Math.Floor((latitude + 80) / 8)));

            double e2 = f * (2 - f);
            double e4 = e2 * e2;
            double e6 = e4 * e2;
            double ep2 = e2 / (1 - e2);
            double phi = latitude * Math.PI / 180;
            double sinPhi = Math.Sin(phi);
            double cosPhi = Math.Cos(phi);
            double n = a / Math.Sqrt(1 - e2 * sinPhi * sinPhi);
            double t = Math.Tan(phi) * Math.Tan(phi);
            double c = ep2 * cosPhi * cosPhi;
            double centralMeridian = (zone - 1) * 6 - 180 + 3;
            double A = cosPhi * (lon - centralMeridian) * Math.PI / 180;
            double m = a * ((1 - e2 / 4 - 3 * e4 / 64 - 5 * e6 / 256) * phi
                - (3 * e2 / 8 + 3 * e4 / 32 + 45 * e6 / 1024) * Math.Sin(2 * phi)
                + (15 * e4 / 256 + 45 * e6 / 1024) * Math.Sin(4 * phi)
                - (35 * e6 / 3072) * Math.Sin(6 * phi));

            double easting = K0 * n * (A + (1 - t + c) * Math.Pow(A, 3) / 6
                + (5 - 18 * t + t * t + 72 * c - 58 * ep2) * Math.Pow(A, 5) / 120) + 500000;
            double northing = K0 * (m + n * Math.Tan(phi) * (A * A / 2
                + (5 - t + 9 * c + 4 * c * c) * Math.Pow(A, 4) / 24
                + (61 - 58 * t + t * t + 600 * c - 330 * ep2) * Math.Pow(A, 6) / 720));
            if (latitude < 0)
            {
                northing += 10000000;
            }

            UTMResult result = new UTMResult();
            result.ZoneNumber = zone;
            result.ZoneLetter = BandLetters[band].ToString();
            result.Easting = easting;
            result.Northing = northing;
            return result;
        }

        /// <summary>
        /// Easting and northing are in metres and are not rounded.
        /// </summary>
        public class UTMResult
        {
            public int ZoneNumber { get; set; }
            public string ZoneLetter { get; set; }
            public double Easting { get; set; }
            public double Northing { get; set; }
        }
    }
}
