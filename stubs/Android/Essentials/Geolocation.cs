// Stands in for Xamarin.Essentials' Geolocation and Location on Android: the position fix is the
// device setting DEVICE_LOCATION "lat,lon" (decimal degrees; unset or unreadable: no fix, null).
// Reading it needs the LocationWhenInUse permission, requested when not yet granted.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum GeolocationAccuracy { High }

    public enum DistanceUnits { Kilometers }

    /// <summary>The fix is read at once, so accuracy and timeout change nothing here.</summary>
    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout) { }
    }

    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }

        /// <summary>Great-circle (haversine) distance on the mean Earth radius.</summary>
        public static double CalculateDistance(Location locationStart, Location locationEnd, DistanceUnits units)
        {
            const double earthRadiusKm = 6371.0;
            double Rad(double d) => d * Math.PI / 180.0;
            double dLat = Rad(locationEnd.Latitude - locationStart.Latitude);
            double dLon = Rad(locationEnd.Longitude - locationStart.Longitude);
            double a = Math.Pow(Math.Sin(dLat / 2), 2) +
                       Math.Cos(Rad(locationStart.Latitude)) * Math.Cos(Rad(locationEnd.Latitude)) * Math.Pow(Math.Sin(dLon / 2), 2);
            return earthRadiusKm * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
    }

    public static class Geolocation
    {
        public static async Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken = default)
        {
            cancelToken.ThrowIfCancellationRequested();
            if (await Permissions.RequestAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
                throw new UnauthorizedAccessException("permission denied");
            var parts = Environment.GetEnvironmentVariable("DEVICE_LOCATION")?.Split(',');
            if (parts == null || parts.Length != 2 ||
                !double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) ||
                !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
                return null;
            return new Location(lat, lon);
        }
    }
}
