/*
 * Holds a named place whose longitude, latitude and range are kept as strings, so readers must
 * parse them.
 */
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ClockIn
{
    public class GetPlace
    {
        public string AddrName { get; set; }
        public string Longitude { get; set; }
        public string Latitude { get; set; }
        public string Range { get; set; }
    }
}
