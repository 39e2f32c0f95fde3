/*
 * Holds a clock-in record made of an internal id plus a date and a time stored as integers.
 */
using Newtonsoft.Json;
using Xamarin.Forms;

namespace ClockIn
{
	public class ClockInResault
	{
		public ClockInResault(string sInternalID,int iDate, int iTime)
		{
			InternalID = sInternalID;
			Date = iDate;
			Time = iTime;
		}
		public string InternalID { get; set; }
		public int Date { get; set; }
		public int Time { get; set; }
	}
}
