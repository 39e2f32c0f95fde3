using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ClockIn
{
    /// <summary>
    /// One common address. Only IsMainAddr raises PropertyChanged, so the edit page's check box
    /// follows it when another row clears it.
    /// </summary>
    public class AddrClassRow : INotifyPropertyChanged
    {
        public string RowNo { get; set; }
        public string AddrName { get; set; }
        public string Addr { get; set; }
        public string BillNo { get; set; }

        bool bIsMainAddr;
        public bool IsMainAddr
        {
            get { return bIsMainAddr; }
            set
            {
                bIsMainAddr = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsMainAddr"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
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
