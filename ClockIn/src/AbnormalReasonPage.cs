/*
 * Builds a page that either leads on to a reason page or warns about overtime and returns to the
 * root page. On each appearance it first awaits CheckLogin. It then converts two XML strings held
 * in the static Reason class into lists of key/value rows. The WorkAtt row of the first list gives
 * the class name shown at the top, and the row count of the second list decides which buttons
 * appear. CheckLogin logs in only while bIsLogin is false. It then checks the server's
 * CheckAppVersion answer and, on any rejection, sends the user to the login page or the password
 * change page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Xamarin.Essentials;
using Xamarin.Forms;
using Acr.UserDialogs;
using ClockIn.Resx;

namespace ClockIn
{
    public class AbnormalReasonPage : BasePage
    {
        /// <summary>
        /// Replaced in the constructor by ChangeClass(). It is passed to Login and to the version
        /// call, and it is written back through WriteParaLogin when a check fails.
        /// </summary>
        private wbsLoginItem oLogin = new wbsLoginItem();
        /// <summary>
        /// Filled from Reason.sTbD1 and Reason.sTbD2 on each appearance, and kept between
        /// appearances when a later string converts to empty.
        /// </summary>
        private List<TbD1> oTbD1, oTbD2;

        public AbnormalReasonPage()
        {
            Title = AppResources.Reason;
            oLogin = ChangeClass();
        }

        public EventHandler<wbsLoginItem> LoginSetting;


        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Runs before any layout is built. The failure paths it handles show an alert and
            // return normally, so the layout below is still built even after MainPage has been
            // replaced.
            await CheckLogin();

            string sClassName = String.Empty;
            string tbD1 = Reason.sTbD1;
            // Converts the XML to a List<TbD1> form first. An empty result skips deserialization,
            // and oTbD1 then keeps any earlier value, or stays null and no class name is shown.
            tbD1 = XmlForClass(tbD1, "TbD1", true, "Table1");
            if (tbD1 != String.Empty)
            {
                XmlSerializer xser = new XmlSerializer(typeof(List<TbD1>));
                StringReader sr = new StringReader(tbD1);
                oTbD1 = (List<TbD1>)xser.Deserialize(sr);
            }
            // If WorkAtt appears more than once, the last value wins.
            foreach (var row in oTbD1 ?? new List<TbD1>())
            {
                if (row.sKey == "WorkAtt")
                {
                    sClassName = row.sValue;
                }
            }

            string tbD2 = Reason.sTbD2;
            // The second table is converted with the same element and table names as the first, so
            // both strings are expected to share one XML shape.
            tbD2 = XmlForClass(tbD2, "TbD1", true, "Table1");
            if (tbD2 != String.Empty)
            {
                XmlSerializer xser = new XmlSerializer(typeof(List<TbD1>));
                StringReader sr = new StringReader(tbD2);
                oTbD2 = (List<TbD1>)xser.Deserialize(sr);
            }


            // Gets one item per oTbD2 row, and its item count later decides which buttons go into
            // the layout.
            Picker pk2 = new Picker
            {
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            // oTbD2 is still null when every sTbD2 seen so far has converted to empty, and the
            // picker then stays empty.
            if (oTbD2 != null)
            {
                int iCount = oTbD2.Count;
                for (int i = 0; i < iCount; i++)
                {
                    pk2.Items.Add(oTbD2[i].sValue);
                }
            }
            pk2.SelectedIndex = 0;

            Label lb1 = new Label
            {
                Text = "今日班別為 ",
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };
            Label lb2 = new Label
            {
                Text = sClassName,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };
            lb1.TextColor = Color.FromHex("#7B7B7B");
            lb2.TextColor = Color.FromHex("#7B7B7B");

            Button btnP = new Button()
            {
                Text = AppResources.ReasonP,
                TextColor = Color.White,
                BackgroundColor = Color.FromHex("007B8B")
            };
            Button btnOT = new Button { Text = AppResources.OT, TextColor = Color.White, BackgroundColor = Color.FromHex("007B8B") };
            // HideLoading dismisses any UserDialogs loading indicator before the reason page is
            // pushed onto this page's navigation stack.
            btnP.Clicked += async (sender, e) =>
            {
                var page = new ReasonPage();
                UserDialogs.Instance.HideLoading();
                await Navigation.PushAsync(page);
            };
            // The warning is awaited first, so the pop to the root page happens only after the
            // user closes it.
            btnOT.Clicked += async (sender, e) =>
            {
                await DisplayAlert(AppResources.Warning, AppResources.OTError, "OK");
                await Navigation.PopToRootAsync();
            };

            // An empty label of font size 1 inside the grey stack below draws a thin grey bar
            // between the class line and the buttons.
            Label lb01 = new Label { Text = "",
                FontSize = 1
            };
            // Bottom padding is 1 on iOS and -1 on Android and Windows Phone, following
            // Device.OnPlatform's argument order.
            StackLayout stac = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(0, 0, 0, Device.OnPlatform(1, -1, -1))
            };
            stac.BackgroundColor = Color.FromHex("#7B7B7B");
            stac.Children.Add(lb01);

            StackLayout stac2 = new StackLayout
            {
                Padding = new Thickness(20, 10, 20, 0),
                Orientation = StackOrientation.Vertical
            };
            // With no picker items only the overtime button is offered; otherwise the reason
            // button comes first, above the overtime button.
            if (pk2.Items.Count == 0) stac2.Children.Add(btnOT);
            else
            {
                stac2.Children.Add(btnP);
                stac2.Children.Add(btnOT);
            }

            // The auto column fits the fixed label, and the star column gives the class name the
            // rest of the row.
            Grid Grd1 = new Grid
            {
                ColumnDefinitions =
                    {
                        new ColumnDefinition {Width = GridLength.Auto},
                        new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)}
                    }
            };
            Grd1.Children.Add(lb1, 0, 0);
            Grd1.Children.Add(lb2, 1, 0);

            ScrollView scVw1 = new ScrollView
            {
                Padding = new Thickness(20, 0, 20, 30)
            };

            StackLayout stkLay1 = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            stkLay1.Children.Add(Grd1);
            stkLay1.Children.Add(stac);
            stkLay1.Children.Add(stac2);
            scVw1.Content = stkLay1;
            Content = scVw1;
        }

        /// <summary>
        /// Does nothing when bIsLogin is already true. Otherwise it runs Login on a worker thread
        /// and maps a failure message to an alert and a redirect. After a successful login it asks
        /// CheckAppVersion whether this build may stay logged in.
        /// </summary>
        private async Task CheckLogin()
        {
            if (!bIsLogin)
            {
                // The result is read as an object array, with index 0 as the success flag and
                // index 2 as the error message.
                var oResult = (object[])await Task.Run(() => Login(oLogin));
                if (!Convert.ToBoolean(oResult[0]))
                {
                    string sMsg = Convert.ToString(oResult[2]);
                    // The checks run in order and the first substring found wins. The two password
                    // cases open the password change page through Logout(4), and the other cases
                    // clear LoginItem.IsPass and show the login page.
                    if (sMsg.Contains("PasswordRemindChangeException"))
                    {
                        await DisplayAlert(AppResources.Warning, AppResources.LoginError_2, AppResources.Confirm);
                        ClockIn.CurrClockIn.Logout(4);
                    }
                    else if (sMsg.Contains("InitialPasswordException"))
                    {
                        await DisplayAlert(AppResources.Warning, AppResources.LoginError_3, AppResources.Confirm);
                        ClockIn.CurrClockIn.Logout(4);
                    }
                    else if (sMsg.Contains("ErrorCode:10061"))
                    {
                        await DisplayAlert(AppResources.Warning, AppResources.Err_Connection2, AppResources.Confirm);
                        LoginItem.IsPass = false;
                        ClockIn.CurrClockIn.ShowLoginPage();
                    }
                    else if (sMsg.Contains("System.Net.WebException"))
                    {
                        await DisplayAlert(AppResources.Warning, AppResources.NetNoLink, AppResources.Confirm);
                        LoginItem.IsPass = false;
                        ClockIn.CurrClockIn.ShowLoginPage();
                    }
                    else
                    {
                        // Splits on each newline character and shows only the first piece; for
                        // example "Login failed\r\nat X()" shows "Login failed".
                        string[] sErrorDetail = sMsg.Split(System.Environment.NewLine.ToCharArray());
                        await DisplayAlert(AppResources.Warning, sErrorDetail[0], AppResources.Confirm);
                        LoginItem.IsPass = false;
                        ClockIn.CurrClockIn.ShowLoginPage();
                    }
                    return;
                }
                // Set before the version check, so each rejecting branch below must set it back to
                // false.
                bIsLogin = true;
                var args = new object[1] { 1003 };
                // A string result carries error text; any other result is read as an object array
                // whose indexes 0 to 4 are used below.
                var oVersion = DependencyService.Get<FuncInterface>().GetXmlData2(oLogin, "CheckAppVersion", args, false, "EipAppInfo");
                if (oVersion.GetType() != typeof(string))
                {
                    // Removes every "CI" from the first element before parsing; for example "CI42"
                    // gives 42, and text that is still not numeric makes Convert.ToInt32 throw.
                    iReSerVer = Convert.ToInt32(Convert.ToString(((object[])oVersion)[0]).Replace("CI", ""));   //取得驗證版號
                    // The returned number is accepted when it equals iServerVer or one of three
                    // fixed values.
                    if (iServerVer == iReSerVer || iReSerVer == 20160810 || iReSerVer == 20190722 || iReSerVer == 20191122)
                    {
                        Parameter.Version = (string)((object[])oVersion)[1];          //取得系統版本號
                        // Index 2 chooses between checking the index 3 flag and showing the index
                        // 4 text as a rejection message.
                        if ((bool)((object[])oVersion)[2])                            //EIP正式版或非正式版
                        {
                            if ((bool)((object[])oVersion)[3]) bIsLogin = true;       //驗證最新版路
                            else
                            {
                                // Every rejection follows the same steps: alert, clear bIsLogin,
                                // clear IsPass on oLogin and LoginItem only when PassKeep is set,
                                // persist oLogin, then show the login page.
                                await DisplayAlert(AppResources.Warning, AppResources.LoginError_1, AppResources.Confirm);
                                bIsLogin = false;
                                if (oLogin.PassKeep)
                                {
                                    oLogin.IsPass = false;
                                    LoginItem.IsPass = false;
                                }
                                await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
                                ClockIn.CurrClockIn.ShowLoginPage();
                                return;
                            }
                        }
                        else
                        {
                            await DisplayAlert(AppResources.Warning, (string)((object[])oVersion)[4], AppResources.Confirm);
                            bIsLogin = false;
                            if (oLogin.PassKeep)
                            {
                                oLogin.IsPass = false;
                                LoginItem.IsPass = false;
                            }
                            await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
                            ClockIn.CurrClockIn.ShowLoginPage();
                            return;
                        }
                    }
                    else
                    {
                        bIsLogin = false;
                        // The two numbers are known to differ here, so exactly one of the two
                        // alerts shows, and only the first one names both numbers.
                        if (iServerVer > iReSerVer)
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert(AppResources.Warning, string.Format(AppResources.CheckVer1, iReSerVer.ToString(), iServerVer.ToString()), AppResources.Confirm);
                        }
                        else if (iServerVer < iReSerVer)
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert(AppResources.Warning, AppResources.CheckVer, AppResources.Confirm);
                        }
                        if (oLogin.PassKeep)
                        {
                            oLogin.IsPass = false;
                            LoginItem.IsPass = false;
                        }
                        await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
                        ClockIn.CurrClockIn.ShowLoginPage();
                        return;
                    }
                }
                else
                {
                    // Cuts the text at "Stack trace:" when the marker appears after the start; for
                    // example "Timeout Stack trace: ..." becomes "Timeout ", while a match at
                    // position 0 leaves the text whole.
                    if (oVersion.ToString().IndexOf("Stack trace:", StringComparison.Ordinal) > 0)
                    {
                        oVersion = oVersion.ToString().Substring(0, oVersion.ToString().IndexOf("Stack trace:", StringComparison.Ordinal));
                    }
                    await DisplayAlert(AppResources.Warning, (string)oVersion, AppResources.Confirm);
                    bIsLogin = false;
                    if (oLogin.PassKeep)
                    {
                        oLogin.IsPass = false;
                        LoginItem.IsPass = false;
                    }
                    await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
                    ClockIn.CurrClockIn.ShowLoginPage();
                }
            }
        }
    }
}
