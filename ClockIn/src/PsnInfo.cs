/*
 * Holds a person's department, id, name, class date, work attribute and class type name as
 * strings.
 */
using System.Xml.Serialization;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace ClockIn
{
    public class PsnInfo
    {
        public string DeptName { get; set; }
        public string PersonId { get; set; }
        public string PersonName { get; set; }
        public string ClassDate { get; set; }
        public string WorkAttr { get; set; }
        public string ClassTypeName { get; set; }
    }
}
