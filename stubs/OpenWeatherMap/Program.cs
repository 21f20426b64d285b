// Stand-in for the OpenWeatherMap current-weather server: answers from a small shipped table of stations; not the real service.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace OpenWeatherMapStub
{
    public static class Program
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static List<string[]> stations;

        public static void Main(string[] args)
        {
            string prefix = "http://127.0.0.1:" + (args.Length > 0 ? int.Parse(args[0], Inv) : 5080) + "/";
            stations = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "stations.csv"))
                .Skip(1).Where(l => l.Trim().Length > 0).Select(l => l.Split(',')).ToList();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("OpenWeatherMap stand-in listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            NameValueCollection q = context.Request.QueryString;
            double lat;
            double lon;
            if (context.Request.HttpMethod != "GET" || context.Request.Url.AbsolutePath != "/data/2.5/weather")
            {
                Reply(context, 404, Obj("cod", "404", "message", "Internal error"));
            }
            else if (string.IsNullOrEmpty(q["appid"]))
            {
                // Any non-empty appid passes here, where the real service answers 401 for a key it
                // does not know.
                Reply(context, 401, Obj("cod", 401, "message", "Invalid API key."));
            }
            else if (!TryCoordinate(q["lat"], 90, out lat))
            {
                Reply(context, 400, Obj("cod", "400", "message", "wrong latitude"));
            }
            else if (!TryCoordinate(q["lon"], 180, out lon))
            {
                Reply(context, 400, Obj("cod", "400", "message", "wrong longitude"));
            }
            else
            {
                // Only lat and lon locate the station, and lang and mode are ignored, so
                // descriptions come from the table as written and the body is always JSON; the
                // real service also locates by city name, id or zip, and can translate
                // descriptions or answer in XML.
                Reply(context, 200, Observation(Nearest(lat, lon), lat, lon, q["units"]));
            }
        }

        private static bool TryCoordinate(string text, double limit, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, Inv, out value) && Math.Abs(value) <= limit;
        }

        private static string[] Nearest(double lat, double lon)
        {
            // Haversine central angle; the smallest one is the nearest station.
            return stations.OrderBy(s =>
            {
                double p1 = lat * Math.PI / 180, p2 = D(s[3]) * Math.PI / 180, dl = (D(s[4]) - lon) * Math.PI / 180;
                double a = Math.Pow(Math.Sin((p2 - p1) / 2), 2) + Math.Cos(p1) * Math.Cos(p2) * Math.Pow(Math.Sin(dl / 2), 2);
                return Math.Asin(Math.Min(1, Math.Sqrt(a)));
            }).First();
        }

        private static Dictionary<string, object> Observation(string[] s, double lat, double lon, string units)
        {
            Func<string, double> t = v => Math.Round(units == "metric" ? D(v) : units == "imperial" ? D(v) * 9 / 5 + 32 : D(v) + 273.15, 2);
            double wind = Math.Round(units == "imperial" ? D(s[12]) * 2.23694 : D(s[12]), 2);
            // dt is the time of the request, where the real service gives the time the observation
            // was made.
            return Obj(
                "name", s[1],
                "coord", Obj("lon", lon, "lat", lat),
                "weather", new object[] { Obj("id", L(s[15]), "main", s[16], "description", s[17], "icon", s[18]) },
                "base", "stations",
                "main", Obj("temp", t(s[5]), "feels_like", t(s[6]), "pressure", L(s[9]), "humidity", L(s[10]), "temp_min", t(s[7]), "temp_max", t(s[8])),
                "visibility", L(s[11]),
                "wind", Obj("speed", wind, "deg", L(s[13])),
                "clouds", Obj("all", L(s[14])),
                "dt", DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                "sys", Obj("type", 2, "id", 2000001 + stations.IndexOf(s), "message", 0, "country", s[2], "sunrise", L(s[19]), "sunset", L(s[20])),
                "id", L(s[0]),
                "cod", 200);
        }

        private static Dictionary<string, object> Obj(params object[] pairs)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                result.Add((string)pairs[i], pairs[i + 1]);
            }
            return result;
        }

        private static double D(string text)
        {
            return double.Parse(text, Inv);
        }

        private static long L(string text)
        {
            return long.Parse(text, Inv);
        }

        private static void Reply(HttpListenerContext context, int status, Dictionary<string, object> body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            HttpListenerResponse response = context.Response;
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
