/*
 * Lets a logged-in user change the password, then logs in again with the new value and runs the
 * app version check before leaving the page. The constructor builds the form once. BtnSave_Clicked
 * checks the input locally and calls the FuncInterface service. On success it writes the new
 * password into both LoginItem and oLogin before awaiting CheckVersion, so the later Login and
 * WriteParaLogin calls carry the new password. CheckVersion ends on either the login page or
 * ShowHomePage, and the entries are cleared on every path through the click handler.
 */
using Acr.UserDialogs;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ClockIn
{
    /// <summary>
    /// Page for changing the login password: verifies the old password locally, sends old and new
    /// to the service, then logs in again, checks the app version and loads the parameters before
    /// returning to the home page.
    /// </summary>
    public class PwdModify : BasePage
    {
        /// <summary>
        /// The three masked inputs are fields rather than locals because BtnSave_Clicked and
        /// EntryEmpty read and clear them after the constructor has finished.
        /// </summary>
        Entry txtPwdOld, txtPwdNew, txtPwdNewCheck;

        /// <summary>
        /// The empty instance from the initializer is replaced in the constructor and again on each
        /// save click. Its Password is overwritten after a successful change, so the Login call in
        /// CheckVersion receives the new password.
        /// </summary>
        wbsLoginItem oLogin = new wbsLoginItem();
        public PwdModify()
        {
            oLogin = ChangeClass();                         // 帶出已登入的帳號資料

            Title = Resx.AppResources.PwdModify;            // 設定表頭Title

            var lblPwd = new Label                          // 原始密碼
            {
                Text = Resx.AppResources.PwdOld + "：",
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = Color.Black,
            };

            var lblPwdNew = new Label                          // 新密碼
            {
                Text = Resx.AppResources.PwdNew + "：",
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = Color.Black,
            };

            var lblPwdNew2 = new Label                          // 新密碼確認
            {
                Text = Resx.AppResources.PwdNewCheck + "：",
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = Color.Black,
            };

            txtPwdOld = new Entry                       // 原始密碼資料
            {
                Placeholder = Resx.AppResources.EnterPwdOld,
                IsPassword = true,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            txtPwdNew = new Entry                       // 新密碼資料
            {
                Placeholder = Resx.AppResources.EnterPwdNew,
                IsPassword = true,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            txtPwdNewCheck = new Entry                      // 新密碼確認資料
            {
                Placeholder = Resx.AppResources.EnterPwdNewCheck,
                IsPassword = true,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            // Entry文字顏色
            txtPwdOld.TextColor = Color.FromHex("#7B7B7B");
            txtPwdOld.BackgroundColor = Color.FromHex("#F0F0F0");

            txtPwdNew.TextColor = Color.FromHex("#7B7B7B");
            txtPwdNew.BackgroundColor = Color.FromHex("#F0F0F0");

            txtPwdNewCheck.TextColor = Color.FromHex("#7B7B7B");
            txtPwdNewCheck.BackgroundColor = Color.FromHex("#F0F0F0");

            var btnSave = new Button                          // 儲存按鈕
            {
                Text = Resx.AppResources.SaveModify,
                TextColor = Color.White,
                BackgroundColor = Color.FromHex("#007B8B"),
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            }; btnSave.Clicked += BtnSave_Clicked;

            // Three auto-height rows, one per password. Column 0 sizes to the widest label and
            // column 1 takes the remaining width for the entries.
            Grid dataGrid = new Grid
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                RowDefinitions = {
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto },
                        },
                ColumnDefinitions = {
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                        }
            };

            // Children.Add(view, left, right, top, bottom) uses exclusive right and bottom bounds.
            // So (0, 1, 0, 1) puts this label in column 0, row 0, and each entry goes in column 1
            // of its label's row.
            dataGrid.Children.Add(lblPwd, 0, 1, 0, 1);
            dataGrid.Children.Add(lblPwdNew, 0, 1, 1, 2);
            dataGrid.Children.Add(lblPwdNew2, 0, 1, 2, 3);
            dataGrid.Children.Add(txtPwdOld, 1, 2, 0, 1);
            dataGrid.Children.Add(txtPwdNew, 1, 2, 1, 2); 
            dataGrid.Children.Add(txtPwdNewCheck, 1, 2, 2, 3);

            // Device.OnPlatform takes the iOS, Android and Windows Phone values in that order, so
            // the top padding is 10 on iOS and 0 elsewhere.
            StackLayout layout = new StackLayout
            {
                Padding = new Thickness(20, Device.OnPlatform(10, 0, 0), 20, 0),
                Children = { dataGrid }
            };

            StackLayout layoutBtn = new StackLayout
            {
                Padding = new Thickness(20, Device.OnPlatform(10, 0, 0), 20, 0),
                Children = { { btnSave } }
            };

            // 實際顯示內容
            Content = new StackLayout
            {
                BackgroundColor = Color.White,
                Children = { layout, layoutBtn }
            };

        }

        /// <summary>
        /// Only calls the base, because the page content is built once in the constructor and not
        /// on each appearance.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
        }

        async void BtnSave_Clicked(object sender, EventArgs e)
        {
            // 比對登入時的密碼
            oLogin = ChangeClass();                         // 帶出已登入的帳號資料
            // The old password is compared with the copy held on the device, with no service call.
            // An untouched entry has null Text, which differs from any non-empty stored password,
            // so a blank field fails here.
            if (txtPwdOld.Text != oLogin.Password)
            {
                // The message template's {0} placeholder is filled with the account name.
                await DisplayAlert(Resx.AppResources.Warning, Resx.AppResources.Err_PwdModify.Replace("{0}", oLogin.Account), Resx.AppResources.Confirm);
                EntryEmpty();
                return;
            }

            // 核對新密碼輸入是否相同
            if (txtPwdNew.Text != txtPwdNewCheck.Text)
            {
                // Only equality is tested, so two untouched entries, both null, pass this check.
                await DisplayAlert(Resx.AppResources.Warning, Resx.AppResources.Err_PwdModify2, Resx.AppResources.Confirm);
                EntryEmpty();
                return;
            }

            // 密碼修改提示存檔中
            UserDialogs.Instance.ShowLoading("Loading", MaskType.Gradient);

            // ****************** WebService傳回值 ********************
            object[] oLPost = new object[] { txtPwdOld.Text, txtPwdNew.Text };
            // The service call is synchronous and runs while the loading mask is shown. Element 0
            // of the reply is read as a status code: 0 shows the text in element 1, and 1 means
            // the change was accepted.
            object[] oLReturn = (object[])DependencyService.Get<FuncInterface>().ChangePassword(oLogin, oLPost);
            switch (Convert.ToInt32(oLReturn[0]))
            {
                // Web Service 抓不到
                case 0:
                    // The mask is removed before the alert is awaited, so the alert is not
                    // covered.
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert(Resx.AppResources.Warning, Convert.ToString(oLReturn[1]), Resx.AppResources.Confirm);
                    
                    break;
                // 密碼修改成功
                case 1:
                    LoginItem.Password = txtPwdNew.Text;                    // 若修改成功，將密碼暫存，以免密碼為暫存，被其他頁面登入時，密碼時錯誤而踢出
                    // oLogin is updated as well because CheckVersion passes this object to Login
                    // and to WriteParaLogin.
                    oLogin.Password = txtPwdNew.Text;

                    // The loading mask stays up through the re-login and version check and is
                    // hidden only after CheckVersion returns.
                    await CheckVersion();
                    UserDialogs.Instance.HideLoading();
                    break;
            }
            // 清空輸入欄位
            EntryEmpty();
        }

        /// <summary>
        /// 重新登入並檢查版本
        /// </summary>
        private async Task CheckVersion()
        {
            // bIsLogin is state shared with the base page. When it is already true, the whole
            // re-login and version check is skipped and the method returns without navigating or
            // showing the success message.
            if (!bIsLogin)
            {
                // Login runs on a worker thread so the blocking call does not hold the UI thread.
                // Its reply array carries the success flag at index 0 and a message at index 2.
                object[] sCheckData = (object[])(await Task.Run(() => Login(oLogin)));                         // 判斷是否能正常登入
                Boolean bReturn = Convert.ToBoolean(sCheckData[0]);                                       // 是否可正常登入
                string sMsg = Convert.ToString(sCheckData[2]);                                           // 訊息內容
                if (!bReturn)                                                                               // 不可登入
                {
                    // A failed re-login goes straight to the login page without an alert.
                    ClockIn.CurrClockIn.ShowLoginPage();
                }
                else                                                                                        // 可登入
                {
                    // Set before the version check runs, so it stays true whichever branch
                    // follows.
                    bIsLogin = true;
                    //判斷 版號是否正確
                    Object[] obj = new Object[] { 1003 };
                    // The reply is an object array. Element 0 holds either error text or the
                    // server version string, element 1 a version value, elements 2 and 3 flags,
                    // and element 4 a message.
                    object oReturnVer = DependencyService.Get<FuncInterface>().GetXmlData2(oLogin, "CheckAppVersion", obj, false, "EipAppInfo");
                    Object[] arrReturnVer = (Object[])(oReturnVer);

                    // Service failures arrive as text in element 0 rather than as exceptions, so
                    // they are detected by substring. This branch also clears LoginItem.IsPass
                    // before returning to the login page.
                    if (Convert.ToString(arrReturnVer[0]).Contains("404: NotFound"))
                    {
                        await DisplayAlert(Resx.AppResources.Warning, Resx.AppResources.WebServiceError, Resx.AppResources.Confirm);
                        LoginItem.IsPass = false;
                        ClockIn.CurrClockIn.ShowLoginPage();
                    }
                    else if (Convert.ToString(arrReturnVer[0]).Contains(" Error! \r\n"))
                    {
                        await DisplayAlert(Resx.AppResources.Warning, string.Format(Resx.AppResources.CheckVer2, arrReturnVer[0].ToString()), Resx.AppResources.Confirm);
                        ClockIn.CurrClockIn.ShowLoginPage();
                    }
                    else
                    {
                        // If either flag at index 2 or 3 is false, the service's message is shown
                        // and the login is written back with IsPass false on both objects.
                        if (!Convert.ToBoolean(arrReturnVer[2]) || !Convert.ToBoolean(arrReturnVer[3]))
                        {
                            await DisplayAlert(Resx.AppResources.Warning, Convert.ToString(arrReturnVer[4]), Resx.AppResources.Confirm);
                            oLogin.IsPass = false;
                            LoginItem.IsPass = false;
                            await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
                            ClockIn.CurrClockIn.ShowLoginPage();
                        }
                        else
                        {
                            if (Convert.ToString(arrReturnVer[0]) != "")
                            {
                                // The CI prefix is stripped before parsing, so "CI123" becomes
                                // 123. A remainder that is not an integer makes Convert.ToInt32
                                // throw a FormatException.
                                iReSerVer = Convert.ToInt32(Convert.ToString(arrReturnVer[0]).Replace("CI", ""));

                                // iServerVer is set outside this file. Besides an exact match with
                                // the parsed value, three fixed values are also accepted as a
                                // match.
                                if (iServerVer == iReSerVer || iReSerVer == 20160810 || iReSerVer == 20190722 || iReSerVer == 20191122)
                                {
                                    // bReturn is always true inside this branch, so only PassKeep
                                    // decides whether IsPass is saved as true.
                                    if (bReturn && oLogin.PassKeep)
                                    {
                                        oLogin.IsPass = true;
                                        // IsPass is kept only when the user chose to keep the
                                        // password; it is written to storage and then the home
                                        // page follows.
                                        LoginItem.IsPass = true;       //一定要，否則登出時會自動登入失敗
                                    }
                                    else
                                    {
                                        oLogin.IsPass = false;
                                        LoginItem.IsPass = false;       //一定要，否則登出時會自動登入失敗
                                    }
                                    await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
                                    // Parameter.Version takes element 1 of the reply, not the
                                    // parsed number from element 0.
                                    Parameter.Version = Convert.ToString(arrReturnVer[1]);

                                    await DisplayAlert(Resx.AppResources.PwdModify, Resx.AppResources.PwdModifySuccess, Resx.AppResources.Confirm);
                                    await ShowHomePage();
                                }

                                else
                                {
                                    // Equal values were handled above, so exactly one warning
                                    // shows. CheckVer appears when the reply's number is higher;
                                    // otherwise CheckVer1 is filled with the reply's value and
                                    // then the local one.
                                    if (iServerVer < iReSerVer)
                                    {
                                        await DisplayAlert(Resx.AppResources.Warning, Resx.AppResources.CheckVer, Resx.AppResources.Confirm);                                
                                    }
                                    else if (iServerVer > iReSerVer)
                                    {
                                        await DisplayAlert(Resx.AppResources.Warning, string.Format(Resx.AppResources.CheckVer1, iReSerVer.ToString(), iServerVer.ToString()), Resx.AppResources.Confirm);
                                    }

                                    // IsPass is cleared only when PassKeep is set. Otherwise
                                    // oLogin is written back with whatever IsPass it already had.
                                    if (oLogin.PassKeep)
                                    {
                                        oLogin.IsPass = false;
                                        LoginItem.IsPass = false;
                                    }
                                    await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
                                    ClockIn.CurrClockIn.ShowLoginPage();
                                }
                            }
                            else if (Convert.ToString(arrReturnVer[1]) != "")//表示有回傳新版號
                            {
                                // Reached when element 0 is empty but element 1 is not. No version
                                // comparison is made, and the same save, success alert and home
                                // page steps as a match are run.
                                if (bReturn && oLogin.PassKeep)
                                {
                                    oLogin.IsPass = true;
                                    LoginItem.IsPass = true;       //一定要，否則登出時會自動登入失敗
                                }
                                else
                                {
                                    oLogin.IsPass = false;
                                    LoginItem.IsPass = false;       //一定要，否則登出時會自動登入失敗
                                }

                                await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
                                Parameter.Version = Convert.ToString(arrReturnVer[1]);

                                await DisplayAlert(Resx.AppResources.PwdModify, Resx.AppResources.PwdModifySuccess, Resx.AppResources.Confirm);
                                await ShowHomePage();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 取得設備參數後回到首頁：首頁的頁籤讀取人員資料，從強制變更密碼進來時尚未取得。
        /// </summary>
        private async Task ShowHomePage()
        {
            // GetParam returns an array whose element 0 is a success flag and element 1 the
            // message shown on failure.
            Object[] oObj = await GetParam();
            if (Convert.ToBoolean(oObj[0]))
            {
                // On success control passes to CurrClockIn.Logout(3); on failure the page stays
                // open and only the message is shown.
                ClockIn.CurrClockIn.Logout(3);
            }
            else    // 拿參數表異常
            {
                await DisplayAlert(Resx.AppResources.Warning, Convert.ToString(oObj[1]), Resx.AppResources.Confirm);
            }
        }

        /// <summary>
        /// Called after both validation failures and at the end of every save click, so all three
        /// passwords must be typed again for another attempt.
        /// </summary>
        private void EntryEmpty()
        {
            txtPwdNew.Text = "";
            txtPwdNewCheck.Text = "";
            txtPwdOld.Text = "";
        }
    }
}
