/*
 * Holds two global boolean switches as static properties, both false until set.
 */
namespace ClockIn
{
    public static class Flag
    {
        public static bool ClockInHist { get; set; }
        public static bool SpotSettingPage { get; set; }
    }
}
