/*
 * Shows the user's commonly used addresses and any pending address change, and lets them start a
 * change or withdraw a pending one. The constructor builds the two reusable buttons and wires
 * their handlers once. Each OnAppearing, and each withdrawal, calls DoLayout, which fetches the
 * power list, queries address data with its first entry's OrgId and PersonId, and rebuilds the
 * whole Content. DoLayout records in iState whether addresses exist and whether a change bill is
 * pending, and stores in sBillNo and groupAddrClassRow the data that the Cancel and Change
 * handlers later send on. The Change handler therefore relies on DoLayout having filled
 * oTbPowerList first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Linq;

using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using ClockIn.Resx;
using ClockIn.Views;

namespace ClockIn
{
    /// <summary>
    /// Returning to this page from a pushed page such as AddrChangePage fires OnAppearing again,
    /// which reloads all address data from the server.
    /// </summary>
    public class ChangeAddr : BasePage
    {
        /// <summary>
        /// Login context passed to every FuncInterface call and to AddrChangePage; the instance
        /// created in the constructor is replaced by whatever ChangeClass returns.
        /// </summary>
        wbsLoginItem oLogin;
        /// <summary>
        /// Rows parsed from the power list; only the first entry's OrgId and PersonId are used,
        /// both for QueryData and for opening AddrChangePage.
        /// </summary>
        List<TbPowerList> oTbPowerList;
        /// <summary>
        /// Created once and reused across reloads: each DoLayout only toggles their visibility and
        /// places them into freshly built layouts.
        /// </summary>
        Button btnChange, btnCancel;

        //addr
        int iState = 0;
        /// <summary>
        /// Bill number of the pending change, sent to DeleteBill on cancel; it is set from the
        /// pending rows in DoLayout and otherwise keeps the value from an earlier load.
        /// </summary>
        string sBillNo = "";
        /// <summary>
        /// One group per current address row, keyed by RowNo and holding that single row; rebuilt
        /// only when QueryData returns current addresses, otherwise it keeps its earlier rows.
        /// </summary>
        ObservableCollection<GroupAddrClassRow> groupAddrClassRow;


        public ChangeAddr()
		{
            oLogin = new wbsLoginItem();
            groupAddrClassRow = new ObservableCollection<GroupAddrClassRow>();

            btnChange = new Button
            {
                Text = AppResources.Change,
                TextColor = Color.White,
                BackgroundColor = Color.FromHex("#007B8B"),
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };
            btnCancel = new Button
            {
                Text = AppResources.Cancel + AppResources.Change,
                TextColor = Color.White,
                BackgroundColor = Color.FromHex("#007B8B"),
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            Title = AppResources.ChangeAddr;

            // Replaces the login object created above with the one from ChangeClass before any
            // server call uses it.
            oLogin = ChangeClass();

            // Event handlers are attached once here; DoLayout only changes visibility and
            // placement, so repeated reloads never add handlers twice.
            BindContent();

        }


        /// <summary>
        /// Every appearance rebuilds the page from fresh server data rather than reusing the
        /// previous layout.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();


            DoLayout();
        }

        async void BindContent()
        {
            btnChange.Clicked += async (sender, e) =>
            {
                // Groups are built in main-address-first order for display, so they are resorted
                // by RowNo before editing; for example, rows 1, 2, 3 with row 2 as main are stored
                // as 2, 1, 3 and passed on as 1, 2, 3.
                groupAddrClassRow = new ObservableCollection<GroupAddrClassRow>(groupAddrClassRow.OrderBy(r => r.RowNo));
                var EditPage = new AddrChangePage(oLogin, oTbPowerList[0].OrgId, oTbPowerList[0].PersonId, groupAddrClassRow);
                await Navigation.PushAsync(EditPage);



            };
            btnCancel.Clicked += async (sender, e) =>
            {
                // Asks whether to cancel the change; only the Yes choice goes on to delete the
                // bill.
                if (await DisplayActionSheet("是否取消變更", null, null, AppResources.Yes, AppResources.No) == AppResources.Yes)
                {
                    // Runs DeleteBill for sBillNo on a worker thread so the UI stays responsive; a
                    // reply with "1" in the first slot carries a message in the second, as with
                    // QueryData.
                    object[] result = (object[])await Task.Run(() =>
                    {
                        object[] p1 = new object[]
                            {
                                sBillNo,
                            };

                        return DependencyService.Get<FuncInterface>().GetXmlData2(oLogin, "DeleteBill", p1, false, "X_hrmAddrChangeBill");
                    });


                    if (result[0].ToString() == "1")
                    {
                        await DisplayAlert(result[1].ToString(), null, "OK");
                    }

                    // Reloads after the attempt whether or not a message was shown, so the buttons
                    // and the pending section follow the server's current state.
                    DoLayout();
                }
            };
        }


        void DoLayout()
        {
            
            // Two tables: tv1 lists current addresses, tv2 the pending change, and tv2 is only
            // placed on screen in state 2.
            TableView tv1 = new TableView
            {
                BackgroundColor = Color.White,
                Intent = TableIntent.Form,
                Root = new TableRoot("Addr")
            };

            TableView tv2 = new TableView
            {
                BackgroundColor = Color.White,
                Intent = TableIntent.Form,
                Root = new TableRoot("Addr")
            };

            // Row height scales the large font size by 2.4 on iOS and 3 on Android, and is 0
            // elsewhere; for a large size of 20 this gives 48 and 60.
            tv1.RowHeight = (int)(Device.GetNamedSize(NamedSize.Large, typeof(Label)) * Device.OnPlatform(2.4, 3, 0));
            tv2.RowHeight = (int)(Device.GetNamedSize(NamedSize.Large, typeof(Label)) * Device.OnPlatform(2.4, 3, 0));

            object[] p1 = new object[]
                            {
                                "X_hrmAddrSet",1003,false
                            };

            // A synchronous call; its reply is checked for error text before it is treated as XML.
            string PowerList = DependencyService.Get<FuncInterface>().GetXmlData(oLogin, "GetPowerList_A", p1, false, "EipAppInfo");


            // The missing data-source message for X_hrmAddrSet leaves the page, matched in both
            // traditional and simplified Chinese; any other error text is shown and the page stops.
            if (PowerList.Contains("Error"))
            {
                if (PowerList.Contains("無法獲取'X_hrmAddrSet'的數據源模型") || PowerList.Contains("无法获取'X_hrmAddrSet'的数据源模型"))
                {
                    Navigation.PushModalAsync(new HomePage());
                    return;
                }
                DisplayAlert(AppResources.Warning, PowerList, AppResources.Confirm);
                return;
            }

            PowerList = BasePage.XmlForClass(PowerList, "TbPowerList", true, "tbPowerList");

            // When the XML yields nothing, oTbPowerList keeps its earlier value; with none yet
            // there is no OrgId and PersonId to query with.
            if (PowerList != string.Empty)
            {
                // Deserializes the XML as a List<TbPowerList>, replacing any earlier list.
                System.IO.TextReader r = new System.IO.StringReader(PowerList);
                System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(typeof(System.Collections.Generic.List<TbPowerList>));
                oTbPowerList = (List<TbPowerList>)x.Deserialize(r);
            }
            if (oTbPowerList == null || oTbPowerList.Count == 0)
            {
                DisplayAlert(AppResources.Warning, AppResources.NoData, AppResources.Confirm);
                return;
            }


            p1 = new object[]
                            {
                                oTbPowerList[0].OrgId, oTbPowerList[0].PersonId
                            };

            // QueryData replies with an object array: "1" in the first slot means a message in the
            // second; otherwise the third and fourth slots hold JSON for current addresses and for
            // the pending change, and either may be null.
            object[] result = (object[])DependencyService.Get<FuncInterface>().GetXmlData2(oLogin, "QueryData", p1, false, "X_hrmAddrChangeBill");

            if (result[0].ToString() == "1")
            {
                iState = 0;
                // The no-common-address message, in either script, becomes a section header in tv1
                // instead of an alert; iState stays 0, so neither button shows.
                if (  result[1].ToString()== "未建立常用地址設定"  ||  result[1].ToString() == "未建立常用地址设定")
                {
                    TableSection table_1 = new TableSection(result[1].ToString()) { TextColor = Color.Black };

                    tv1.Root.Add(table_1);

                }
                else
                {
                    DisplayAlert(result[1].ToString(), null, "OK");
                }
                
                
            }
            else
            {
                // Both JSON blocks are read in turn, so when both are present the second one sets
                // iState to 2 and the pending state decides the buttons and layout.
                iState = 0;
                if (result[2] != null)
                {
                    iState = 1;
                    AddrClassSource c = JsonConvert.DeserializeObject<AddrClassSource>(result[2].ToString());

                    TableSection table_1 = new TableSection { TextColor = Color.Black };

                    groupAddrClassRow = new ObservableCollection<GroupAddrClassRow>();

                    // Main addresses come first: OrderByDescending on a bool puts true before
                    // false, and the stable sort keeps server order within each group.
                    foreach (AddrClassRow re in c.rows.OrderByDescending(r => r.IsMainAddr).ToList())
                    {
                        groupAddrClassRow.Add(new GroupAddrClassRow(re.RowNo));
                        groupAddrClassRow.Last().Add(re);

                      

                        string AddrName = re.AddrName;
                        if (re.IsMainAddr)
                        {
                            // The star prefix marks the main address in the displayed name only;
                            // the row stored in the group keeps its own AddrName.
                            AddrName = "★主要★" + AddrName;
                        }

                        Label lbl1 = new Label
                        {
                            Text = AddrName,
                            FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                        };

                        Label lbl2 = new Label
                        {
                            Text = " " + re.Addr,
                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                            TextColor = Color.Gray
                        };

                        Grid grid = new Grid
                        {
                            RowDefinitions =
                            {
                                new RowDefinition { Height = GridLength.Auto},


                            },
                            ColumnDefinitions = {
                                new ColumnDefinition { Width = GridLength.Auto}
                            }


                        };
                        grid.Children.Add(lbl1, 0, 0);
                        grid.Children.Add(lbl2, 0, 1);
                        // Vertical padding is 2 on iOS, -1 on Android and 0 elsewhere, which pulls
                        // the two labels closer together on Android.
                        grid.Padding = new Thickness(0, Device.OnPlatform(2,-1,0), 0, Device.OnPlatform(2,-1,0));


                        table_1.Add(new ViewCell { View = new StackLayout { Children = { grid } } });
                    }

                 
               


                    tv1.Root.Add(table_1);
                }

                if (result[3] != null)
                {
                    iState = 2;
                    // The pending change is drawn the same way as the current addresses, but into
                    // tv2, and its rows are not added to groupAddrClassRow.
                    AddrClassSource c = JsonConvert.DeserializeObject<AddrClassSource>(result[3].ToString());

                    TableSection table_1 = new TableSection { TextColor = Color.Black };

                    foreach (AddrClassRow re in c.rows.OrderByDescending(r => r.IsMainAddr).ToList())
                    {
                        // Overwritten on each row, so sBillNo ends as the bill number of the last
                        // row in main-first order.
                        sBillNo = re.BillNo;

                        string AddrName = re.AddrName;
                        if (re.IsMainAddr)
                        {
                            AddrName = "★主要★" + AddrName;
                        }

                       

                        Label lbl1 = new Label
                        {
                            Text = AddrName,
                            FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                        };

                        Label lbl2 = new Label
                        {
                            Text = " " + re.Addr,
                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                            TextColor = Color.Gray
                        };

                        Grid grid = new Grid
                        {
                            ColumnDefinitions = {
                               new ColumnDefinition { Width = GridLength.Auto }
                            }


                        };
                        grid.Children.Add(lbl1, 0, 0);
                        grid.Children.Add(lbl2, 0, 1);
                        grid.Padding = new Thickness(0, 0, 0, 5);

                        table_1.Add(new ViewCell { View = new StackLayout { Children = { grid } } });
                    }



                    tv2.Root.Add(table_1);
                }
            }

            // Empty one-point labels on a grey background act as thin divider lines under the
            // section headings.
            Label lblColor1 = new Label { Text = "", FontSize = 1 };
            Label lblColor2 = new Label { Text = "", FontSize = 1 };

            StackLayout stackColor1 = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children = { lblColor1 },
                BackgroundColor = Color.FromHex("#7B7B7B"),
                Padding = new Thickness(0, 0, 0, Device.OnPlatform(1, -1, -1))
            };

            StackLayout stackColor2 = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children = { lblColor2 },
                BackgroundColor = Color.FromHex("#7B7B7B"),
                Padding = new Thickness(0, 0, 0, Device.OnPlatform(1, -1, -1))
            };

            if (iState == 0)
            {
                // 0 無 可變更
                btnChange.IsVisible = false;
                btnCancel.IsVisible = false;
            }else if( iState == 1)
            {
                // 1 有  可變更
                btnChange.IsVisible = true;
                btnCancel.IsVisible = false;
            }
            else if( iState == 2)
            {
                // 2 有  不可變更
                btnChange.IsVisible = false;
                btnCancel.IsVisible = true;
            }


            Label lblCommonlyUsedAddr = new Label
            {
                Text = AppResources.CommonlyUsedAddr,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
            };

            Label lblChanging = new Label
            {
                Text = AppResources.Changing,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
            };

            Label lblChangeInfo = new Label
            {
                Text = AppResources.ChangeInfo,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                TextColor = Color.Red
            };


            // Used only outside state 2; in state 2 btnCancel is placed in gridChange beside the
            // Changing label instead.
            StackLayout stackButton = new StackLayout
            {
                Children = { btnChange, btnCancel },
                Padding = new Thickness(20, Device.OnPlatform(20, 0, 0), 20, 0)
            };

            StackLayout layout = new StackLayout
            {
                Children = { lblCommonlyUsedAddr, stackColor1, tv1, stackButton },
                Padding = new Thickness(10, 0, 10, 10)
            };

            // In state 2 the layout is replaced: current addresses, a down arrow, the Changing
            // heading with the cancel button, then the pending addresses in tv2 and a red notice.
            if (iState == 2)
            {
                Image imgDown = new Image { Source = "down.png", WidthRequest = 55, Opacity = 1, };

                // The label takes four fifths of the row width and the cancel button one fifth.
                Grid gridChange = new Grid
                {
                    RowDefinitions =
                                    {
                                new RowDefinition { Height = GridLength.Auto },


                            },
                    ColumnDefinitions = {
                                new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) },
                                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                            }


                };
                gridChange.Children.Add(lblChanging, 0, 0);
                gridChange.Children.Add(btnCancel, 1, 0);

                layout = new StackLayout
                {
                    Children = { lblCommonlyUsedAddr, stackColor1, tv1, imgDown, gridChange, stackColor2, tv2, lblChangeInfo },
                    Padding = new Thickness(10, 0, 10, 10)
                };
            }

            // Assigning Content discards the previous tree, so each reload fully replaces what was
            // shown.
            Content = new StackLayout { BackgroundColor = Color.White, Children = { layout } };

        }

        
    }
}
