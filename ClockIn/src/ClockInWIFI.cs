/*
 * Shows a page where the user punches on or off duty, and the punch is accepted only when the
 * phone's connected WiFi satisfies a rule fetched from the server. GetWiFiStatus reads the SSID
 * and BSSID from a platform service into fields and into the shared ClockIn.wifiMac, where the
 * text "Null" means no usable connection. WIFIClockIn refreshes that reading, asks the server
 * which rule applies, and then either sends a punch with the BSSID or shows a warning. OnAppearing
 * loads today's punch list and runs a server-version check before the first WiFi read.
 */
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
        /// Rule code from the last server reply: 1 allows any network and 3 requires a BSSID from
        /// the allowed list. It is never reset, so a reply code outside 0 to 3 keeps the previous
        /// value; 0 on first use means no punch.
        /// </summary>
        int iLimitType = 0;
        wbsLoginItem oLogin = new wbsLoginItem();

        Position MainPosition;

        private Label lblWifiStatus;
        List<TbD1> oTbD2;
        /// <summary>
        /// Both values go unchanged to ShowTodayList and PunchReply when the punch list is loaded
        /// or refreshed.
        /// </summary>
        int iFetchCount = 100;
        int iStep = 100;
        ListView listView;

        string ssid;

        /// <summary>
        /// Holds the zero-padded MAC once GetWiFiStatus has succeeded, so comparisons and the punch
        /// request use the normalized form.
        /// </summary>
        string bssid;
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            LoginItem.DefPage = "ClockInWIFI";
            sCurrentPage = "ClockInWIFI";
            listView.BackgroundColor = Color.White;
            try
            {
                await ShowTodayList(listView, iFetchCount, iStep);

                // A newer server API blocks punching unless the stored version equals the one
                // exempt value; the early return also skips the first WiFi read.
                if (iServerVer > iReSerVer && iReSerVer != 20191122)
                {
                    btnClockInOn.IsEnabled = false;
                    btnClockInOff.IsEnabled = false;
                    await DisplayAlert(AppResources.Warning, AppResources.CheckVerWIFI, AppResources.Confirm);//api版本有更新，需至服務台申請權限
                    return;
                }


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
        /// listView is created in DoLayout during construction. OnAppearing depends on this,
        /// because it sets listView properties without a null check.
        /// </summary>
        public ClockInWIFI()
        {
            Title = AppResources.ClockInPage;
            // Replaces the empty login item set in the field initializer, so all server calls use
            // the result of ChangeClass.
            oLogin = ChangeClass();
            BindContent();
        }
        /// <summary>
        /// Nothing in this body awaits, so it runs synchronously and DoLayout has created listView
        /// before the constructor returns.
        /// </summary>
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
                // Refreshes the label on demand; the alert adds only a hint about location
                // permission and the connection.
                GetWiFiStatus();
                if(ClockIn.wifiMac == "Null")
                {
                    await DisplayAlert("無法取得WIFI，請檢查位置權限是否開啟(需精準定位)及WIFI是否已連接", null, "OK");
                    return;
                }
                
            };
            DoLayout();
        }




        private async Task WIFIClockIn(int iDuty = 0)
        {
            // The login settings are written with this page as the default before any WiFi check,
            // so they are saved even when the punch is refused.
            oLogin.DefPage = "ClockInWIFI";
            await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);//重新寫入登入設定

            // Re-reads the WiFi so the BSSID compared below is the current one and not the value
            // from page load.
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

                // The reply is an object array whose first item is a rule code: 0 disables both
                // buttons, 2 only warns, and 3 carries the allowed-MAC XML in the second item.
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
                        // XmlForClass wraps the reply text so it deserializes as a list of
                        // GetWIFIMAC, stored in oGetWIFIMAC for the match loop below.
                        StringReader oSR = new StringReader(XmlForClass(Convert.ToString(qo[1]), "GetWIFIMAC", true, "GetWIFIMAC"));

                        XmlSerializer serializer = new XmlSerializer(typeof(List<GetWIFIMAC>));
                        oGetWIFIMAC = (List<GetWIFIMAC>)serializer.Deserialize(oSR);

                        iLimitType = 3;
                        break;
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
                // The comparison ignores case on both sides, and any single matching entry allows
                // the punch; an empty list allows none.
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
                // The request carries the upper-cased BSSID, a display string of SSID and BSSID, a
                // flag, and the duty code: 0 for on duty, 1 for off duty.
                object[] oPunchPara = new object[] { bssid.ToUpper(), ssidInfo, true, iDuty };

                object result = await Task.Run(() => DependencyService.Get<FuncInterface>().GetXmlData2(oLogin, "DoAutoPunchWIFI", oPunchPara, true, "hrmPunchOnLine"));
                // PunchReply receives the list view and fetch sizes so it can handle the server
                // result and refresh today's list.
                await PunchReply(result, ssidInfo, "", "", listView, iFetchCount, iStep);
            }
            else
            {
                await DisplayAlert(AppResources.Warning, AppResources.WIFINoPair, "OK");
            }


        }

        /// <summary>
        /// Builds the page with the WiFi status between the punch buttons and today's list.
        /// </summary>
        private void DoLayout()
        {
            var wifiTitleImage = new Image
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit,
                Source = "wifititle.png"
            };
            // Image and label share cell 0,0, so the status text is drawn over the title image,
            // aligned to the bottom end.
            lblWifiStatus = LabelFormat(lblWifiStatus, NamedSize.Large, 1, "WiFi：", "075587", "");
            lblWifiStatus.VerticalOptions = LayoutOptions.End;
            lblWifiStatus.HorizontalTextAlignment = TextAlignment.End;

            btnGetWIFI.VerticalOptions = LayoutOptions.End;
            btnGetWIFI.HorizontalOptions = LayoutOptions.Start;
            btnGetWIFI.CornerRadius = 25;
            btnGetWIFI.Padding = 10;
            btnGetWIFI.Margin = 10;

            var titleAccessGrid = new Grid
            {
                BackgroundColor = Color.FromHex("F5F5F5"),
                Padding = 0,
                Children = {
                    { wifiTitleImage, 0, 0 },
                    { lblWifiStatus, 0, 0}
                }
            };

            listView = PunchLayout(this.oLogin.Url, btnClockInOn, btnClockInOff, titleAccessGrid, 300);
        }

        private void GetWiFiStatus()
        {
            try
            {
                // The service returns "Null", text containing "unknown", or a comma-separated pair
                // of SSID and BSSID.
                string wifi = DependencyService.Get<FuncInterface>().GetSSID();
                // Both the "Null" text and any "unknown" value count as no connection, and the
                // shared field gets the "Null" marker that callers check.
                if (wifi == "Null" || wifi.Contains("unknown"))
                {
                    lblWifiStatus.Text = AppResources.NoLink;
                    ClockIn.wifiMac = "Null";
                }
                else
                {
                    string[] res = wifi.Split(',');

                    // Platforms may return the SSID in double quotes; trimming them keeps the
                    // label and the punch text free of quote marks.
                    ssid = res[0].Trim('\"');
                    bssid = res[1];

                    String newMac = String.Empty;
                    // Each octet is padded to two digits, so "a:b::1e" becomes "0a:0b:00:1e";
                    // letter case is left as returned and only upper-cased when compared or sent.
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
                    bssid = newMac;
                }
            }
            catch
            {

                // Any failure, such as a reply without a comma that leaves no second part, is
                // treated the same as having no connection.
                lblWifiStatus.Text = AppResources.NoLink;
                ClockIn.wifiMac = "Null";
            }
        }
    }
}
