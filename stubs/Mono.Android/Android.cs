// Stand-in for the parts of Mono.Android and Xamarin.Forms.Platform.Android that the app's head
// calls: the activity, its attribute and bundle, the permission result and a location fix. The
// phone behind them is Phone.cs.
using System;
using Xamarin.Forms;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    public class Activity
    {
        internal void Create(OS.Bundle savedInstanceState) => OnCreate(savedInstanceState);

        protected virtual void OnCreate(OS.Bundle savedInstanceState)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Content.PM.Permission[] grantResults)
        {
        }
    }
}

namespace Android.OS
{
    public sealed class Bundle
    {
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }
}

namespace Android.Locations
{
    /// <summary>A location fix, as the phone's gps command gives it.</summary>
    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double Speed { get; set; }
        public double Accuracy { get; set; }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        /// <summary>Resource ids are fixed on the stand-in phone, so there is nothing to update.</summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        protected void LoadApplication(Application application) => global::Android.App.Phone.Current.Load(application);
    }
}

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>Gives Xamarin.Forms the phone's headless platform.</summary>
        public static void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle)
        {
            Device.PlatformServices = new global::Android.App.PhonePlatform();
            Device.Info = new global::Android.App.PhoneDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<Internals.ISystemResourcesProvider, global::Android.App.PhoneResources>();
        }
    }
}
