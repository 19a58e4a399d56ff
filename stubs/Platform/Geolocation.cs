// Stand-in for Windows' location service (Windows.Devices.Geolocation), which only Windows has.
// EDGEOS_LOCATION gives the answer: "lat,lon" (a position, access allowed), "denied" (access
// refused) or "off" (allowed, but location is turned off on this machine). Unset is "off".
namespace Windows.Devices.Geolocation
{
    public enum GeolocationAccessStatus { Allowed, Denied }

    public enum PositionStatus { Ready, Disabled }

    public struct BasicGeoposition
    {
        public double Latitude;
        public double Longitude;
    }

    public sealed class Geopoint
    {
        internal Geopoint(BasicGeoposition p) { Position = p; }
        public BasicGeoposition Position { get; }
    }

    public sealed class Geocoordinate
    {
        internal Geocoordinate(BasicGeoposition p) { Point = new Geopoint(p); }
        public Geopoint Point { get; }
    }

    public sealed class Geoposition
    {
        internal Geoposition(BasicGeoposition p) { Coordinate = new Geocoordinate(p); }
        public Geocoordinate Coordinate { get; }
    }

    public sealed class Geolocator
    {
        private static string Setting => (Environment.GetEnvironmentVariable("EDGEOS_LOCATION") ?? "").Trim();

        public uint? DesiredAccuracyInMeters { get; set; }

        public static Task<GeolocationAccessStatus> RequestAccessAsync() =>
            Task.FromResult(Setting == "denied" ? GeolocationAccessStatus.Denied : GeolocationAccessStatus.Allowed);

        public PositionStatus LocationStatus => TryParse(out _) ? PositionStatus.Ready : PositionStatus.Disabled;

        /// <summary>
        /// maximumAge and timeout are ignored in this stub, and DesiredAccuracyInMeters has no
        /// effect either; the real Geolocator accepts a cached position no older than maximumAge
        /// and gives up once timeout passes.
        /// </summary>
        public Task<Geoposition> GetGeopositionAsync(TimeSpan maximumAge, TimeSpan timeout)
        {
            if (Setting == "denied") throw new UnauthorizedAccessException("Access to location is denied.");
            if (!TryParse(out var p)) throw new InvalidOperationException("Location is turned off.");
            return Task.FromResult(new Geoposition(p));
        }

        private static bool TryParse(out BasicGeoposition p)
        {
            p = default;
            var parts = Setting.Split(',');
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (parts.Length != 2
                || !double.TryParse(parts[0], System.Globalization.NumberStyles.Float, inv, out p.Latitude)
                || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, inv, out p.Longitude))
                return false;
            return true;
        }
    }
}
