/*
 * Holds an accessory's id, name and function internal id as plain strings kept in private backing
 * fields.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ClockIn
{
    public class AccessoryDetail
    {
        private string sAccessoryId;
        private string sAccessoryName;
        private string sFuncInternalId;

        public string AccessoryId { get { return sAccessoryId; } set { sAccessoryId = value; } }
        public string AccessoryName { get { return sAccessoryName; } set { sAccessoryName = value; } }
        public string FuncInternalId { get { return sFuncInternalId; } set { sFuncInternalId = value; } }

    }
}
