// Stands in for Xamarin.Essentials' Geolocation and Location on Android: the position fix is the
// device setting DEVICE_LOCATION "lat,lon" (decimal degrees; unset or unreadable: no fix, null).
// Reading it needs the LocationWhenInUse permission, requested when not yet granted.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum GeolocationAccuracy { Default = 0, Lowest = 1, Low = 2, Medium = 3, High = 4, Best = 5 }

    public enum DistanceUnits { Kilometers, Miles }

    public class GeolocationRequest
    {
        public GeolocationRequest() { }
        public GeolocationRequest(GeolocationAccuracy accuracy) { DesiredAccuracy = accuracy; }
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout) : this(accuracy) { Timeout = timeout; }

        public GeolocationAccuracy DesiredAccuracy { get; set; } = GeolocationAccuracy.Default;
        public TimeSpan Timeout { get; set; }
    }

    public class Location
    {
        public Location() { }
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Timestamp = DateTimeOffset.UtcNow;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public DateTimeOffset Timestamp { get; set; }

        /// <summary>Great-circle (haversine) distance on the mean Earth radius.</summary>
        public static double CalculateDistance(Location locationStart, Location locationEnd, DistanceUnits units)
        {
            const double earthRadiusKm = 6371.0, kmPerMile = 1.609344;
            double Rad(double d) => d * Math.PI / 180.0;
            double dLat = Rad(locationEnd.Latitude - locationStart.Latitude);
            double dLon = Rad(locationEnd.Longitude - locationStart.Longitude);
            double a = Math.Pow(Math.Sin(dLat / 2), 2) +
                       Math.Cos(Rad(locationStart.Latitude)) * Math.Cos(Rad(locationEnd.Latitude)) * Math.Pow(Math.Sin(dLon / 2), 2);
            double km = earthRadiusKm * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return units == DistanceUnits.Miles ? km / kmPerMile : km;
        }

        public override string ToString() => FormattableString.Invariant($"Latitude: {Latitude}, Longitude: {Longitude}");
    }

    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync() => Fix();

        public static Task<Location> GetLocationAsync() => GetLocationAsync(new GeolocationRequest());

        public static Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken = default)
        {
            cancelToken.ThrowIfCancellationRequested();
            return Fix();
        }

        static async Task<Location> Fix()
        {
            await Permissions.EnsureGrantedAsync<Permissions.LocationWhenInUse>();
            var parts = Environment.GetEnvironmentVariable("DEVICE_LOCATION")?.Split(',');
            if (parts == null || parts.Length != 2 ||
                !double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) ||
                !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
                return null;
            return new Location(lat, lon);
        }
    }
}
