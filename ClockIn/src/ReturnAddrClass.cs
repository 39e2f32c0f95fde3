/*
 * Pairs a name with a list of ReturnAddrRow entries in public fields.
 */
using System.Collections.Generic;

namespace ClockIn
{
    public class ReturnAddrClass
    {
        public string name;
        public List<ReturnAddrRow> rows;
    }
}
