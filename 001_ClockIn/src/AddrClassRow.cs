using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ClockIn
{
    /// <summary>
    /// One common address. Every change is raised, so the edit page's check box follows
    /// IsMainAddr when another row clears it.
    /// </summary>
    public class AddrClassRow : INotifyPropertyChanged
    {
        string rowNo, addrName, addr, billNo;
        bool isMainAddr;

        public string RowNo { get { return rowNo; } set { rowNo = value; OnPropertyChanged(); } }
        public string AddrName { get { return addrName; } set { addrName = value; OnPropertyChanged(); } }
        public string Addr { get { return addr; } set { addr = value; OnPropertyChanged(); } }
        public bool IsMainAddr { get { return isMainAddr; } set { isMainAddr = value; OnPropertyChanged(); } }
        public string BillNo { get { return billNo; } set { billNo = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName] string sName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(sName));
        }
    }

    /// <summary>
    /// The rows of one address under a header that shows its RowNo.
    /// </summary>
    public class GroupAddrClassRow : ObservableCollection<AddrClassRow>
    {
        public GroupAddrClassRow(string sRowNo)
        {
            RowNo = sRowNo;
        }
        public string RowNo { get; set; }
    }
}
