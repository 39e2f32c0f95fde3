/*
 * Pairs an address name with a MAC address string.
 */
namespace ClockIn
{
    public class GetWIFIMAC
    {
        public string AddrName { get; set; }
        public string MacAddr { get; set; }
    }
}
