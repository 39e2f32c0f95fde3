/*
 * Base page shared by the clock-in screens. It logs in again through the platform service and
 * loads the employee's profile, punch permissions and punch-place rules into static fields. It
 * then fetches punch records and groups them by date for a list view. GetParam fills the static
 * state that later steps read (sClockDate, oPsnInfo, sPerPic, sPowerList, oPunchTimeList), so it
 * has to succeed before PunchLayout, GetListData or GetlistViewData run. GetlistViewData is the
 * main entry: when the cached class day is no longer today, it reruns CheckLogin under a 30-second
 * limit and then GetParam, and on failure it replaces the app's main page with a login page.
 * Records go from GetListData into ohrmClockRec and then into oGrouped, the grouped collection the
 * list view binds to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Acr.UserDialogs;
using Xamarin.Essentials;
using Xamarin.Forms;
using ClockIn.Resx;

namespace ClockIn
{
    /// <summary>
    /// Static members are shared by every page derived from this class, so a value set on one page
    /// after login, a punch or a reload is what the next page reads.
    /// </summary>
    public class BasePage : ContentPage
    {
        public string Text { get; set; }
        public bool OpenFlag { get; set; }
        /// <summary>
        /// Filled by GetParam from server XML; this class reads only the first entry of oPsnInfo,
        /// oPunchOnLineList and oPunchTimeList.
        /// </summary>
        public static List<PsnInfo>           oPsnInfo;
        public static List<TbPowerList>       oPunchOnLineList;
        public static List<TbPowerList>       oPunchTimeList;
        /// <summary>
        /// Punch places, loaded only when iClockInType is 3 or 5; their indexes are the keys of
        /// dicSpot and the range of iPlaceIndex.
        /// </summary>
        public static List<GetPlace>          oGetPlace;
        public static List<GetWIFIMAC>        oGetWIFIMAC;
        /// <summary>
        /// Index into oGetPlace of the place whose coordinates match the saved ClockInSpot; it
        /// keeps its previous value, 0 at start, when no place matches.
        /// </summary>
        public static int                     iPlaceIndex = 0;
        /// <summary>
        /// Punch restriction code read from the GetPlace reply; GetParam lists the meaning of each
        /// code where it reads it.
        /// </summary>
        public static int                     iClockInType;
        /// <summary>
        /// GetParam sets this to 1 when the server's app parameters contain the address-change flag
        /// set to true, and 0 otherwise.
        /// </summary>
        public static int                     iHaveHR = 0;
        /// <summary>
        /// Version number reported by the server, with its CI prefix removed, compared against
        /// iServerVer in GetParam.
        /// </summary>
        public static int                     iReSerVer;
        /// <summary>
        /// Version this build expects; GetParam accepts the server only when its number equals this
        /// or one of the three other numbers listed there.
        /// </summary>
        public static int                     iServerVer = 20230822;
        public StackLayout                    MainContainer;
        public bool                           bIsLogin;
        public static string                  sGetPlace;
        /// <summary>
        /// Raw power-list XML for punch records; GetListData builds its person filter only when
        /// this is not empty.
        /// </summary>
        public static string                  sPowerList;
        /// <summary>
        /// First eight characters of the class date, in yyyyMMdd form, compared with today's date
        /// to decide whether cached records and login state are stale.
        /// </summary>
        public static string                  sClockDate;
        /// <summary>
        /// File name of the person's photo under the server's upload folder; an empty value makes
        /// PunchLayout keep the bundled default image.
        /// </summary>
        public static string                  sPerPic;
        public static string                  sCurrentPage;
        /// <summary>
        /// Display names of punch places keyed by their index in oGetPlace; a place without
        /// AddrName appears as (latitude,longitude).
        /// </summary>
        public static Dictionary<int, string> dicSpot;
        /// <summary>
        /// Date group currently being filled by GetlistViewData; GetListData resets it to an empty
        /// name so the first record opens a new group.
        /// </summary>
        public static GroupedHistListItem     GroupedHistItem;
        /// <summary>
        /// Same role for the history list, reset only when GetListData is told to load new history
        /// data.
        /// </summary>
        public static GroupedHistListItem     GroupedHistItemRecord;
        /// <summary>
        /// Grouped records bound to the list view; GetListData replaces the collection rather than
        /// clearing it, so code that reloads must assign ItemsSource again, as GetlistViewData and
        /// ShowTodayList do.
        /// </summary>
        public static ObservableCollection<GroupedHistListItem> oGrouped = new ObservableCollection<GroupedHistListItem>();
        public static ObservableCollection<GroupedHistListItem> oGroupedRecord = new ObservableCollection<GroupedHistListItem>();
        /// <summary>
        /// Punch rows from the last GetListData call, newest first; set to null after any failure,
        /// which makes ShowTodayList reload.
        /// </summary>
        public static List<HrmPunchTime>      ohrmClockRec;
        /// <summary>
        /// Attachment rows for those punches, kept only when attachment data came back and the
        /// first punch-record permission entry allows A_Browse; null otherwise.
        /// </summary>
        public static List<AccessoryDetail>   oAccessoryDetail;
        public static string                  sAccessoryDetail;
        /// <summary>
        /// Id of the last recorded punch, set by PunchReply; -1 until a punch is recorded on this
        /// page.
        /// </summary>
        public Int64                          lInternalId = -1;

        /// <summary>
        /// Builds a waiting view in MainContainer: a row with a running activity indicator above a
        /// row with a grey Loading label. The constructor does not assign Content, so the view is
        /// shown only where a page places MainContainer.
        /// </summary>
        public BasePage()
        {
            ActivityIndicator activityIndicator = new ActivityIndicator
            {
                IsVisible = true,
                IsRunning = true,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            Label label = new Label()
            {
                Text = "Loading...",
                TextColor = Color.Gray,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };

            StackLayout StackR = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = 10,
                Spacing = 10,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent
            };

            StackLayout StackL = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = 10,
                Spacing = 10,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent
            };

            MainContainer = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent,
                Children =
                {
                    StackR
                }
            };

            // StackR is already a child of MainContainer, so adding the indicator now still shows
            // it; StackL is added after it, which puts the label underneath.
            StackR.Children.Add(activityIndicator);
            StackL.Children.Add(label);
            MainContainer.Children.Add(StackL);
        }

        /// <summary>
        /// Returns true when the device has no internet access, after starting a warning alert,
        /// marking the login as not passed and switching the app to its login page; returns false
        /// with no side effects otherwise.
        /// </summary>
        public bool CheckNotLink()
        {
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                // The alert is not awaited, so the login state change and page switch below run
                // while it is being shown.
                DisplayAlert(AppResources.Warning, AppResources.NetNoLink, AppResources.Confirm);
                LoginItem.IsPass = false;
                ClockIn.CurrClockIn.ShowLoginPage();
                return true;
            }
            else
            {
                return false;
            }
        }

        // if tag with tagRe
        public static string XmlForClass(string sXml, string sTag, bool bArrayOf, string sTagRe = "")
        {
            // Cuts sXml down to the span from the first opening tag of sTag to the end of the last
            // closing tag, after renaming sTagRe to sTag. With bArrayOf set, it wraps that span in
            // an ArrayOf element so XmlSerializer can read it as a List of that type. Returns an
            // empty string when neither name occurs. Every caller in this class passes a non-empty
            // sTagRe.
            string sTagB, sTagE;
            sTagB = "<" + sTag + ">";
            sTagE = "</" + sTag + ">";

            if (sXml.Contains(sTag) || sXml.Contains(sTagRe))
            {
                if (sTagRe != "")
                {
                    // Replace is case-sensitive and renames every occurrence, so a reply using
                    // tbPowerList becomes TbPowerList, matching the element name the serializer
                    // expects.
                    sXml = sXml.Replace(sTagRe, sTag);
                }
                // Example: for <r><TbPowerList>a</TbPowerList><TbPowerList>b</TbPowerList></r> the
                // start is the first <TbPowerList> and the length runs past the last
                // </TbPowerList>, keeping both elements and dropping the outer r wrapper.
                sXml = sXml.Substring(sXml.IndexOf(sTagB), sXml.LastIndexOf(sTagE) - sXml.IndexOf(sTagB) + sTagE.Length);

                if (bArrayOf)
                {
                    // ArrayOf followed by the type name is the default root element XmlSerializer
                    // uses for a List of that type, so the result deserializes straight into List
                    // of sTag.
                    sXml = "<ArrayOf" + sTag + ">\n" + sXml + "\n</ArrayOf" + sTag + ">";
                }
                return sXml;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// check for location permissions.
        /// </summary>
        /// <returns></returns>
        public static async Task<PermissionStatus> CheckAndRequestLocationPermission()
        {
            // Returns at once when when-in-use location access is already granted; the system
            // prompt below is reached only otherwise.
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status == PermissionStatus.Granted)
                return status;

            if (status == PermissionStatus.Denied && DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // Prompt the user to turn on in settings
                // On iOS once a permission has been denied it may not be requested again from the application
                return status;
            }

            if (Permissions.ShouldShowRationale<Permissions.LocationWhenInUse>())
            {
                // Prompt the user with additional information as to why the permission is needed
            }

            // Shows the system permission prompt and returns whatever the user chose, which can
            // still be Denied.
            status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();

            return status;
        }

        /// <summary>
        /// Copies the current LoginItem settings into a new wbsLoginItem, the form the platform
        /// service calls take; CheckLogin, GetParam and GetListData each build a fresh copy, so
        /// they pick up any change to LoginItem.
        /// </summary>
        public wbsLoginItem ChangeClass()
        {
            return new wbsLoginItem
            {
                Url = LoginItem.Url,
                DBName = LoginItem.DBName,
                Account = LoginItem.Account,
                Password = LoginItem.Password,
                PassKeep = LoginItem.PassKeep,
                IsPass = LoginItem.IsPass,
                ClockInSpot = LoginItem.ClockInSpot,
                DefPage = LoginItem.DefPage
            };
        }

        /// <summary>
        /// Maps a check-state code to a label text and a hex text colour: 0, 2 and 4 give the first
        /// pair, 1, 3 and 5 the second pair, and any other code leaves both array entries null.
        /// </summary>
        public string[] GetCheckStateSetting(int iCheckState)
        {
            string[] arrString = new string[2];
            switch (iCheckState)
            {
                case 0:
                case 2:
                case 4:
                    arrString[0] = "正常";
                    arrString[1] = "#333333";
                    break;
                case 1:
                case 3:
                case 5:
                    arrString[0] = "異常";
                    arrString[1] = "#e2472a";
                    break;
                default:
                    break;
            }

            return arrString;
        }

        // 登入
        public async Task<Object> Login(wbsLoginItem oLogin)
        {
            // Runs the platform LoginFlag on a thread-pool thread so the caller's thread is not
            // blocked; CheckLogin casts the result to an object array and reads its first three
            // entries.
            return await Task.Run(() => { return DependencyService.Get<FuncInterface>(DependencyFetchTarget.GlobalInstance).LoginFlag(oLogin); });
        }

        /// <summary>
        /// 切換伺服器/重新登入
        /// </summary>
        /// <returns>[是否登入成功][是否逾時][逾時訊息][逾時人工取消]</returns>
        public async Task<object[]> CheckLogin(CancellationToken cancellationToken)
        {
            object[] arrReturn = new object[4]; // 是否成功,是否timeout,timeout訊息
            // These defaults mean not logged in, no timeout, no message and not cancelled; they
            // stand when Login throws before anything is copied.
            arrReturn[0] = false;
            arrReturn[1] = false;
            arrReturn[2] = string.Empty;
            arrReturn[3] = false;

            try
            {
                wbsLoginItem oLogin = ChangeClass();

                // Only the first three entries of the login reply are copied; entry 3 is decided
                // below from the token.
                object[] reTime = (object[])await Login(oLogin);
                arrReturn[0] = reTime[0];
                arrReturn[1] = reTime[1];
                arrReturn[2] = reTime[2];
            }
            catch (Exception ex)
            {
                // An exception becomes a plain failure carrying its message, never a timeout.
                arrReturn[0] = false;
                arrReturn[1] = false;
                arrReturn[2] = ex.Message;
            }

            // The token is not passed to Login and is read only after Login returns. Entry 3 being
            // true therefore means the caller had already given up, as GetlistViewData does after
            // its 30-second limit, and should ignore this result.
            if (cancellationToken.IsCancellationRequested)
            {
                arrReturn[3] = true;
            }

            return arrReturn;

        }

        /// <summary>
        /// 取得該模組相關參數
        /// 1.登入帳號是否在該模組範圍
        /// </summary>
        /// <returns>[是否成功][錯誤訊息]</returns>
        public async Task<object[]> GetParam()
        {
            // Starts as success and turns into a failure with a message at the first failed step.
            // The steps run in a fixed order: version check, address-change flag, person info,
            // photo, punch master switch, punch-record rights, saving the login and punch-place
            // rules. Later steps and other methods rely on the static fields set by the earlier
            // steps.
            object[] oReturn = new object[2];
            oReturn[0] = true;
            oReturn[1] = string.Empty;

            try
            {
                wbsLoginItem oLogin = ChangeClass();
                object[] wParams = new object[] { 1003 };

                // A string reply is error text. An object-array reply answers the version query:
                // entry 0 is the version with a CI prefix, entry 1 goes to Parameter.Version,
                // entries 2 and 3 are flags that must both be true, and entry 4 is the message
                // shown when flag 2 is false. A null reply throws at GetType and ends in the catch
                // with the exception message.
                object oVersion = DependencyService.Get<FuncInterface>(DependencyFetchTarget.GlobalInstance).GetXmlData2(oLogin, "CheckAppVersion", wParams, false, "EipAppInfo");
                if (oVersion.GetType() != typeof(string))
                {
                    iReSerVer = Convert.ToInt32(Convert.ToString(((object[])oVersion)[0]).Replace("CI", ""));

                    // Accepts the exact build version or one of the three listed numbers; on those
                    // three, the address-change query below is skipped.
                    if (iServerVer == iReSerVer || iReSerVer == 20160810 || iReSerVer == 20190722 || iReSerVer == 20191122)
                    {
                        Parameter.Version = (string)((object[])oVersion)[1];

                        if ((bool)((object[])oVersion)[2])
                        {
                            if ((bool)((object[])oVersion)[3])
                            {
                                // The address-change flag is queried only when the server matches
                                // this build exactly, so iHaveHR stays 0 on the older accepted
                                // builds.
                                iHaveHR = 0;
                                if (iServerVer == iReSerVer)
                                {
                                    object[] oAddr = new object[] { "EipAppParam", 0, "*", "", "", "", false, 1 };
                                    object oIsChange = DependencyService.Get<FuncInterface>(DependencyFetchTarget.GlobalInstance).GetXmlData2(oLogin, "GetXmlDataEx", oAddr, false, "EipAppInfo");
                                    if (oIsChange != null)
                                    {
                                        if (oIsChange.ToString().Contains("<X_IsChangeAddr>true</X_IsChangeAddr>"))
                                        {
                                            iHaveHR = 1;
                                        }
                                    }
                                }

                                // 檢查人員資料狀態
                                object[] oCheckData = new object[] { };
                                string sCheckData = DependencyService.Get<FuncInterface>(DependencyFetchTarget.GlobalInstance).GetXmlData(oLogin, "GetClassInfo", oCheckData, false, "hrmPunchTime");

                                // The class-info reply has to contain PsnInfo elements; an empty
                                // extract stops the login with a message asking the user to
                                // contact the administrator.
                                sCheckData = XmlForClass(sCheckData, "PsnInfo", true, "PsnInfo");

                                if (sCheckData != string.Empty)
                                {
                                    TextReader reader = new StringReader(sCheckData);
                                    XmlSerializer serializer = new XmlSerializer(typeof(List<PsnInfo>));
                                    oPsnInfo = (List<PsnInfo>)serializer.Deserialize(reader);
                                    // Keeps the first eight characters of the first entry's
                                    // ClassDate, the yyyyMMdd day that the cached records belong
                                    // to.
                                    sClockDate = oPsnInfo[0].ClassDate.ToString().Substring(0, 8);
                                }
                                else
                                {
                                    oReturn[0] = false;
                                    oReturn[1] = "人員資訊取得失敗，請洽系統管理員";
                                    return oReturn;
                                }

                                // 人員照片
                                object[] oPerPic = new object[] { "", "" };
                                // Stored as returned; PunchLayout treats an empty value as no
                                // photo.
                                sPerPic = DependencyService.Get<FuncInterface>(DependencyFetchTarget.GlobalInstance).GetXmlData(oLogin, "GetPsnPic", oPerPic, true, "EipAppInfo");

                                // 打卡總控
                                object[] oOnLine = new object[] { "hrmPunchOnLine", 1003, false };
                                string sPunchOnLineList = DependencyService.Get<FuncInterface>(DependencyFetchTarget.GlobalInstance).GetXmlData(oLogin, "GetPowerList_A", oOnLine, false, "EipAppInfo");

                                // The server may spell the element tbPowerList; XmlForClass
                                // renames it before the list is deserialized.
                                sPunchOnLineList = XmlForClass(sPunchOnLineList, "TbPowerList", true, "tbPowerList");
                                if (sPunchOnLineList != string.Empty)
                                {
                                    TextReader reader = new StringReader(sPunchOnLineList);
                                    XmlSerializer serializer = new XmlSerializer(typeof(List<TbPowerList>));
                                    oPunchOnLineList = (List<TbPowerList>)serializer.Deserialize(reader);

                                    // The first entry of the master list must allow both Use and
                                    // Browse; otherwise the user has no punch rights and login
                                    // stops with a message.
                                    if (oPunchOnLineList[0].Use && oPunchOnLineList[0].Browse)   // 總控 - 使用
                                    {
                                        // 打卡紀錄
                                        object[] oPunchTime = new object[] { "hrmPunchTime", 1003, false };
                                        // This reply is kept in sPowerList, which GetListData
                                        // checks before it reads oPunchTimeList.
                                        sPowerList = DependencyService.Get<FuncInterface>(DependencyFetchTarget.GlobalInstance).GetXmlData(oLogin, "GetPowerList_A", oPunchTime, false, "EipAppInfo");

                                        // A reply containing the text ' Error! ' counts as a
                                        // server error, the same marker GetListData tests for.
                                        if (string.IsNullOrEmpty(sPowerList) || sPowerList.Contains(" Error! "))
                                        {
                                            oReturn[0] = false;
                                            oReturn[1] = "打卡紀錄權限取得失敗，請洽系統管理員";
                                            return oReturn;
                                        }

                                        sPowerList = XmlForClass(sPowerList, "TbPowerList", true, "tbPowerList");
                                        if (sPowerList != string.Empty)
                                        {
                                            reader = new StringReader(sPowerList);
                                            serializer = new XmlSerializer(typeof(List<TbPowerList>));
                                            oPunchTimeList = (List<TbPowerList>)serializer.Deserialize(reader);
                                        }
                                        else
                                        {
                                            oReturn[0] = false;
                                            oReturn[1] = "打卡紀錄權限取得失敗，請洽系統管理員";
                                            return oReturn;
                                        }
                                    }
                                    else
                                    {
                                        oReturn[0] = false;
                                        oReturn[1] = "無打卡權限，請洽系統管理員";
                                        return oReturn;
                                    }
                                }
                                else
                                {
                                    oReturn[0] = false;
                                    oReturn[1] = "打卡權限取得失敗，請洽系統管理員";
                                    return oReturn;
                                }

                                // 紀錄登入參數
                                await DependencyService.Get<FuncInterface>(DependencyFetchTarget.GlobalInstance).WriteParaLogin(oLogin);

                                // 取得打卡限制
                                object oSpot = DependencyService.Get<FuncInterface>(DependencyFetchTarget.GlobalInstance).GetXmlData2(oLogin, "GetPlace", new object[] { }, false, "hrmPunchTime");
                                // Login parameters were saved just above, and only after the
                                // person and permission checks passed. A non-null GetPlace reply
                                // is an object array: entry 0 is the restriction code and entry 1
                                // the place XML.
                                if (oSpot != null)
                                {
                                    iClockInType = (int)((object[])oSpot)[0];

                                    //0:Alway
                                    //1:Location
                                    //2:WIFI Mac
                                    //3:Location And WIFI Mac
                                    //4:Beacon
                                    //5:Location And Beacon
                                    if (iClockInType == 3 || iClockInType == 5)
                                    {
                                        // 抓取Location
                                        string sXmlData = XmlForClass((string)((object[])oSpot)[1], "GetPlace", true, "GetPlace");

                                        // Only codes 3 and 5 load the place list; for other codes,
                                        // oGetPlace and dicSpot keep whatever an earlier login
                                        // left in them.
                                        StringReader stringReader = new StringReader(sXmlData);
                                        XmlSerializer oReader = new XmlSerializer(typeof(List<GetPlace>));
                                        oGetPlace = (List<GetPlace>)oReader.Deserialize(stringReader);

                                        // dicSpot is rebuilt on each load so its keys match the
                                        // new oGetPlace indexes; index grows by one per place, so
                                        // no key repeats.
                                        dicSpot = new Dictionary<int, string>();
                                        int index = 0;
                                        foreach (var item in oGetPlace)
                                        {
                                            // The saved spot is matched by the string Account +
                                            // Latitude + Longitude, e.g. account A01 with 25.03
                                            // and 121.56 gives A0125.03121.56. When several places
                                            // match, the last one wins, and any match turns on
                                            // Flag.SpotSettingPage.
                                            if (oLogin.ClockInSpot == oLogin.Account + oGetPlace[index].Latitude + oGetPlace[index].Longitude)
                                            {
                                                iPlaceIndex = index;
                                                if (!Flag.SpotSettingPage)
                                                {
                                                    Flag.SpotSettingPage = true;
                                                }
                                            }

                                            // A place without a name is listed by its coordinates,
                                            // for example (25.03,121.56).
                                            if (oGetPlace[index].AddrName == string.Empty)
                                            {
                                                dicSpot.Add(index, "(" + oGetPlace[index].Latitude + "," + oGetPlace[index].Longitude + ")");
                                            }
                                            else
                                            {
                                                dicSpot.Add(index, oGetPlace[index].AddrName);
                                            }
                                            index++;
                                        }
                                    }
                                }
                                else
                                {
                                    oReturn[0] = false;
                                    oReturn[1] = "打卡限制取得失敗，請洽系統管理員";
                                    return oReturn;
                                }
                            }
                            else
                            {
                                // Flag 3 false: login fails with the LoginError_1 resource text.
                                oReturn[0] = false;
                                oReturn[1] = AppResources.LoginError_1;
                            }
                        }
                        else
                        {
                            // Flag 2 false: the server's own message from entry 4 is returned.
                            oReturn[0] = false;
                            oReturn[1] = (string)((object[])oVersion)[4];
                        }
                    }
                    else
                    {
                        oReturn[0] = false;
                        // Version mismatch. When the server's number is smaller than iServerVer,
                        // the message names both numbers; when it is larger, CheckVer is shown
                        // instead.
                        if (iServerVer > iReSerVer)
                        {
                            oReturn[1] = string.Format(AppResources.CheckVer1, iReSerVer.ToString(), iServerVer.ToString());
                        }
                        else if (iServerVer < iReSerVer)
                        {
                            oReturn[1] = AppResources.CheckVer;
                        }
                    }
                }
                else
                {
                    oReturn[0] = false;
                    // The ?? keeps a null reply from breaking the Contains test. A reply
                    // containing 404: NotFound maps to the web-service error text; any other text
                    // is shown inside CheckVer2.
                    if ((oVersion ?? string.Empty).ToString().Contains("404: NotFound"))
                    {
                        oReturn[1] = AppResources.WebServiceError;
                    }
                    else
                    {
                        oReturn[1] = string.Format(AppResources.CheckVer2, oVersion.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a deserialization error or an empty oPsnInfo list, ends
                // as a failure with its message and can leave the static fields partly updated.
                oReturn[0] = false;
                oReturn[1] = ex.Message;
            }

            return oReturn;
        }

        /// <summary>
        /// 取得打卡紀錄
        /// </summary>
        /// <param name="IsTodayData">是否僅撈今日打卡資料.</param>
        /// <param name="LoadNewData">是否要重新載入資料,或僅變更checkbox內容.</param>
        public async Task GetListData(int iFetchCount, bool IsTodayData = true, bool LoadNewData = true)
        {
            // Fetches punch rows and their attachment details in two service calls, filtered by
            // the person in the first oPunchTimeList entry, and stores them in ohrmClockRec and
            // oAccessoryDetail. It returns nothing; every failure is reported by setting
            // ohrmClockRec to null.
            try
            {
                wbsLoginItem oLogin = ChangeClass();
                // Today's view starts from a fresh group and collection, so GetlistViewData
                // rebuilds its groups from scratch after each call.
                if (IsTodayData)
                {
                    GroupedHistItem = new GroupedHistListItem(string.Empty);
                    oGrouped = new ObservableCollection<GroupedHistListItem>();
                }
                else
                {
                    // History groups are reset only when LoadNewData is true, so a call that only
                    // changes checkbox content keeps the existing history groups.
                    if (LoadNewData)
                    {
                        GroupedHistItemRecord = new GroupedHistListItem(string.Empty);
                        oGroupedRecord = new ObservableCollection<GroupedHistListItem>();
                    }
                }

                string sWhere = string.Empty;
                object[] wParams = new object[] { };

                bool bA_Browse = false;
                // sWhere stays empty when sPowerList is empty, and the query then has no person or
                // date filter.
                if (sPowerList != string.Empty)
                {
                    bA_Browse = oPunchTimeList[0].A_Browse;
                    // Servers reporting version 228 filter by CompanyId with no date limit, so
                    // IsTodayData does not narrow the query for them.
                    if (Parameter.Version == "228")
                    {
                        sWhere = "A.CompanyId = '" + SqlQuote(oPunchTimeList[0].CompanyId) + "' and A.PersonId = '" + SqlQuote(oPunchTimeList[0].PersonId) + "' ";
                    }
                    else
                    {
                        // Other versions filter by FOrgId. An empty CompanyId is filled from
                        // FOrgId, and the change stays in the shared list entry.
                        if (string.IsNullOrEmpty(oPunchTimeList[0].CompanyId))
                        {
                            oPunchTimeList[0].CompanyId = oPunchTimeList[0].FOrgId;
                        }
                        sWhere = "A.FOrgId = '" + SqlQuote(oPunchTimeList[0].CompanyId) + "' and A.PersonId = '" + SqlQuote(oPunchTimeList[0].PersonId) + "' ";

                        if (IsTodayData)
                        {
                            // Limits rows to the cached class day in sClockDate rather than to the
                            // device's date.
                            sWhere = sWhere + "and A.ClockDate='" + SqlQuote(sClockDate) + "'";
                        }
                    }

                    // A non-empty CondString from the permission entry is added in parentheses as
                    // one more condition joined with and.
                    if (oPunchTimeList[0].CondString != string.Empty && oPunchTimeList[0].CondString != "")
                    {
                        sWhere = sWhere + " and ( " + oPunchTimeList[0].CondString + ") ";
                    }
                }
                // Asks for iFetchCount + 1 rows, newest date and time first; GetlistViewData then
                // shows rows starting at index iFetchCount - iStep.
                string sPunchData = await Task.Run(() => { return DependencyService.Get<FuncInterface>(DependencyFetchTarget.GlobalInstance).GetQueryData(oLogin, "hrmPunchTime", sWhere, "A.ClockDate desc,A.ClockTime desc", iFetchCount + 1); });

                // A reply containing ' Error! ' sets ohrmClockRec to null and leaves
                // oAccessoryDetail unchanged.
                if (sPunchData.Contains(" Error! "))
                {
                    ohrmClockRec = null;
                    return;
                }
                else
                {
                    // The punch XML is sent back to the service to look up attachment ids; version
                    // 228 selects the row by RowId, other versions by RowCode.
                    if (Parameter.Version == "228")
                    {
                        wParams = new object[] { sPunchData, 32704, "FuncTableIndex=-1 and RowId=1", true };
                    }
                    else
                    {
                        wParams = new object[] { sPunchData, 32704, "FuncTableIndex=-1 and RowCode=1", true };
                    }
                }

                string sAccesDetail = await Task.Run(() => { return DependencyService.Get<FuncInterface>(DependencyFetchTarget.GlobalInstance).GetXmlData(oLogin, "GetAccessoryId", wParams, false, "EipAppInfo"); });

                // One reply carries both the punch rows, renamed from hrmPunchTime to
                // HrmPunchTime, and the attachment details; each part is extracted and wrapped for
                // its own list type.
                sPunchData = XmlForClass(sAccesDetail, "HrmPunchTime", true, "hrmPunchTime");
                sAccessoryDetail = XmlForClass(sAccesDetail, "AccessoryDetail", true, "AccessoryDetail");

                TextReader reader = new StringReader(sPunchData);
                XmlSerializer serializer = new XmlSerializer(typeof(List<HrmPunchTime>));
                try
                {
                    ohrmClockRec = (List<HrmPunchTime>)serializer.Deserialize(reader);

                    // Attachments are deserialized only when the extract is not empty and A_Browse
                    // is set; the single & still requires both to be true.
                    if (sAccessoryDetail != string.Empty & bA_Browse)
                    {
                        reader = new StringReader(sAccessoryDetail);
                        serializer = new XmlSerializer(typeof(List<AccessoryDetail>));
                        oAccessoryDetail = (List<AccessoryDetail>)serializer.Deserialize(reader);
                    }
                    else
                    {
                        oAccessoryDetail = null;
                    }
                }
                catch
                {
                    // A deserialization failure clears both lists, so callers see no data rather
                    // than a partial set.
                    ohrmClockRec = null;
                    oAccessoryDetail = null;

                }
            }
            catch
            {
                ohrmClockRec = null;
                oAccessoryDetail = null;
            }
        }

        /// <summary>
        /// Shows today's punches in listView. It reloads them when none are cached or the cached
        /// day is not today. Otherwise it rebinds the cached groups without any network call.
        /// </summary>
        public async Task ShowTodayList(ListView listView, int iFetchCount, int iStep)
        {
            // A null cache, or a cached class day other than today's yyyyMMdd, triggers the full
            // reload, which also logs in again when the day changed.
            if (ohrmClockRec == null || (sClockDate != DateTime.Now.Date.ToString("yyyyMMdd")))
                await GetlistViewData(listView, iFetchCount, iStep);
            else
            {
                // With a valid cache but no groups, the list view is left as it is.
                if (oGrouped.Count > 0)
                {
                    // IsRefreshing is switched on and off around the rebinding, so the refresh
                    // indicator shows while the groups are assigned.
                    listView.IsRefreshing = true;
                    listView.ItemsSource = oGrouped;
                    listView.IsRefreshing = false;
                }

            }
        }

        /// <summary>
        /// Answers the reply of a punch made on the page showing listView. sAddr, sLatitude and
        /// sLongitude describe the punch for the reason pages when it is held. True when the punch
        /// was recorded; its id is then in lInternalId.
        /// </summary>
        public async Task<bool> PunchReply(object result, string sAddr, string sLatitude, string sLongitude, ListView listView, int iFetchCount, int iStep)
        {
            // A string result is a transport or service error: text mentioning System.Net.Sockets
            // is shown as a system error, anything else as a failed punch.
            if (result is string)
            {
                if (((string)result).Contains("System.Net.Sockets"))
                    await DisplayAlert(AppResources.Warning, AppResources.SystemError, "OK");
                else
                    await DisplayAlert(AppResources.Warning, AppResources.CannotClock, "OK");//簽到失敗,請確認email或設定是否正確
                return false;
            }

            Object[] qo = (Object[])result;
            // The array length picks the case: 1 is an error message; 4 means the punch needs a
            // reason, so entries 1 and 2 and the place data go to Reason before AbnormalReasonPage
            // opens; any other length is a recorded punch.
            if (qo.Length == 1)
            {
                await DisplayAlert(AppResources.Warning, qo[0].ToString(), "OK");//顯示簽到錯誤訊息
                return false;
            }
            else if (qo.Length == 4)//記錄有誤，請教異常原因或填入特殊事件
            {
                Reason.sTbD1 = qo[1].ToString();
                Reason.sTbD2 = qo[2].ToString();
                Reason.sAddr = sAddr;
                Reason.sLatitude = sLatitude;
                Reason.sLongitude = sLongitude;

                var AbRes = new AbnormalReasonPage();
                // The loading overlay is hidden before navigating, so it does not cover the reason
                // page.
                UserDialogs.Instance.HideLoading();//等待訊息顯示框隱藏
                await Navigation.PushAsync(AbRes);
                return false;
            }
            else
            {
                // These locals shadow the static sClockDate and leave it unchanged.
                object sInternalId = qo[0];
                object sClockDate = qo[1];
                object sClockTime = qo[2];
                // Entry 1 holds yyyyMMdd digits, which become yyyy-MM-dd. Entry 2 is the time
                // without leading zeros: 93005 is padded to 093005 and shown as 09:30:05.
                string sDateTime = (sClockDate).ToString().Substring(0, 4) + "-" + (sClockDate).ToString().Substring(4, 2) + "-" + (sClockDate).ToString().Substring(6, 2);
                sDateTime = sDateTime + "  " + (sClockTime).ToString().PadLeft(6, '0').Substring(0, 2) + ":" + (sClockTime).ToString().PadLeft(6, '0').Substring(2, 2) + ":" + (sClockTime).ToString().PadLeft(6, '0').Substring(4, 2);

                // Stores the new punch id, then reloads the list so the new punch is in it before
                // the success alert appears.
                lInternalId = Convert.ToInt64(sInternalId);
                await GetlistViewData(listView, iFetchCount, iStep);
                await DisplayAlert(AppResources.ClockInSuccess, sDateTime, "OK");//打卡成功
                return true;
            }
        }

        /// <summary>
        /// Builds a punch page from the profile data and returns its new list of today's punches.
        /// oPsnInfo must have at least one entry, and its ClassDate must have at least eight digits
        /// in the form yyyyMMdd. vMiddle goes between the buttons and the list, in a row of
        /// middleHeight.
        /// </summary>
        public ListView PunchLayout(string sUrl, Button btnClockInOn, Button btnClockInOff, View vMiddle, GridLength middleHeight)
        {
            // A one-point empty label in a grey row, placed in the 1-unit absolute row of
            // resultGrid, draws a thin divider; its bottom padding is 1 on iOS and -1 on other
            // platforms.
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

            // The photo is loaded from the comGroupPerson upload folder under sUrl when GetParam
            // stored a file name; otherwise the bundled default image stays.
            if (sPerPic != string.Empty)
            {
                image.Source = ImageSource.FromUri(new Uri(sUrl + "/Upload/comGroupPerson/" + sPerPic));
            }

            var labelDepartment = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), VerticalTextAlignment = TextAlignment.Start, TextColor = Color.Black, Text = AppResources.Department, LineBreakMode = LineBreakMode.WordWrap };
            var labelName = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), VerticalTextAlignment = TextAlignment.Start, TextColor = Color.Black, Text = AppResources.Name, LineBreakMode = LineBreakMode.WordWrap };
            var labelAttr = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), VerticalTextAlignment = TextAlignment.Start, TextColor = Color.Black, Text = AppResources.ID, LineBreakMode = LineBreakMode.WordWrap };
            var labelDate = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), VerticalTextAlignment = TextAlignment.Start, TextColor = Color.Black, Text = AppResources.Date, LineBreakMode = LineBreakMode.WordWrap };
            var labelShift = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), VerticalTextAlignment = TextAlignment.Start, TextColor = Color.Black, Text = AppResources.Shift, LineBreakMode = LineBreakMode.WordWrap };
            var labelType = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), VerticalTextAlignment = TextAlignment.Start, TextColor = Color.Black, Text = AppResources.WorkType, LineBreakMode = LineBreakMode.WordWrap };

            // Each label starts with its resource caption, and the value from the first oPsnInfo
            // entry is appended to it.
            labelAttr.Text += oPsnInfo[0].PersonId.ToString();
            labelName.Text += oPsnInfo[0].PersonName.ToString();
            labelShift.Text += oPsnInfo[0].ClassTypeName.ToString();
            labelType.Text += oPsnInfo[0].WorkAttr.ToString();
            // The first eight characters of ClassDate, yyyyMMdd, are shown as yyyy/MM/dd.
            labelDate.Text += oPsnInfo[0].ClassDate.ToString().Substring(0, 4) + "/" + oPsnInfo[0].ClassDate.ToString().Substring(4, 2) + "/" + oPsnInfo[0].ClassDate.ToString().Substring(6, 2);
            labelDepartment.Text += oPsnInfo[0].DeptName.ToString();

            // The raw ClassDate is also kept on the app class as tmpDate.
            ClockIn.tmpDate = oPsnInfo[0].ClassDate;

            var itemTemplate = new DataTemplate(typeof(ClockInPageCell));
            var headerTemplate = new DataTemplate(typeof(TitleViewCell));

            // The list binds to oGrouped with one header per group, showing its LongName.
            // GetListData swaps oGrouped for a new collection, so later reloads have to reassign
            // ItemsSource.
            var listView = new ListView
            {
                BackgroundColor = Color.White,
                ItemsSource = oGrouped,
                ItemTemplate = itemTemplate,
                IsGroupingEnabled = true,
                GroupDisplayBinding = new Binding("LongName"),
                GroupHeaderTemplate = headerTemplate,
                SeparatorColor = Color.FromHex("#e2e2e2"),
            };
            listView.HasUnevenRows = true;

            // Two equal columns: department, name and ID on the left, date, shift and work type on
            // the right.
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

            // Rows from top: the profile header, the 1-unit divider, the two punch buttons, and
            // vMiddle at middleHeight.
            var resultGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = middleHeight},
                },
                Children =
                {
                    { topLayout, 0, 0 }, // Grid Layout is zero-based
                    { logoLayout, 0,1},
                    { defStartFinishLayout, 0, 2},
                    { vMiddle, 0,3}
                }
            };

            var infoLayout = new StackLayout
            {
                Padding = new Thickness(20, 0, 20, 0),
            };

            // The list wrapper replaces the empty info layout and keeps the same side padding.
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

            // The page content becomes the fixed grid above the list; the caller gets the list
            // view back so it can reload it later.
            Content = new StackLayout
            {
                BackgroundColor = Color.White,
                Children = {
                    resultGrid,
                    infoLayout,
                }
            };
            return listView;
        }

        public Label LabelFormat(Label oLabelControl, NamedSize namedSize, double dFontSize, String sLabelText, String sFontColorHex = "", String sBackGroundColor = "")
        {
            // The label passed in is not used: a new Label is created and returned, so callers
            // must take the return value. Font size is the named size times dFontSize, e.g. Medium
            // times 1.5, and colours are set only when a hex value is given.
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


        public async Task GetlistViewData(ListView listView, int iFetchCount, int iStep)
        {
            Exception oError = null;
            // Shows a modal loading overlay and waits 500 ms before the work starts.
            UserDialogs.Instance.ShowLoading("Loading", Acr.UserDialogs.MaskType.Black);
            await Task.Delay(500);
            try
            {
                #region region 檢查連線有效性
                // Login is repeated only when the cached class day differs from today's date, for
                // example after midnight or when no class day has been loaded yet.
                if (sClockDate != DateTime.Now.Date.ToString("yyyyMMdd"))
                {
                    int iDoType = 0;
                    try
                    {
                        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
                        // The cancellation source lives on the app class and is shared. It is
                        // created when missing and replaced when an earlier timeout has already
                        // cancelled it, so a new attempt does not start cancelled.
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
                        // Races the login against a 30-second delay. If the delay wins, the token
                        // is cancelled and a TimeoutException is raised; the login task keeps
                        // running and later marks its result as cancelled.
                        var completedTask = await Task.WhenAny(connectionTask, timeoutTask);

                        if (completedTask == timeoutTask)
                        {
                            ClockIn.cancellationTokenSource.Cancel();
                            throw new TimeoutException();
                        }

                        var checkLoginRes = await connectionTask;
                        if (!Convert.ToBoolean(checkLoginRes[3]))//確保記錄初始化期間，不重覆取數
                        {
                            // A successful login has to be followed by GetParam to refresh the
                            // profile, permissions and sClockDate. A failure in either step
                            // replaces the main page with LoginPage(2) and shows the reason.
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
                    // Errors are turned into a code in the catch blocks and handled here: 1 is the
                    // timeout and 2 any other exception, and both send the user back to
                    // LoginPage(2) with an alert.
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
                    // Loads today's rows; when that fails, ohrmClockRec is null and the grouping
                    // below is skipped.
                    await GetListData(iFetchCount, true, true);//改讀取api的方式(已讀取過則跳過不取)
                    if (ohrmClockRec != null && ohrmClockRec.Count > 0)
                    {
                        // Starts at iFetchCount - iStep: with iFetchCount 20 and iStep 10, up to
                        // 21 rows are fetched and groups are built from index 10 onward.
                        for (int i = (iFetchCount - iStep); i < ohrmClockRec.Count; i++)
                        {
                            string sDate = ohrmClockRec[i].ClockDate.ToString();
                            // ClockDate in yyyyMMdd form becomes the group name in yyyy/MM/dd
                            // form.
                            sDate = sDate.Substring(0, 4) + "/" + sDate.Substring(4, 2) + "/" + sDate.Substring(6, 2);
                            string sSite = ohrmClockRec[i].Addr.Replace("\n", "");
                            string sClockTime = string.Empty;
                            // A ClockTime of -1 marks a row with no time and shows blank; other
                            // values are padded to six digits, so 80512 becomes 08:05:12.
                            if (ohrmClockRec[i].ClockTime != "-1")
                            {
                                sClockTime = ohrmClockRec[i].ClockTime.PadLeft(6, '0');
                                sClockTime = sClockTime.Substring(0, 2) + ":" + sClockTime.Substring(2, 2) + ":" + sClockTime.Substring(4, 2);
                            }
                            else
                            {
                                sClockTime = "";
                            }

                            // Rows arrive sorted by date descending, so each day's rows are
                            // adjacent and a change of date opens a new group; the first row
                            // always opens one because GetListData reset the group name to empty.
                            if (GroupedHistItem.LongName != sDate)
                            {
                                GroupedHistItem = new GroupedHistListItem(sDate);

                                var oNewData = new HistListItem(bIsPhoto: false, sAccessoryID: "", sFileName: "", sDate: sDate, sTime: sClockTime, sSpot: sSite);
                                GroupedHistItem.Add(oNewData);
                                oGrouped.Add(GroupedHistItem);
                            }
                            else
                            {
                                var oNewData = new HistListItem(bIsPhoto: false, sAccessoryID: "", sFileName: "", sDate: sDate, sTime: sClockTime, sSpot: sSite);
                                GroupedHistItem.Add(oNewData);
                            }
                        }

                        if (oGrouped.Count > 0)
                        {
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
                // A grouping or binding error shows its message but leaves the current page in
                // place, unlike the login failures above.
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
                // Handles failures outside both inner handlers, such as a failing alert or page
                // switch, by hiding the overlay and showing the message.
                UserDialogs.Instance.HideLoading();//等待訊息顯示框隱藏
                await DisplayAlert(AppResources.Warning, ex.Message, AppResources.Confirm);
            }
        }

        // 跳脫 SQL 字串常值中的單引號
        private static string SqlQuote(string sValue)
        {
            // Doubles each single quote so a value can sit inside a SQL string literal, e.g. a'b
            // becomes a''b; a null value stays null.
            return sValue?.Replace("'", "''");
        }
    }
}
