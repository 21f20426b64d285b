using System.Threading.Tasks;
using Xamarin.Essentials;

namespace PowerCompass.Helpers
{
    /// <summary>
    /// Permission checks: each asks the user only when the permission is not granted yet, and
    /// returns the status it ends with.
    /// </summary>
    public static class Utils
    {
        public static async Task<PermissionStatus> CheckAndRequestLocationPermissionAsync()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            }
            return status;
        }

        public static async Task<PermissionStatus> CheckAndRequestFlashlightPermissionAsync()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.Flashlight>();
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.Flashlight>();
            }
            return status;
        }
    }
}
