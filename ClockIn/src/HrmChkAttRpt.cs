/*
 * Holds an attendance check row of date, class name, on and off duty times and state. Each value
 * is a string kept in a private backing field, with no validation on set.
 */
namespace ClockIn
{
    public class HrmChkAttRpt
    {
        private string sChkDate;
        private string sClassName;
        private string sOnDutyTime;
        private string sOffDutyTime;
        private string sChkState;

        public string ChkDate { get { return sChkDate; } set { sChkDate = value; } }
        public string ClassName { get { return sClassName; } set { sClassName = value; } }
        public string OnDutyTime { get { return sOnDutyTime; } set { sOnDutyTime = value; } }
        public string OffDutyTime { get { return sOffDutyTime; } set { sOffDutyTime = value; } }
        public string ChkState { get { return sChkState; } set { sChkState = value; } }
    }
}
