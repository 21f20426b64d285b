// Stand-in for the device calls of Xamarin.Essentials that the app makes. The served package's
// netstandard build throws for each of them, so these answer from the stand-in phone
// (stubs/Mono.Android): its sensors, permission prompts and screen. Storage is kept in files in the
// folder that the PHONE_STORAGE setting names, and Geocoding answers from places.csv beside it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        static readonly Dictionary<int, TaskCompletionSource<Permission[]>> requests = new Dictionary<int, TaskCompletionSource<Permission[]>>();
        static int nextRequestCode = 1000;

        /// <summary>A new start of the app forgets the requests of the one before.</summary>
        public static void Init(Activity activity, Bundle bundle) => requests.Clear();

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            if (requests.TryGetValue(requestCode, out var request))
            {
                requests.Remove(requestCode);
                request.TrySetResult(grantResults);
            }
        }

        internal static Task<Permission[]> RequestPermissionsAsync(string[] permissions)
        {
            var request = new TaskCompletionSource<Permission[]>();
            int requestCode = nextRequestCode++;
            requests[requestCode] = request;
            Phone.Current.RequestPermissions(permissions, requestCode);
            return request.Task;
        }
    }

    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Disabled,
        Granted,
        Restricted
    }

    public static class Permissions
    {
        public abstract class BasePermission
        {
            public abstract string[] RequiredPermissions { get; }
        }

        public class LocationWhenInUse : BasePermission
        {
            public override string[] RequiredPermissions => new[] { "android.permission.ACCESS_COARSE_LOCATION", "android.permission.ACCESS_FINE_LOCATION" };
        }

        public class Flashlight : BasePermission
        {
            public override string[] RequiredPermissions => new[] { "android.permission.CAMERA", "android.permission.FLASHLIGHT" };
        }

        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission, new()
        {
            return Task.FromResult(Status(new T().RequiredPermissions.Select(Phone.Current.CheckSelfPermission)));
        }

        public static async Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new()
        {
            if (await CheckStatusAsync<T>() == PermissionStatus.Granted)
            {
                return PermissionStatus.Granted;
            }
            return Status(await Platform.RequestPermissionsAsync(new T().RequiredPermissions));
        }

        static PermissionStatus Status(IEnumerable<Permission> results)
        {
            return results.All(r => r == Permission.Granted) ? PermissionStatus.Granted : PermissionStatus.Denied;
        }
    }

    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action)
        {
            if (Phone.Current.IsMainThread)
            {
                action();
            }
            else
            {
                Phone.Current.Post(action);
            }
        }
    }

    /// <summary>
    /// Values sit unencrypted in SecureStorage.json through Store, where Essentials on Android
    /// encrypts each value with a key held in the Android KeyStore.
    /// </summary>
    public static class SecureStorage
    {
        public static Task<string> GetAsync(string key) => Task.FromResult(Store.Get("SecureStorage", key));

        public static Task SetAsync(string key, string value)
        {
            Store.Set("SecureStorage", key, value);
            return Task.CompletedTask;
        }
    }

    public static class Preferences
    {
        public static string Get(string key, string defaultValue) => Store.Get("Preferences", key) ?? defaultValue;

        public static void Set(string key, string value) => Store.Set("Preferences", key, value);
    }

    /// <summary>Key and value files in the folder that PHONE_STORAGE names, so a start after a stop remembers.</summary>
    static class Store
    {
        static string PathOf(string name)
        {
            string folder = Environment.GetEnvironmentVariable("PHONE_STORAGE");
            if (string.IsNullOrEmpty(folder))
            {
                folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PowerCompass");
            }
            Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, name + ".json");
        }

        static Dictionary<string, string> Read(string name)
        {
            string path = PathOf(name);
            return File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
        }

        public static string Get(string name, string key) => Read(name).TryGetValue(key, out string value) ? value : null;

        public static void Set(string name, string key, string value)
        {
            lock (typeof(Store))
            {
                var values = Read(name);
                values[key] = value;
                File.WriteAllText(PathOf(name), JsonConvert.SerializeObject(values));
            }
        }
    }

    public static class VersionTracking
    {
        /// <summary>Adds the app's version to the version history the first time it runs.</summary>
        public static void Track()
        {
            string version = AppInfo.VersionString;
            string history = Preferences.Get("VersionTracking.Versions", "");
            if (!history.Split('|').Contains(version))
            {
                Preferences.Set("VersionTracking.Versions", history.Length == 0 ? version : history + "|" + version);
            }
        }
    }

    public static class AppInfo
    {
        public static string VersionString => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version.ToString() ?? "1.0";

        public static void ShowSettingsUI() => Phone.Current.Did("opened the app's settings");
    }

    public static class DeviceDisplay
    {
        static bool keepScreenOn;

        public static bool KeepScreenOn
        {
            get => keepScreenOn;
            set
            {
                if (value != keepScreenOn)
                {
                    Phone.Current.Did(value ? "screen kept on" : "screen no longer kept on");
                }
                keepScreenOn = value;
            }
        }
    }

    public enum NetworkAccess
    {
        Unknown,
        None,
        Local,
        ConstrainedInternet,
        Internet
    }

    public static class Connectivity
    {
        /// <summary>
        /// Always Internet, where Essentials reports the phone's actual connection and can give
        /// None or Local.
        /// </summary>
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;
    }

    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            Phone.Current.Did("opened " + uri);
            return Task.CompletedTask;
        }
    }

    public class ShareTextRequest
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string Uri { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request)
        {
            Phone.Current.Did("share sheet: " + request.Title + ": " + (request.Text + " " + request.Uri).Trim());
            return Task.CompletedTask;
        }
    }

    public static class Flashlight
    {
        /// <summary>
        /// Succeeds whether or not the flashlight permission has been granted, where Essentials
        /// throws PermissionException without it, and FeatureNotSupportedException on a device with
        /// no flash.
        /// </summary>
        public static Task TurnOnAsync()
        {
            Phone.Current.Did("flashlight on");
            return Task.CompletedTask;
        }

        public static Task TurnOffAsync()
        {
            Phone.Current.Did("flashlight off");
            return Task.CompletedTask;
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }

    public enum SensorSpeed
    {
        Default,
        UI,
        Game,
        Fastest
    }

    public struct CompassData
    {
        public CompassData(double heading) => HeadingMagneticNorth = heading;

        public double HeadingMagneticNorth { get; }
    }

    public class CompassChangedEventArgs : EventArgs
    {
        public CompassChangedEventArgs(CompassData reading) => Reading = reading;

        public CompassData Reading { get; }
    }

    /// <summary>Delivers the phone's heading readings while monitoring.</summary>
    public static class Compass
    {
        static Phone monitoring;
        static Queue<double> lastReadings;

        public static bool IsMonitoring => monitoring != null && monitoring == Phone.Current;

        public static event EventHandler<CompassChangedEventArgs> ReadingChanged;

        /// <summary>
        /// sensorSpeed is ignored, and a Start while already monitoring subscribes OnHeading a
        /// second time, where Essentials throws InvalidOperationException and sets the sensor's
        /// sampling rate from the speed.
        /// </summary>
        public static void Start(SensorSpeed sensorSpeed, bool applyLowPassFilter)
        {
            monitoring = Phone.Current;
            lastReadings = applyLowPassFilter ? new Queue<double>() : null;
            monitoring.Heading += OnHeading;
        }

        public static void Stop()
        {
            if (IsMonitoring)
            {
                monitoring.Heading -= OnHeading;
                monitoring = null;
            }
        }

        /// <summary>The low-pass filter averages the last ten readings as unit vectors, so it turns
        /// the short way round north.</summary>
        static void OnHeading(double heading)
        {
            if (lastReadings != null)
            {
                lastReadings.Enqueue(heading * Math.PI / 180);
                if (lastReadings.Count > 10)
                {
                    lastReadings.Dequeue();
                }
                double angle = Math.Atan2(lastReadings.Sum(Math.Sin), lastReadings.Sum(Math.Cos)) * 180 / Math.PI;
                heading = Math.Round((angle + 360) % 360, 6);
            }
            ReadingChanged?.Invoke(null, new CompassChangedEventArgs(new CompassData(heading)));
        }
    }

    public struct MagnetometerData
    {
        public MagnetometerData(float x, float y, float z) => MagneticField = new Vector3(x, y, z);

        public Vector3 MagneticField { get; }
    }

    public class MagnetometerChangedEventArgs : EventArgs
    {
        public MagnetometerChangedEventArgs(MagnetometerData reading) => Reading = reading;

        public MagnetometerData Reading { get; }
    }

    /// <summary>Delivers the phone's field readings (μT) while monitoring.</summary>
    public static class Magnetometer
    {
        static Phone monitoring;

        public static bool IsMonitoring => monitoring != null && monitoring == Phone.Current;

        public static event EventHandler<MagnetometerChangedEventArgs> ReadingChanged;

        /// <summary>
        /// As with Compass.Start, the speed is ignored and starting twice gives no error.
        /// </summary>
        public static void Start(SensorSpeed sensorSpeed)
        {
            monitoring = Phone.Current;
            monitoring.Field += OnField;
        }

        public static void Stop()
        {
            if (IsMonitoring)
            {
                monitoring.Field -= OnField;
                monitoring = null;
            }
        }

        static void OnField(float x, float y, float z) => ReadingChanged?.Invoke(null, new MagnetometerChangedEventArgs(new MagnetometerData(x, y, z)));
    }

    public class Placemark
    {
        public string FeatureName { get; set; }
        public string SubThoroughfare { get; set; }
        public string Thoroughfare { get; set; }
        public string SubLocality { get; set; }
        public string Locality { get; set; }
        public string AdminArea { get; set; }
        public string CountryName { get; set; }
        public string PostalCode { get; set; }
    }

    /// <summary>Stands in for the geocoding server: the places of places.csv within 2 km, nearest first.</summary>
    public static class Geocoding
    {
        public static Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude)
        {
            string table = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Geocoding).Assembly.Location), "places.csv");
            var places = File.ReadAllLines(table).Skip(1).Select(line => line.Split(','))
                .Select(c => new { Km = Kilometres(latitude, longitude, Number(c[0]), Number(c[1])), Place = new Placemark { FeatureName = c[2], SubThoroughfare = c[3], Thoroughfare = c[4], SubLocality = c[5], Locality = c[6], AdminArea = c[7], CountryName = c[8], PostalCode = c[9] } })
                .Where(p => p.Km <= 2).OrderBy(p => p.Km).Select(p => p.Place).ToList();
            return Task.FromResult<IEnumerable<Placemark>>(places);
        }

        static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        static double Kilometres(double lat1, double lon1, double lat2, double lon2)
        {
            double r = Math.PI / 180;
            double h = Math.Pow(Math.Sin((lat2 - lat1) * r / 2), 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Pow(Math.Sin((lon2 - lon1) * r / 2), 2);
            return 2 * 6371 * Math.Asin(Math.Sqrt(h));
        }
    }
}
