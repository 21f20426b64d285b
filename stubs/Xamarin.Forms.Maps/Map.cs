// Stand-in for Xamarin.Forms.Maps: the map keeps its pins and its region, and FormsMaps.Init
// gives the stand-in phone (stubs/Mono.Android) a renderer that shows them as text.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.OS;
using Xamarin.Forms.Maps;

namespace Xamarin
{
    /// <summary>
    /// Both arguments are ignored here and the map is only registered as a text renderer, whereas
    /// the library's Init uses the activity and bundle to set up the native Android map.
    /// </summary>
    public static class FormsMaps
    {
        public static void Init(Activity activity, Bundle bundle)
        {
            Phone.Renderers[typeof(Map)] = view => ((Map)view).Describe();
        }
    }
}

namespace Xamarin.Forms.Maps
{
    public struct Position
    {
        /// <summary>
        /// Both values are stored as given, while the library clamps latitude to -90..90 and
        /// longitude to -180..180.
        /// </summary>
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", Latitude, Longitude);
    }

    public struct Distance
    {
        Distance(double meters) => Meters = meters;

        public double Meters { get; }

        public static Distance FromMiles(double miles) => new Distance(miles * 1609.344);
    }

    public class MapSpan
    {
        MapSpan(Position center, Distance radius)
        {
            Center = center;
            Radius = radius;
        }

        public Position Center { get; }
        public Distance Radius { get; }

        public static MapSpan FromCenterAndRadius(Position center, Distance radius) => new MapSpan(center, radius);
    }

    public enum PinType
    {
        Generic,
        Place,
        SavedPin,
        SearchResult
    }

    public class Pin : Element
    {
        public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(Position), typeof(Pin), default(Position));

        public static readonly BindableProperty AddressProperty = BindableProperty.Create(nameof(Address), typeof(string), typeof(Pin), null);

        public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(Pin), null);

        public Position Position
        {
            get => (Position)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        public string Address
        {
            get => (string)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public PinType Type { get; set; }
    }

    public class Map : View
    {
        public ObservableCollection<Pin> Pins { get; } = new ObservableCollection<Pin>();

        public MapSpan VisibleRegion { get; private set; }

        /// <summary>
        /// Sets VisibleRegion at once, whereas in the library MoveToRegion throws on null and
        /// VisibleRegion changes only when the native map reports its new region.
        /// </summary>
        public void MoveToRegion(MapSpan mapSpan) => VisibleRegion = mapSpan;

        internal string Describe()
        {
            string region = VisibleRegion == null ? "map" : string.Format(CultureInfo.InvariantCulture, "map at {0} within {1:0} m", VisibleRegion.Center, VisibleRegion.Radius.Meters);
            return region + string.Concat(Pins.Select(p => Environment.NewLine + "pin " + p.Label + " at " + p.Position + ": " + p.Address));
        }
    }
}
