/*
 * Loads and shows the signed-in person's attendance records, newest first, grouped by year and
 * month, with a "More" footer for paging. Each appearance resets the paging state and calls the
 * loader on a background task. The loader looks up a permission row to build a SQL filter, queries
 * one more row than requested, and appends only the newest slice of rows to the shared grouped
 * collection. The footer button raises the request size and calls the same loader again. The
 * loader also removes the footer once no further rows exist.
 */
namespace ClockIn
{
    using Acr.UserDialogs;
    using global::ClockIn.Resx;
    using Newtonsoft.Json;
    using Xamarin.Essentials;
    using Xamarin.Forms;

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;

    using System.IO;

    public class AttendanceRecordPage : BasePage
    {
        /// <summary>
        /// The group currently being filled. It persists between loads, so a month that spans a
        /// page boundary keeps receiving rows in its existing group.
        /// </summary>
        GroupedHrmChkAttRptItem GroupedAttendanceItem;
        /// <summary>
        /// The most recent query result, up to iFetchCount + 1 rows. Its count decides whether the
        /// footer is shown.
        /// </summary>
        List<HrmChkAttRpt> oHrmChkAttRpt;

        wbsLoginItem oLogin = new wbsLoginItem();
        ObservableCollection<GroupedHrmChkAttRptItem> oGrouped = new ObservableCollection<GroupedHrmChkAttRptItem>();
        /// <summary>
        /// iFetchCount is the total number of rows requested so far and iStep the page size added
        /// by each "More" press.
        /// </summary>
        int iFetchCount;
        int iStep;
        ListView listView;
        public AttendanceRecordPage()
        {
           
            oLogin = ChangeClass();
        }


        protected override async void OnAppearing()
        {
            // When CheckNotLink returns true the method returns before base.OnAppearing, so the
            // current content stays as it was.
            if (CheckNotLink()) return;

            base.OnAppearing();

            this.Title = AppResources.AttendanceRecord;
            // Resets all paging state on every appearance. The empty group name never equals a
            // formatted "yyyy/MM" key, so the first row always opens a new group.
            GroupedAttendanceItem = new GroupedHrmChkAttRptItem("");
            oGrouped = new ObservableCollection<GroupedHrmChkAttRptItem>();
            DataTemplate TitleTemp = new DataTemplate(typeof(TitleViewCell));
            DataTemplate imageTemplate = new DataTemplate(typeof(AttendanceRecordItemCell));
            iFetchCount = 20;
            iStep = 20;
            UserDialogs.Instance.ShowLoading("Loading", MaskType.Black);
            try
            {
                // Runs the loader off the UI thread. The loader shows its own service-error alerts
                // through InvokeOnMainThreadAsync, and any exception that escapes is shown here.
                await Task.Run(() => GetlistViewData());
            }
            catch (Exception ex)
            {
                await DisplayAlert(AppResources.Warning, ex.Message, AppResources.Confirm);
            }
            // An empty collection, whether from no rows or from a failure, shows the "no data"
            // label instead of a list.
            if (oGrouped.Count > 0)
            {
                listView = new ListView
                {
                    ItemsSource = oGrouped,
                    ItemTemplate = imageTemplate,
                    IsGroupingEnabled = true,
                    GroupDisplayBinding = new Binding("LongName"),
                    GroupHeaderTemplate = TitleTemp,
                    BackgroundColor = Color.White,
                    SeparatorColor = Color.FromHex("#e2e2e2"),
                };
                listView.HasUnevenRows = true;

                Button FooterView  = new Button
                {
                    Text = AppResources.More,
                    TextColor = Color.FromHex("#00b082"),
                    BackgroundColor = Color.Transparent,
                    Command = new Command( async () => {

                        // The short delay yields to the UI loop so the loading overlay can appear
                        // before the loader, awaited on the UI thread here, makes its service
                        // calls.
                        UserDialogs.Instance.ShowLoading("Loading", MaskType.Black);
                        await Task.Delay(TimeSpan.FromMilliseconds(100));
                        // For example, 20 becomes 40, and the loader then appends rows 20 through
                        // 39.
                        iFetchCount += iStep;
                        await this.GetlistViewData();
                        UserDialogs.Instance.HideLoading();

                    })
                };
                // The footer appears only when more than iFetchCount rows came back.
                if (oHrmChkAttRpt.Count> iFetchCount )
                {
                    // The query requests iFetchCount + 1 rows, so a count above iFetchCount means
                    // at least one more row exists; 21 rows against 20 shows the footer.
                    this.listView.Footer = FooterView;
                }
                

                this.Content = listView;
            }
            else
            {
               Label NoDataLabel = new Label
                {
                    Text = AppResources.NoData,
                    TextColor = Color.Gray,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
                };
                this.Content = NoDataLabel;
            }
            UserDialogs.Instance.HideLoading();
   
        }


        /// <summary>
        /// Works in two stages: it fetches a permission row to build a SQL filter, then queries
        /// records under that filter. It formats only the rows in the newest page and groups
        /// consecutive rows by month. A service reply containing " Error! " stops that stage and
        /// shows the reply as an alert.
        /// </summary>
        private async Task GetlistViewData()
        {
            //Fetch DataBase
            string output = string.Empty;

            int ic;
            wbsLoginItem oLogin = ChangeClass();

            string AdvFilter = string.Empty;
                                               
            object[] objParam2 = new object[]
                {
                    "HrmChkAttRpt",
                    1003,
                    false
                };

            // The table name, the number and the flag are passed through unchanged to the
            // service's GetPowerList_A call.
            output = DependencyService.Get<FuncInterface>().GetXmlData(oLogin, "GetPowerList_A", objParam2, false, "EipAppInfo");

            if (output.Contains(" Error! "))
            {
                await Device.InvokeOnMainThreadAsync(() => DisplayAlert(AppResources.Warning, output, AppResources.Confirm));
            }
            else
            {
                // An empty result leaves AdvFilter empty, and the record query below still runs
                // without a filter.
                output = XmlForClass(output, "TbPowerList", true, "tbPowerList");

                if (output != string.Empty)
                {
                    TextReader reader = new StringReader(output);
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<TbPowerList>));
                    List<TbPowerList> oPowerList = (List<TbPowerList>)serializer.Deserialize(reader);
                    // Version "228" filters on A.CompanyId. Other versions filter on A.FOrgId,
                    // with an empty CompanyId replaced by FOrgId first.
                    if (Parameter.Version == "228")
                    {
                        // Quotes inside each value are doubled so the value stays within its SQL
                        // string literal.
                        AdvFilter = " A.CompanyId = '" + EscapeSqlValue(oPowerList[0].CompanyId) + "' and A.PersonId = '" + EscapeSqlValue(oPowerList[0].PersonId) + "' ";
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(oPowerList[0].CompanyId))
                        {
                            oPowerList[0].CompanyId = oPowerList[0].FOrgId;
                        }
                        AdvFilter = "A.FOrgId = '" + EscapeSqlValue(oPowerList[0].CompanyId) + "' and A.PersonId = '" + EscapeSqlValue(oPowerList[0].PersonId) + "' ";
                    }

                    //非同权且有SQLStr条件限制的情况下，增加查询条件
                    if (oPowerList[0].CondString != string.Empty && oPowerList[0].CondString != "")
                    {
                        // CondString is wrapped in parentheses so any OR inside it cannot escape
                        // the preceding AND conditions.
                        AdvFilter = AdvFilter + " and ( " + oPowerList[0].CondString + ") ";
                    }
                }

                // Asking for iFetchCount + 1 rows, newest first, lets the extra row signal that
                // another page exists without displaying it.
                output = DependencyService.Get<FuncInterface>().GetQueryData(oLogin, "HrmChkAttRpt", AdvFilter, "A.ChkDate desc", iFetchCount + 1);

                if (output.Contains(" Error! "))
                {
                    await Device.InvokeOnMainThreadAsync(() => DisplayAlert(AppResources.Warning, output, AppResources.Confirm));
                }
                else
                {
                    output = XmlForClass(output, "HrmChkAttRpt", true, "Master");

                    if (output != string.Empty)
                    {
                        TextReader reader = new StringReader(output);
                        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<HrmChkAttRpt>));
                        oHrmChkAttRpt = (List<HrmChkAttRpt>)serializer.Deserialize(reader);

                        int iMaxCount = oHrmChkAttRpt.Count;
                        // Caps the loop at iFetchCount so the extra probe row is never shown.
                        if (oHrmChkAttRpt.Count > iFetchCount) iMaxCount = iFetchCount;

                        // Starting at iFetchCount - iStep processes only the newly requested page.
                        // With iFetchCount at 40 and 33 rows returned, rows 20 through 32 are
                        // added.
                        for (ic = iFetchCount - iStep; ic < iMaxCount; ic++)
                        {
                            string GroupedDate = oHrmChkAttRpt[ic].ChkDate;
                            // ChkDate is read as yyyyMMdd, so "12345678" yields the group key
                            // "1234/56" and the row date "1234/56/78".
                            GroupedDate = GroupedDate.Substring(0, 4) + "/" + GroupedDate.Substring(4, 2);
                            string ChkDate = oHrmChkAttRpt[ic].ChkDate;
                            ChkDate = ChkDate.Substring(0, 4) + "/" + ChkDate.Substring(4, 2) + "/" + ChkDate.Substring(6, 2);
                            string OnDutyTime = string.Empty;
                            // "-1" marks a missing time and leaves the text after the label prefix
                            // empty. Otherwise "83005" is padded to "083005" and shown as
                            // "08:30:05".
                            if (oHrmChkAttRpt[ic].OnDutyTime != "-1")
                            {
                                OnDutyTime = oHrmChkAttRpt[ic].OnDutyTime.PadLeft(6, '0');
                                OnDutyTime = OnDutyTime.Substring(0, 2) + ":" + OnDutyTime.Substring(2, 2) + ":" + OnDutyTime.Substring(4, 2);
                            } else { OnDutyTime = ""; }
                            string OffDutyTime = string.Empty;
                            if (oHrmChkAttRpt[ic].OffDutyTime != "-1")
                            {
                                OffDutyTime = oHrmChkAttRpt[ic].OffDutyTime.PadLeft(6, '0');
                                OffDutyTime = OffDutyTime.Substring(0, 2) + ":" + OffDutyTime.Substring(2, 2) + ":" + OffDutyTime.Substring(4, 2);
                            } else { OffDutyTime = ""; }

                            // Element 0 is the state text and element 1 a hex colour string.
                            // Convert.ToInt32 throws on a non-numeric ChkState.
                            string[] ChkStateSet = GetCheckStateSetting(Convert.ToInt32(oHrmChkAttRpt[ic].ChkState));

                            // Rows arrive in descending date order, so a change of month key
                            // starts a new group. That group is appended to oGrouped; same-month
                            // rows join the current group.
                            if (GroupedAttendanceItem.LongName != GroupedDate)
                            {
                                GroupedAttendanceItem = new GroupedHrmChkAttRptItem(GroupedDate);
                                GroupedAttendanceItem.Add(new HrmChkAttRptItem(ChkDate,
                                    AppResources.Shift + oHrmChkAttRpt[ic].ClassName,
                                    AppResources.OnDutyTime + OnDutyTime,
                                    AppResources.OffDutyTime + OffDutyTime,
                                    ChkStateSet[0], Color.FromHex(ChkStateSet[1])));
                                oGrouped.Add(GroupedAttendanceItem);
                            }
                            else
                            {
                                GroupedAttendanceItem.Add(new HrmChkAttRptItem(ChkDate,
                                    AppResources.Shift + oHrmChkAttRpt[ic].ClassName,
                                    AppResources.OnDutyTime + OnDutyTime,
                                    AppResources.OffDutyTime + OffDutyTime,
                                    ChkStateSet[0], Color.FromHex(ChkStateSet[1])));
                            }
                        }
                    }
                }


                // Applies after a "More" load: once the result holds no probe row, the footer is
                // removed. On the first load listView is still null and the footer is decided in
                // OnAppearing.
                if (oGrouped.Count > 0 && this.listView != null)
                {
                    if (oHrmChkAttRpt.Count <= iFetchCount)
                    {
                        this.listView.Footer = null;
                    }
                }
            }
        }

        private static string EscapeSqlValue(string value)
        {
            // A null value passes through as null because of the null-conditional operator.
            return value?.Replace("'", "''");
        }
    }
}
