/*
 * Keeps the current login settings in the static LoginItem and mirrors the same fields in the
 * instance type wbsLoginItem. ClockIn.GetEntryValue copies an instance into the static class field
 * by field, leaving out Lang. Pages clear IsPass on both when a check fails.
 */
namespace ClockIn
{
    public static class LoginItem
    {
        public static string Url { get; set; }
        public static string DBName { get; set; }
        public static string Account { get; set; }
        public static string Password { get; set; }
        public static string Lang { get; set; }
        public static bool PassKeep { get; set; }
        public static bool IsPass { get; set; }
        public static string ClockInSpot { get; set; }
        public static string DefPage { get; set; }
    }

    public class wbsLoginItem
    {
        public string Url { get; set; }
        public string DBName { get; set; }
        public string Account { get; set; }
        public string Password { get; set; }
        public string Lang { get; set; }
        public bool PassKeep { get; set; }
        public bool IsPass { get; set; }
        public string ClockInSpot { get; set; }
        public string DefPage { get; set; }
    }
}
