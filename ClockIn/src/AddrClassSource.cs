/*
 * Pairs a name with a list of AddrClassRow entries in public fields.
 */
using System.Collections.Generic;

namespace ClockIn
{
    public class AddrClassSource
    {
        public string name;
        public List<AddrClassRow> rows;
    }
}
