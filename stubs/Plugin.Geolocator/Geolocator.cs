// Stand-in for Plugin.Geolocator: its fixes are the stand-in phone's gps commands
// (stubs/Mono.Android). GetPositionAsync answers with the current fix, or waits for the next one
// until the timeout and then gives null; while listening, each fix raises PositionChanged.
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double Speed { get; set; }
        public double Accuracy { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position) => Position = position;

        public Position Position { get; }
    }

    public class PositionErrorEventArgs : EventArgs
    {
    }

    public enum ActivityType
    {
        Other,
        AutomotiveNavigation,
        Fitness,
        OtherNavigation
    }

    public class ListenerSettings
    {
        public ActivityType ActivityType { get; set; }
        public bool AllowBackgroundUpdates { get; set; }
        public bool DeferLocationUpdates { get; set; }
        public double? DeferralDistanceMeters { get; set; }
        public TimeSpan? DeferralTime { get; set; }
        public bool ListenForSignificantChanges { get; set; }
        public bool PauseLocationUpdatesAutomatically { get; set; }
    }

    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }
        bool IsGeolocationAvailable { get; }
        bool IsGeolocationEnabled { get; }
        bool IsListening { get; }
        event EventHandler<PositionEventArgs> PositionChanged;
        event EventHandler<PositionErrorEventArgs> PositionError;
        Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false);
        Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false, ListenerSettings listenerSettings = null);
        Task<bool> StopListeningAsync();
    }
}

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new Geolocator();
    }

    class Geolocator : IGeolocator
    {
        Phone listening;

        public double DesiredAccuracy { get; set; }
        /// <summary>
        /// Always true, where the real plugin reports whether the device has a location provider
        /// and whether one is turned on.
        /// </summary>
        public bool IsGeolocationAvailable => true;
        public bool IsGeolocationEnabled => true;
        public bool IsListening => listening != null && listening == Phone.Current;
        public event EventHandler<PositionEventArgs> PositionChanged;
#pragma warning disable 67
        /// <summary>
        /// Never raised here, unlike the real plugin, which raises it when location updates fail or
        /// are refused.
        /// </summary>
        public event EventHandler<PositionErrorEventArgs> PositionError;
#pragma warning restore 67

        public async Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false)
        {
            Phone phone = Phone.Current;
            if (phone.LastFix != null)
            {
                return ToPosition(phone.LastFix);
            }
            var next = new TaskCompletionSource<Position>();
            Action<Android.Locations.Location> onFix = fix => next.TrySetResult(ToPosition(fix));
            phone.Fix += onFix;
            phone.BeginDeviceWait();
            try
            {
                await Task.WhenAny(next.Task, Task.Delay(timeout ?? TimeSpan.FromSeconds(30)));
            }
            finally
            {
                phone.Fix -= onFix;
                phone.EndDeviceWait();
            }
            return next.Task.IsCompleted ? next.Task.Result : null;
        }

        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false, ListenerSettings listenerSettings = null)
        {
            // minimumTime, minimumDistance and the settings are ignored, so every fix raises
            // PositionChanged, where the real plugin holds back updates closer in time or distance
            // than asked.
            listening = Phone.Current;
            listening.Fix += OnFix;
            return Task.FromResult(true);
        }

        public Task<bool> StopListeningAsync()
        {
            if (IsListening)
            {
                listening.Fix -= OnFix;
                listening = null;
            }
            return Task.FromResult(true);
        }

        void OnFix(Android.Locations.Location fix) => PositionChanged?.Invoke(this, new PositionEventArgs(ToPosition(fix)));

        static Position ToPosition(Android.Locations.Location fix)
        {
            return new Position { Latitude = fix.Latitude, Longitude = fix.Longitude, Altitude = fix.Altitude, Speed = fix.Speed, Accuracy = fix.Accuracy };
        }
    }
}
