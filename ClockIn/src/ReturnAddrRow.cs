/*
 * Holds an address row's number, name and text in public fields, with a flag for the main address.
 */
namespace ClockIn
{
    public class ReturnAddrRow
    {
        public string RowNo;
        public string AddrName;
        public string Addr;
        public bool IsMainAddr;
    }
}
