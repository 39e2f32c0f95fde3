/*
 * Holds static strings shared between pages. AbnormalReasonPage converts sTbD1 and sTbD2 from XML,
 * and the coordinates are kept as text.
 */
namespace ClockIn
{
    public static class Reason
    {
        public static string sTbD1 { get; set; }
        public static string sTbD2 { get; set; }
        public static string sAddr { get; set; }
        public static string sLatitude { get; set; }
        public static string sLongitude { get; set; }
    }
}
