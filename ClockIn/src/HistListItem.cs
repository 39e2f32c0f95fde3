/*
 * Defines a history entry (photo flag, accessory id, file name, date, time and spot) and a group
 * type. The group is an ObservableCollection of entries with a LongName label. Adding or removing
 * entries raises change notifications, but changing LongName raises none.
 */
using System.Collections.ObjectModel;

namespace ClockIn
{

    public class HistListItem
    {
        public HistListItem(
            bool bIsPhoto,
            string sAccessoryID,
            string sFileName,
            string sDate,
            string sTime,
            string sSpot
           )
        {
            IsPhoto = bIsPhoto;
            AccessoryID = sAccessoryID;
            FileName = sFileName;
            Date = sDate;
            Time = sTime;
            Spot = sSpot;
        }

        public bool IsPhoto { get; set; }
        public string AccessoryID { get; set; }
        public string FileName { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
        public string Spot { get; set; }
    }
    public class GroupedHistListItem : ObservableCollection<HistListItem>
    {
        public GroupedHistListItem(string sLongName)
        {
            LongName = sLongName;
        }
        public string LongName { get; set; }
    }
}
