/*
 * Holds the system version string that CheckLogin sets from the server's version answer.
 */
namespace ClockIn
{
    public static class Parameter
    {
        public static string Version { get; set; }
    }
}
