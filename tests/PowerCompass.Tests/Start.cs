using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Android.App;
using PowerCompass.Droid;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PowerCompass.Tests
{
    /// <summary>Starts MainActivity on the stand-in phone, as a user's start does.</summary>
    static class Start
    {
        /// <summary>A start with clean storage, unless the storage of the start before is kept.</summary>
        public static Phone App(bool keepStorage = false)
        {
            if (!keepStorage)
            {
                Environment.SetEnvironmentVariable("PHONE_STORAGE", Path.Combine(Path.GetTempPath(), "powercompass-" + Guid.NewGuid()));
            }
            return new Phone(typeof(MainActivity).Assembly);
        }

        /// <summary>Consent given, location allowed and, unless fix is null, one fix.</summary>
        public static Phone Compass(string fix = "gps 51.5007 -0.1246 35 10 5")
        {
            var phone = App();
            phone.Do("tap Agree");
            phone.Do("tap Allow");
            if (fix != null)
            {
                phone.Do(fix);
            }
            return phone;
        }

        /// <summary>Refreshes the screen until it shows the text, for work that waits on a timeout.</summary>
        public static string Until(this Phone phone, string text)
        {
            string screen = phone.Do("");
            for (int i = 0; i < 200 && !screen.Contains(text); i++)
            {
                Thread.Sleep(50);
                screen = phone.Do("");
            }
            return screen;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static readonly Lazy<int> weatherPort = new Lazy<int>(() =>
        {
            int port = FreePort();
            new Thread(() => OpenWeatherMapStub.Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            Thread.Sleep(500);
            return port;
        });

        /// <summary>Points the app at the weather stand-in, started once on a free loopback port.</summary>
        public static void WeatherServer() => Helpers.AppConstants.OpenWeatherMapEndpoint = "http://127.0.0.1:" + weatherPort.Value + "/data/2.5/weather";
    }
}
