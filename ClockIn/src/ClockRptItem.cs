/*
 * Holds a person id with a clock date and time; ChkStateColor is not set by the constructor and
 * keeps its default until assigned.
 */
using Xamarin.Forms;

namespace ClockIn
{

    public class ClockRptItem
    {
        public ClockRptItem(
            string sPersonID,
            string sClockDate,
            string sClockTime
           )
        {
            PersonID = sPersonID;
            ClockDate = sClockDate;
            ClockTime = sClockTime;
        }
        public string PersonID { get; set; }
        public string ClockDate { get; set; }
        public string ClockTime { get; set; }
        public Color ChkStateColor { get; set; }
        }
}
