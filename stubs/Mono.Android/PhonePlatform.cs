// Part of the stand-in phone: the headless platform that Forms.Init gives Xamarin.Forms in place of
// Xamarin.Forms.Platform.Android. Its main thread is the phone's loop; nothing is drawn, so sizes
// are nominal and animations jump to their end.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Android.App
{
    public class PhonePlatform : IPlatformServices
    {
        public bool IsInvokeRequired => !Phone.Current.IsMainThread;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// Always light, where the Android platform follows the device's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Phone.Current.Post(action);

        public Ticker CreateTicker() => new PhoneTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => input.GetHashCode().ToString("x8");

        /// <summary>
        /// Gives GetHash's eight hex digits of the string's hash code, not an MD5 digest as the
        /// Android platform does.
        /// </summary>
        public string GetMD5Hash(string input) => GetHash(input);

        public Color GetNamedColor(string name) => Color.Default;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            return size == NamedSize.Large || size == NamedSize.Title ? 22 : size == NamedSize.Medium ? 18 : size == NamedSize.Micro ? 10 : 14;
        }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

        /// <summary>
        /// Throws, where the Android platform fetches the stream over HTTP.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => Phone.Current.Did("opened " + uri);

        public void QuitApplication() => Phone.Current.End("the app quit");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Phone phone = Phone.Current;
            Task.Delay(interval).ContinueWith(_ => phone.Post(() =>
            {
                if (callback())
                {
                    StartTimer(interval, callback);
                }
            }));
        }
    }

    public class PhoneDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);

        public override Size ScaledScreenSize => new Size(360, 640);

        public override double ScalingFactor => 3;
    }

    public class PhoneResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Each tick tells the animations that a whole second has passed, so they end at once.</summary>
    public class PhoneTicker : Ticker
    {
        bool enabled;

        protected override void EnableTimer()
        {
            enabled = true;
            Phone.Current.Post(Tick);
        }

        protected override void DisableTimer() => enabled = false;

        void Tick()
        {
            if (enabled)
            {
                SendSignals(1000);
                if (enabled)
                {
                    Phone.Current.Post(Tick);
                }
            }
        }
    }
}
