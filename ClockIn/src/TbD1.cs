/*
 * Holds one key/value row; XmlSerializer maps sKey and sValue to elements of the same names when
 * reading lists.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Xml.Serialization;

namespace ClockIn
{
    public class TbD1   //轉換用
    {
        public string sKey { get; set; }
        public string sValue { get; set; }
    }

}
