using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using ClockIn.Resx;
namespace ClockIn
{
    public class ClockInWIFI : BasePage
    {
        Button btnClockInOn = new Button
        {
            Text = AppResources.OnDuty,
            BackgroundColor = Color.FromHex("007B8B"),
            TextColor = Color.White
        };
        Button btnClockInOff = new Button
        {
            Text = AppResources.OffDuty,
            BackgroundColor = Color.FromHex("007B8B"),
            TextColor = Color.White
        };

        Button btnGetWIFI = new Button
        {
            Text = "重取",
            BackgroundColor = Color.FromHex("007B8B"),
            TextColor = Color.White
        };


        /// <summary>
        /// iLimitType is 0 until the server rule is fetched. With 0, no punch is allowed.
        /// </summary>
        int iLimitType = 0;
        wbsLoginItem oLogin = new wbsLoginItem();

        Position MainPostition;
        Int64 lInternalId = -1;

        private Label lblWifiStatus;
        List<TbD1> oTbD2;
        int iFetchCount = 100;
        int iStep = 100;
        ListView listView;

        string ssid;

        string bssid;
        /// <summary>
        /// Every time the page appears, it reloads the history when none is cached or the cached
        /// day is not today. Otherwise it rebinds the cached groups without any network call.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            LoginItem.DefPage = "ClockInWIFI";
            sCurrentPage = "ClockInWIFI";
            listView.BackgroundColor = Color.White;
            try
            {
                if (cytemexClockRec == null || (sClockDate != DateTime.Now.Date.ToString("yyyyMMdd")))
                    await GetlistViewData();
                else
                {
                    if (oGrouped.Count > 0)
                    {
                        listView.IsRefreshing = true;
                        listView.ItemsSource = oGrouped;
                        listView.IsRefreshing = false;
                    }

                }

                // When the server API version is newer than the version this page accepts, both
                // punch buttons are disabled and the WiFi check is skipped. The one exempted
                // iReSerVer value is allowed through.
                if (iServerVer > iReSerVer && iReSerVer != 20191122)
                {
                    btnClockInOn.IsEnabled = false;
                    btnClockInOff.IsEnabled = false;
                    await DisplayAlert(AppResources.Warning, AppResources.CheckVerWIFI, AppResources.Confirm);//api版本有更新，需至服務台申請權限
                    return;
                }


                // Problems reading the WiFi must not block the page, so they are swallowed here.
                // GetWiFiStatus already shows "not connected" for them.
                try
                {
                    GetWiFiStatus();
                }
                catch
                {
                }
            }
            catch (Exception Ex)
            {
                await DisplayAlert(AppResources.Warning, Ex.Message, AppResources.Confirm);
            }


        }
        /// <summary>
        /// listView is created in Dolayout during construction. OnAppearing depends on this,
        /// because it sets listView properties without a null check.
        /// </summary>
        public ClockInWIFI()
        {
            Title = AppResources.ClockInPage;
            oLogin = ChangeClass();
            BindContent();
        }
        async void BindContent()
        {
            btnClockInOn.Clicked += async (sender, e) =>
            {
                await WIFIClockIn(0);//0 上班
            };


            btnClockInOff.Clicked += async (sender, e) =>
            {
                await WIFIClockIn(1);//1 下班
            };

            btnGetWIFI.Clicked += async (sender, e) =>
            {
                GetWiFiStatus();
                // After a manual refresh, a "Null" MAC means the WiFi could not be read. On this
                // path the location permission (precise) and the WiFi connection are the causes to
                // check.
                if(ClockIn.wifiMac == "Null")
                {
                    await DisplayAlert("無法取得WIFI，請檢查位置權限是否開啟(需精準定位)及WIFI是否已連接", null, "OK");
                    return;
                }
                
            };
            Dolayout();
        }




        /// <summary>
        /// Clock-in flow. Save the login settings, read the current WiFi, ask the server which WiFi
        /// rule applies, check the BSSID against that rule, and then punch. iDuty is 0 for on duty
        /// and 1 for off duty, and it is passed through unchanged to DoAutoPunchWIFI.
        /// </summary>
        private async Task WIFIClockIn(int iDuty = 0)
        {
            oLogin.DefPage = "ClockInWIFI";
            await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);//重新寫入登入設定

            // The WiFi is read again just before punching, so a network change since the page
            // appeared is caught and the stale label value is not used.
            GetWiFiStatus();
            if (ClockIn.wifiMac == "Null")
            {
                await DisplayAlert("無法取得WIFI，請檢查位置權限是否開啟(需精準定位)及WIFI是否已連接", null, "OK");
                return;
            }

            try
            {
                object resultWIFI = await Task.Run(() => DependencyService.Get<FuncInterface>().GetXmlData2(oLogin, "GetWIFIMAC", new object[] { }, false, "hrmPunchTime"));
                Object[] qo = (Object[])resultWIFI;

                // The server rule code in qo[0]: 0 disables both buttons for this page instance, 1
                // allows any network, 2 is an error, and 3 sends in qo[1] an XML list of allowed
                // MAC addresses.
                switch ((int)qo[0])
                {
                    case 0:
                        btnClockInOn.IsEnabled = false;
                        btnClockInOff.IsEnabled = false;
                        await DisplayAlert(AppResources.Warning, AppResources.GetPlaceErr, "OK");
                        return;
                    case 1:
                        iLimitType = 1;
                        break;
                    case 2:
                        await DisplayAlert(AppResources.Warning, AppResources.WIFIErr, "OK");
                        return;
                    case 3:
                        StringReader oSR = new StringReader(XmlForClass(Convert.ToString(qo[1]), "GetWIFIMAC", true, "GetWIFIMAC"));

                        XmlSerializer serializer = new XmlSerializer(typeof(List<GetWIFIMAC>));
                        oGetWIFIMAC = (List<GetWIFIMAC>)serializer.Deserialize(oSR);

                        iLimitType = 3;
                        break;
                    // An unknown code leaves iLimitType as it was. Because iLimitType is a field,
                    // the rule from an earlier tap on this page still applies.
                    default:
                        break;
                }




            }
            catch (Exception Ex)
            {
                await DisplayAlert(AppResources.Warning, Ex.Message, "OK");
                return;
            }


            bool canClockIn = false;
            string ssidInfo = "";
            //WiFi藍芽限制
            if (iLimitType == 1)//不設置限制
            {
                canClockIn = true;
            }
            else if (iLimitType == 3)
            {
                // The comparison ignores case, so a server list in lower case still matches the
                // upper-cased BSSID. An empty list never permits a punch.
                foreach (var item in oGetWIFIMAC)
                {
                    if (item.MacAddr.ToUpper() == bssid.ToUpper())
                    {
                        canClockIn = true;
                    }
                }
            }

            if (canClockIn)
            {
                ssidInfo = ssid + " " + bssid.ToUpper();
                // The BSSID is sent upper-cased, and the SSID plus BSSID text is sent as the
                // location description.
                object[] oPunchPara = new object[] { bssid.ToUpper(), ssidInfo, true, iDuty };

                object result = DependencyService.Get<FuncInterface>().GetXmlData2(oLogin, "DoAutoPunchWIFI", oPunchPara, true, "hrmPunchOnLine");
                // A string result means the call itself failed. A socket error text is shown as a
                // system error, and anything else is shown as a generic punch failure.
                if (result is string)
                {
                    if (((string)result).Contains("System.Net.Sockets"))
                        await DisplayAlert(AppResources.Warning, AppResources.SystemError, "OK");
                    else
                        await DisplayAlert(AppResources.Warning, AppResources.CannotClock, "OK");//簽到失敗,請確認email或設定是否正確
                    return;
                }

                Object[] qo = (Object[])result;
                // The reply's length decides its meaning: 1 is a server error message, 4 is an
                // abnormal record that needs a reason, and any other length is a success of the
                // form (id, yyyyMMdd date, time).
                if (qo.Length == 1)
                {
                    await DisplayAlert(AppResources.Warning, qo[0].ToString(), "OK");//顯示簽到錯誤訊息
                    return;
                }
                else if (qo.Length == 4)//記錄有誤，請教異常原因或填入特殊事件
                {
                    Reason.sTbD1 = qo[1].ToString();
                    Reason.sTbD2 = qo[2].ToString();
                    Reason.sAddr = ssidInfo;
                    // Latitude and longitude are left blank because this punch is placed by WiFi.
                    // The address field carries the SSID and BSSID instead.
                    Reason.sLatitude = "";
                    Reason.sLongitude = "";

                    var AbRes = new AbnormalReasonPage();
                    // The loading overlay is hidden before navigating so that it does not cover
                    // the reason page.
                    UserDialogs.Instance.HideLoading();//等待訊息顯示框隱藏
                    await Navigation.PushAsync(AbRes);
                }
                else
                {
                    object sInternalId = qo[0];
                    object sClockDate = qo[1];
                    object sClockTime = qo[2];
                    // The date yyyyMMdd becomes yyyy-MM-dd, for example 20240105 becomes
                    // "2024-01-05". The time is left-padded to six digits because leading zeros
                    // may be dropped, so 93005 becomes "093005" and then "09:30:05".
                    string sDateTime = (sClockDate).ToString().Substring(0, 4) + "-" + (sClockDate).ToString().Substring(4, 2) + "-" + (sClockDate).ToString().Substring(6, 2);
                    sDateTime = sDateTime + "  " + (sClockTime).ToString().PadLeft(6, '0').Substring(0, 2) + ":" + (sClockTime).ToString().PadLeft(6, '0').Substring(2, 2) + ":" + (sClockTime).ToString().PadLeft(6, '0').Substring(4, 2);

                    lInternalId = Convert.ToInt64(sInternalId);
                    // The history list is reloaded before the success alert, so the new record is
                    // already visible when the alert closes.
                    await GetlistViewData();
                    await DisplayAlert(AppResources.ClockInSuccess, sDateTime, "OK");//打卡成功
                }
            }
            else
            {
                await DisplayAlert(AppResources.Warning, AppResources.WIFINoPair, "OK");
            }


        }

        /// <summary>
        /// Builds the page from the profile data. oPsnInfo must have at least one entry, and its
        /// ClassDate must have at least eight digits in the form yyyyMMdd.
        /// </summary>
        private void Dolayout()
        {
            var dot = new Label { Text = "", FontSize = 1 };
            var logoLayout = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, Device.OnPlatform(1, -1, -1)),
                Orientation = StackOrientation.Horizontal,
                Children = {
                    dot,
                },
                BackgroundColor = Color.FromHex("#7B7B7B"),
            };

            var image = new Image { Source = ImageSource.FromFile("NoPersonImg.png"), WidthRequest = 80, HeightRequest = 80 };

            // The photo is loaded from the server's upload folder only when a picture name is
            // known. Otherwise the default image stays.
            if (sPerPic != string.Empty)
            {
                image.Source = ImageSource.FromUri(new Uri(this.oLogin.Url + "/Upload/comGroupPerson/" + sPerPic));
            }

            var labelDepartment = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), VerticalTextAlignment = TextAlignment.Start, TextColor = Color.Black, Text = AppResources.Department, LineBreakMode = LineBreakMode.WordWrap };
            var labelName = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), VerticalTextAlignment = TextAlignment.Start, TextColor = Color.Black, Text = AppResources.Name, LineBreakMode = LineBreakMode.WordWrap };
            var labelAttr = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), VerticalTextAlignment = TextAlignment.Start, TextColor = Color.Black, Text = AppResources.ID, LineBreakMode = LineBreakMode.WordWrap };
            var labelDate = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), VerticalTextAlignment = TextAlignment.Start, TextColor = Color.Black, Text = AppResources.Date, LineBreakMode = LineBreakMode.WordWrap };
            var labelShift = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), VerticalTextAlignment = TextAlignment.Start, TextColor = Color.Black, Text = AppResources.Shift, LineBreakMode = LineBreakMode.WordWrap };
            var labelType = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), VerticalTextAlignment = TextAlignment.Start, TextColor = Color.Black, Text = AppResources.WorkType, LineBreakMode = LineBreakMode.WordWrap };

            var wifititlelabel = new Image
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit,
                Source = "wifititle.png"
            };
            // The status label starts with just "WiFi：". GetWiFiStatus later replaces it with the
            // SSID and MAC, or with the not-connected text.
            lblWifiStatus = LabelFormat(lblWifiStatus, NamedSize.Large, 1, "WiFi：", "075587", "");
            lblWifiStatus.VerticalOptions = LayoutOptions.End;
            lblWifiStatus.HorizontalTextAlignment = TextAlignment.End;

            btnGetWIFI.VerticalOptions = LayoutOptions.End;
            btnGetWIFI.HorizontalOptions = LayoutOptions.Start;
            btnGetWIFI.CornerRadius = 25;
            btnGetWIFI.Padding = 10;
            btnGetWIFI.Margin = 10;

            // The title image and the status label share cell (0,0), so the label is drawn on top
            // of the image.
            var titleAccessGrid = new Grid
            {
                BackgroundColor = Color.FromHex("F5F5F5"),
                Padding = 0,
                Children = {
                    { wifititlelabel, 0, 0 },
                    { lblWifiStatus, 0, 0}
                }
            };

            labelAttr.Text += oPsnInfo[0].PersonId.ToString();
            labelName.Text += oPsnInfo[0].PersonName.ToString();
            labelShift.Text += oPsnInfo[0].ClassTypeName.ToString();
            labelType.Text += oPsnInfo[0].WorkAttr.ToString();
            labelDate.Text += oPsnInfo[0].ClassDate.ToString().Substring(0, 4) + "/" + oPsnInfo[0].ClassDate.ToString().Substring(4, 2) + "/" + oPsnInfo[0].ClassDate.ToString().Substring(6, 2);
            labelDepartment.Text += oPsnInfo[0].DeptName.ToString();

            // The shift date is saved in ClockIn.tmpDate so that it can be read outside this page.
            ClockIn.tmpDate = oPsnInfo[0].ClassDate;

            var itemTemplate = new DataTemplate(typeof(ClockInPageCell));
            var headerTemplate = new DataTemplate(typeof(TitleViewCell));

            listView = new ListView
            {
                BackgroundColor = Color.White,
                ItemsSource = oGrouped,
                ItemTemplate = itemTemplate,
                IsGroupingEnabled = true,
                GroupDisplayBinding = new Binding("LongName"),
                GroupHeaderTemplate = headerTemplate,
                SeparatorColor = Color.FromHex("#e2e2e2"),
            };
            // Uneven rows are turned on so that wrapped address text is not clipped.
            listView.HasUnevenRows = true;

            var resLayout = new Grid
            {
                Padding = new Thickness(0, 0, 0, 0),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                },
                Children =
                {
                    { labelDepartment, 0, 0 },
                    { labelName, 0, 1 },
                    { labelAttr, 0, 2 },


                    { labelDate,1, 0},
                    { labelShift,1, 1},
                    { labelType,1, 2},

                },
            };

            var topLayout = new Grid
            {
                Padding = new Thickness(0, 5, 0, 0),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 80},
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                },
                Children =
                {
                    { image,0, 0 },
                    { resLayout, 1, 0 },
                }
            };


            var defStartFinishGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                },
                Children =
                {
                    { btnClockInOn, 0, 0 },
                    { btnClockInOff, 1, 0 },
                }
            };
            var defStartFinishLayout = new StackLayout { Padding = new Thickness(20, 0, 20, 0), Children = { defStartFinishGrid } };

            var resultGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = 300},
                },
                Children =
                {
                    { topLayout, 0, 0 }, // Grid Layout is zero-based
                    { logoLayout, 0,1},
                    { defStartFinishLayout, 0, 2},
                    { titleAccessGrid, 0,3}
                }
            };

            var infoLayout = new StackLayout
            {
                Padding = new Thickness(20, 0, 20, 0),
            };

            if (listView != null)
            {
                var listViewLayout = new StackLayout
                {
                    Padding = new Thickness(20, 0, 20, 0),
                    Children = {
                    listView,
                }
                };

                infoLayout = listViewLayout;
            }

            Content = new StackLayout
            {
                BackgroundColor = Color.White,
                Children = {
                    resultGrid,
                    infoLayout,
                }
            };
        }

        /// <summary>
        /// The passed label is ignored and a new one is always returned, so callers must assign the
        /// result. dFontSize multiplies the named size; 1 keeps it unchanged. An empty colour
        /// argument leaves that colour at its default.
        /// </summary>
        public Label LabelFormat(Label oLabelControl, NamedSize namedSize, double dFontSize, String sLabelText, String sFontColorHex = "", String sBackGroundColor = "")
        {
            oLabelControl = new Label();
            oLabelControl.FontSize = Device.GetNamedSize(namedSize, typeof(Label)) * dFontSize;
            oLabelControl.Text = sLabelText;
            oLabelControl.VerticalTextAlignment = TextAlignment.Center;

            if (!String.IsNullOrEmpty(sBackGroundColor))
                oLabelControl.BackgroundColor = Color.FromHex(sBackGroundColor);
            if (!String.IsNullOrEmpty(sFontColorHex))
                oLabelControl.TextColor = Color.FromHex(sFontColorHex);


            return oLabelControl;
        }


        /// <summary>
        /// Reads the current connection from the platform service as "ssid,bssid" and stores a
        /// normalized BSSID. The literal "Null" in ClockIn.wifiMac is the marker that callers check
        /// for "no usable WiFi", so every failure path here must set it.
        /// </summary>
        private void GetWiFiStatus()
        {
            try
            {
                string wifi = DependencyService.Get<FuncInterface>().GetSSID();
                if (wifi == "Null" || wifi.Contains("unknown"))
                {
                    lblWifiStatus.Text = AppResources.NoLink;
                    ClockIn.wifiMac = "Null";
                }
                else
                {
                    string[] res = wifi.Split(',');

                    // The SSID may arrive wrapped in double quotes, so they are trimmed before
                    // display.
                    ssid = res[0].Trim('\"');
                    bssid = res[1];

                    String newMac = String.Empty;
                    // Each octet is padded to two characters so the BSSID matches the server's
                    // list. For example "a:0:1c::2:3" becomes "0a:00:1c:00:02:03": an empty octet
                    // becomes "00" and a one-character octet gets a leading zero.
                    String[] bssids = bssid.Split(':');
                    foreach (String str in bssids)
                    {
                        var tempStr = str;
                        if (str.Length == 0)
                        {
                            tempStr = "00";
                        }
                        else if (str.Length == 1)
                        {
                            tempStr = "0" + tempStr;
                        }
                        if (newMac == string.Empty)
                            newMac = tempStr;
                        else
                            newMac = newMac + ":" + tempStr;
                    }

                    lblWifiStatus.Text = ssid + "\r\n MAC：" + newMac;
                    ClockIn.wifiMac = newMac;
                    // bssid is overwritten with the padded form, so the MAC comparison and the
                    // punch request both use the normalized value rather than the raw platform
                    // string.
                    bssid = newMac;
                }
            }
            catch
            {

                lblWifiStatus.Text = AppResources.NoLink;
                ClockIn.wifiMac = "Null";
            }
        }

        /// <summary>
        /// Loads the attendance history into oGrouped. On the first load of a new day, it also
        /// checks the login session, and any failure in that check replaces the app's MainPage with
        /// the login page.
        /// </summary>
        private async Task GetlistViewData()
        {
            Exception oError = null;
            UserDialogs.Instance.ShowLoading("Loading", Acr.UserDialogs.MaskType.Black);
            await Task.Delay(500);
            try
            {
                #region region 檢查連線有效性
                // The session is checked at most once per day, driven by sClockDate no longer
                // matching today's date.
                if (sClockDate != DateTime.Now.Date.ToString("yyyyMMdd"))
                {
                    int iDoType = 0;
                    try
                    {
                        // The login check races a 30 second delay. If the delay wins, the shared
                        // token is cancelled and a timeout is reported.
                        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
                        // The token source is shared through ClockIn. A cancelled one is disposed
                        // and replaced so that the next check does not start out already
                        // cancelled.
                        if (ClockIn.cancellationTokenSource == null)
                        {
                            ClockIn.cancellationTokenSource = new System.Threading.CancellationTokenSource();
                        }
                        else if (ClockIn.cancellationTokenSource.IsCancellationRequested)
                        {
                            ClockIn.cancellationTokenSource.Dispose();
                            ClockIn.cancellationTokenSource = new System.Threading.CancellationTokenSource();
                        }

                        var connectionTask = CheckLogin(ClockIn.cancellationTokenSource.Token);
                        var completedTask = await Task.WhenAny(connectionTask, timeoutTask);

                        if (completedTask == timeoutTask)
                        {
                            ClockIn.cancellationTokenSource.Cancel();
                            throw new TimeoutException();
                        }

                        var checkLoginRes = await connectionTask;
                        // Element 3 of the result being true means record initialization is
                        // already in progress. In that case the parameter re-fetch is skipped to
                        // avoid fetching twice.
                        if (!Convert.ToBoolean(checkLoginRes[3]))//確保記錄初始化期間，不重覆取數
                        {
                            if (Convert.ToBoolean(checkLoginRes[0]))
                            {
                                var getParamRes = await GetParam();
                                if (!Convert.ToBoolean(getParamRes[0]))
                                {
                                    UserDialogs.Instance.HideLoading();
                                    ClockIn.CurrClockIn.MainPage = new NavigationPage(new LoginPage(2)) { BarBackgroundColor = Color.FromHex("007B8B") };
                                    await ClockIn.CurrClockIn.MainPage.DisplayAlert(AppResources.Warning, Convert.ToString(getParamRes[1]), AppResources.Confirm);//伺服器連線異常
                                    return;
                                }
                            }
                            else
                            {
                                UserDialogs.Instance.HideLoading();
                                ClockIn.CurrClockIn.MainPage = new NavigationPage(new LoginPage(2)) { BarBackgroundColor = Color.FromHex("007B8B") };
                                await ClockIn.CurrClockIn.MainPage.DisplayAlert(AppResources.Warning, "嘗試重新登入失敗", AppResources.Confirm);
                                return;
                            }
                        }
                    }
                    catch (TimeoutException ex)
                    {
                        oError = ex;
                        iDoType = 1;
                    }
                    catch (Exception ex)
                    {
                        oError = ex;
                        iDoType = 2;
                    }
                    // Errors are first recorded in the catch blocks and then handled here. Each
                    // error returns the user to the login page with a message.
                    switch (iDoType)
                    {
                        case 1:
                            UserDialogs.Instance.HideLoading();
                            ClockIn.CurrClockIn.MainPage = new NavigationPage(new LoginPage(2)) { BarBackgroundColor = Color.FromHex("007B8B") };
                            await ClockIn.CurrClockIn.MainPage.DisplayAlert(AppResources.Warning, AppResources.Err_Connection2 + "\r\n如有切換網路請重啟APP", AppResources.Confirm);//連線api逾時
                            return;
                        case 2:
                            Exception ex = oError;
                            UserDialogs.Instance.HideLoading();
                            ClockIn.CurrClockIn.MainPage = new NavigationPage(new LoginPage(2)) { BarBackgroundColor = Color.FromHex("007B8B") };
                            await ClockIn.CurrClockIn.MainPage.DisplayAlert(AppResources.Warning, ex.Message, AppResources.Confirm);
                            return;
                        default:
                            break;
                    }
                    oError = null;
                }
                #endregion
                int iDoError = 0;
                try
                {
                    // Per the call's own note, the records are read through the API and skipped if
                    // they were already read. The loop below starts at iFetchCount - iStep, which
                    // is 0 with the defaults of 100 and 100.
                    await GetListData(iFetchCount, true, true);//改讀取api的方式(已讀取過則跳過不取)
                    if (cytemexClockRec != null && cytemexClockRec.Count > 0)
                    {
                        for (int i = (iFetchCount - iStep); i < cytemexClockRec.Count; i++)
                        {
                            string sDate = cytemexClockRec[i].ClockDate.ToString();
                            sDate = sDate.Substring(0, 4) + "/" + sDate.Substring(4, 2) + "/" + sDate.Substring(6, 2);
                            // Newlines are removed from the address so that each row stays on one
                            // line.
                            string sSite = cytemexClockRec[i].Addr.Replace("\n", "");
                            string sClockTime = string.Empty;
                            // A ClockTime of "-1" means no time was recorded, and it is shown as
                            // blank.
                            if (cytemexClockRec[i].ClockTime != "-1")
                            {
                                sClockTime = cytemexClockRec[i].ClockTime.PadLeft(6, '0');
                                sClockTime = sClockTime.Substring(0, 2) + ":" + sClockTime.Substring(2, 2) + ":" + sClockTime.Substring(4, 2);
                            }
                            else
                            {
                                sClockTime = "";
                            }

                            // A new group is started only when the date differs from the previous
                            // group's date. This relies on the records arriving with same-date
                            // entries next to each other; otherwise one date can appear in more
                            // than one group.
                            if (GroupedHistItem.LongName != sDate)
                            {
                                GroupedHistItem = new GroupedHistListItem(sDate);

                                var oNewData = new HistListItem(status: false, imageSource: "", notice: "", dateTime: sDate, site: sClockTime, device: sSite);
                                GroupedHistItem.Add(oNewData);
                                oGrouped.Add(GroupedHistItem);
                            }
                            else
                            {
                                var oNewData = new HistListItem(status: false, imageSource: "", notice: "", dateTime: sDate, site: sClockTime, device: sSite);
                                GroupedHistItem.Add(oNewData);
                            }
                        }

                        if (oGrouped.Count > 0)
                        {
                            // The list is only rebound when there is at least one group. An empty
                            // result leaves the previous binding in place.
                            listView.IsRefreshing = true;
                            listView.ItemsSource = oGrouped;
                            listView.IsRefreshing = false;
                        }
                    }
                    UserDialogs.Instance.HideLoading();//等待訊息顯示框隱藏
                }
                catch (Exception Ex)
                {
                    oError = Ex;
                    iDoError = 1;
                }
                switch (iDoError)
                {
                    case 1:
                        Exception Ex = oError;
                        UserDialogs.Instance.HideLoading();//等待訊息顯示框隱藏
                        await DisplayAlert(AppResources.Warning, Ex.Message, AppResources.Confirm);//發生錯誤
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();//等待訊息顯示框隱藏
                await DisplayAlert(AppResources.Warning, ex.Message, AppResources.Confirm);
            }
        }
    }
}
