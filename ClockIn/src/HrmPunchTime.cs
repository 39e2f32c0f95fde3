/*
 * Holds one punch record. Date, time, coordinates, id and address are strings, while Accessorys is
 * an integer.
 */
namespace ClockIn
{


    public class HrmPunchTime
    {
        public string ClockDate { get; set; }
        public string ClockTime { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string InternalId { get; set; }
        public string Addr { get; set; }
        public int Accessorys { get; set; }
    }
}
