/*
 * Defines an attendance report row that adds a display color for its state, plus a group type. The
 * group is an ObservableCollection of rows with a LongName label. The collection notifies when
 * rows are added or removed, and the constructor sets every row property, including the color.
 */
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace ClockIn
{

    public class HrmChkAttRptItem
    {
        public HrmChkAttRptItem(
            string sChkDate, 
            string sClassName, 
            string sOnDutyTime,
            string sOffDutyTime, 
            string sChkState,
            Color sChkStateColor 
           )
        {
            ChkDate = sChkDate;
            ClassName = sClassName;
            OnDutyTime = sOnDutyTime;
            OffDutyTime = sOffDutyTime;
            ChkState = sChkState;
            ChkStateColor = sChkStateColor;
        }

        public string ChkDate { get; set; }
        public string ClassName { get; set; }
        public string OnDutyTime { get; set; }
        public string OffDutyTime { get; set; }
        public string ChkState { get; set; }
        public Color ChkStateColor { get; set; }
      }


    public class GroupedHrmChkAttRptItem : ObservableCollection<HrmChkAttRptItem>
    {
        public GroupedHrmChkAttRptItem(string sLongName)
        {
            LongName = sLongName;
        }
        public string LongName { get; set; }
    }
}
