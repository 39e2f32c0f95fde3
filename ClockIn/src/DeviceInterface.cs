/*
 * Declares one member that returns the application version as a string.
 */
namespace ClockIn
{
    public interface DeviceInterFace
    {
        string GetAppVersion();
    }
}
