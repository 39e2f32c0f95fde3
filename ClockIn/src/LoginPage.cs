/*
 * Builds the sign-in form and runs the login round trip. The constructor lays out the controls
 * through BindContent and, unless the mode is 5, asks for location permission. OnAppearing then
 * fills the fields from the stored login through GetEntryValue and, in mode 5, calls DoLogin once.
 * DoLogin races CheckLogin against a 30-second delay with a shared cancellation source. On success
 * it loads device parameters with GetParam and makes HomePage the app's main page; on failure it
 * maps the result text to an alert or to the password change page. LoadSettingPage opens settings
 * modally and copies account and password back into the fields when settings raises LoginSetting.
 */
using Acr.UserDialogs;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ClockIn
{
    /// <summary>
    /// Sign-in screen; iViews picks the flow: 5 signs in automatically on first appearing and skips
    /// the location permission request, 0 clears a remembered password, 1 opens settings first.
    /// </summary>
    public class LoginPage : BasePage
    {
        private Entry txtID;
        private Entry txtPW;
        private ScrollView scvLogin;
        private bool bIsLoading = false;
        /// <summary>
        /// Stored login filled by ChangeClass in GetEntryValue; DoLogin updates its IsPass flag and
        /// copies its DefPage into sCurrentPage before showing HomePage.
        /// </summary>
        private wbsLoginItem oLogin = new wbsLoginItem();

        /// <summary>
        /// Flow mode, defaulting to 2; GetEntryValue has no branch for 2, so that mode only fills
        /// the fields and waits for the user.
        /// </summary>
        private int iLoginViews = 2;

        public LoginPage(int iViews = 2)
        {
            bIsLogin = true;
            iLoginViews = iViews;
            this.ToolbarItems.Add(new ToolbarItem()
            {
                Icon = "setting.png",
                Order = ToolbarItemOrder.Primary,
                Command = new Command(async () => { await LoadSettingPage(); })
            });

            BindContent();

            // Mode 5 signs in automatically, so it does not prompt for location permission here.
            if (iLoginViews != 5)
                CheckAndRequestLocationPermission();
        }
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // The fields are filled first so the stored account is in place before any automatic
            // sign-in below.
            await GetEntryValue();

            // Mode 5 signs in by itself on the first appearance only.
            if (iLoginViews == 5)
            {
                // Reset to 2 before logging in, so later appearances (for example after returning
                // from a pushed page) do not sign in again.
                iLoginViews = 2;
                await DoLogin();
            }
        }
        /// <summary>
        /// Builds the layout: logo, then a two-column grid with labels in the auto-width column and
        /// entries in the star column, then the login button. The page title shows the app version
        /// from the DeviceInterFace dependency service.
        /// </summary>
        public void BindContent()
        {
            Image img = new Image
            {
                HorizontalOptions = LayoutOptions.Start,
                Source = ImageSource.FromFile("title.png")
            };


            Label lbID = new Label
            {
                Text = global::ClockIn.Resx.AppResources.Account,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = Color.FromHex("#7B7B7B")
            };

            txtID = new Entry()
            {
                Placeholder = global::ClockIn.Resx.AppResources.EnterAccount,
                TextColor = Color.FromHex("#7B7B7B"),
                BackgroundColor = Color.FromHex("#F0F0F0")
            };

            Label lbPW = new Label
            {
                Text = global::ClockIn.Resx.AppResources.Password,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = Color.FromHex("#7B7B7B")
            };

            txtPW = new Entry()
            {
                Placeholder = global::ClockIn.Resx.AppResources.EnterPassword,
                IsPassword = true,
                TextColor = Color.FromHex("#7B7B7B"),
                BackgroundColor = Color.FromHex("#F0F0F0")
            };
             
            // 定義登入按鈕
            Button btnLogin = new Button
            {
                Text = global::ClockIn.Resx.AppResources.Login,
                TextColor = Color.White,
                BackgroundColor = Color.FromHex("#007B8B"),
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            StackLayout stackBtn = new StackLayout
            {
                Padding = new Thickness(20, 0, 20, 0),
                Children = { btnLogin }
            };
            btnLogin.Clicked += LoginButton_Clicked;

            // 定義Grid格
            Grid gridLogin = new Grid
            {
                ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                        },
                Children =
                    {
                        {lbID,0,0 },
                        {lbPW,0,1 },
                        {txtID,1,0 },
                        {txtPW,1,1 },
                    },
                Padding = 20
            };

            // 抓V.code
            string strVersion = DependencyService.Get<DeviceInterFace>().GetAppVersion();
            Title = "Version: " + strVersion;

            // 定義介面
            scvLogin = new ScrollView()
            {
                Padding = new Thickness(10, Device.OnPlatform(20, 10, 10), 10, 5),
                BackgroundColor = Color.White,
                Content = new StackLayout
                {
                    Children =
                    {
                        img,
                        gridLogin,
                        stackBtn
                    }
                }
            };

            Content = scvLogin;
        }

        /// <summary>
        /// An empty or null password stops here with an alert. Otherwise the entered account and
        /// password are copied into the shared LoginItem before DoLogin runs.
        /// </summary>
        private async void LoginButton_Clicked(object sender, EventArgs e)
        {
            if (txtPW.Text == "" || txtPW.Text == null)
            {
                // 空白就跳視窗
                await DisplayAlert(global::ClockIn.Resx.AppResources.Warning
                                 , global::ClockIn.Resx.AppResources.ErrorPwd
                                 , global::ClockIn.Resx.AppResources.Confirm);
            }
            else
            {
                Flag.SpotSettingPage = false;
                LoginItem.Account = txtID.Text;
                LoginItem.Password = txtPW.Text;

                await DoLogin();
            }
        }

        private async Task DoLogin()
        {
            UserDialogs.Instance.ShowLoading("登入中，請稍後...", MaskType.Black);
            try
            {
                // 30秒timeout
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));

                // 優化timeout
                if (ClockIn.cancellationTokenSource == null)
                {
                    ClockIn.cancellationTokenSource = new CancellationTokenSource();
                }
                else if (ClockIn.cancellationTokenSource.IsCancellationRequested)
                {
                    // 如果已取消，則重新創建
                    ClockIn.cancellationTokenSource.Dispose();
                    ClockIn.cancellationTokenSource = new CancellationTokenSource();
                }

                // WhenAny returns whichever task finishes first; CheckLogin itself keeps running
                // unless it observes the token.
                var resultTask = await Task.WhenAny(CheckLogin(ClockIn.cancellationTokenSource.Token), timeoutTask);
                if (resultTask == timeoutTask)
                {
                    // Signals the token passed to CheckLogin, then throws so the TimeoutException
                    // handler below shows the connection message.
                    ClockIn.cancellationTokenSource.Cancel();
                    throw new TimeoutException();
                }

                // resultTask has already completed, so this await returns at once. If CheckLogin
                // faulted, its exception is rethrown here and reaches the general catch.
                object[] objArr = await (Task<object[]>)resultTask;

                // Slots used from CheckLogin's result: [3] true skips all handling below, [0] is
                // login success, [1] is whether the server was reached, and [2] is the result or
                // error text.
                if (!Convert.ToBoolean(objArr[3]))
                {
                    bool bLoginFlag = Convert.ToBoolean(objArr[0]);
                    bool ConnectionFlag = Convert.ToBoolean(objArr[1]);
                    string strResult = Convert.ToString(objArr[2]);

                    if (bLoginFlag)
                    {
                        oLogin.IsPass = true;
                        LoginItem.IsPass = true;

                        // 執行取得設備參數
                        Object[] oObj = await GetParam();

                        if (Convert.ToBoolean(oObj[0]))
                        {
                            UserDialogs.Instance.HideLoading();

                            sCurrentPage = oLogin.DefPage;
                            // Replacing MainPage removes this login page and its navigation stack,
                            // rather than pushing HomePage on top.
                            Application.Current.MainPage = new HomePage();
                        }
                        else    // 拿參數表異常
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert(global::ClockIn.Resx.AppResources.Warning
                                             , Convert.ToString(oObj[1])
                                             , global::ClockIn.Resx.AppResources.Confirm);
                        }
                    }
                    else
                    {
                        UserDialogs.Instance.HideLoading();

                        oLogin.IsPass = false;
                        LoginItem.IsPass = false;
                        // 跳出資安檢核偵測有動到web-api
                        if (ConnectionFlag)
                        {
                            if (strResult.Contains("PasswordRemindChangeException"))
                            {
                                await DisplayAlert(global::ClockIn.Resx.AppResources.Warning
                                                 , global::ClockIn.Resx.AppResources.LoginError_2
                                                 , global::ClockIn.Resx.AppResources.Confirm);
                                await Navigation.PushAsync(new PwdModify());
                            }
                            else if (strResult.Contains("InitialPasswordException"))
                            {
                                await DisplayAlert(global::ClockIn.Resx.AppResources.Warning
                                                 , global::ClockIn.Resx.AppResources.LoginError_3
                                                 , global::ClockIn.Resx.AppResources.Confirm);
                                await Navigation.PushAsync(new PwdModify());
                            }
                            else if (strResult.Contains("ErrorCode:10061"))
                            {
                                await DisplayAlert(global::ClockIn.Resx.AppResources.Warning
                                                 , global::ClockIn.Resx.AppResources.Err_Connection2
                                                 , global::ClockIn.Resx.AppResources.Confirm);
                            }
                            else if (strResult.Contains("無法開啟登入所要求的資料庫")
                                   || strResult.Contains("'groupId'不能為空"))
                            {
                                await DisplayAlert(global::ClockIn.Resx.AppResources.Warning
                                                 , global::ClockIn.Resx.AppResources.LoginError_Group
                                                 , global::ClockIn.Resx.AppResources.Confirm);
                            }
                            else
                            {
                                // Each newline character is a separator, so only the first line of
                                // a multi-line error is shown; "Bad request\r\nat X" displays "Bad
                                // request".
                                string[] strResults = strResult.Split(System.Environment.NewLine.ToCharArray());   // 有例外錯誤的顯示資訊
                                await DisplayAlert(global::ClockIn.Resx.AppResources.Warning, strResults[0], global::ClockIn.Resx.AppResources.Confirm);
                            }
                        }
                        else
                        {
                            // The server could not be reached, so a fixed connection message is
                            // shown instead of the result text.
                            await DisplayAlert(global::ClockIn.Resx.AppResources.Warning
                                            , "連線異常，請檢查網路及網站是否正常"
                                            , global::ClockIn.Resx.AppResources.Confirm);
                        }
                    }
                }
            }
            catch (TimeoutException)
            {
                // The alert adds a hint to restart the app after switching networks.
                UserDialogs.Instance.HideLoading();
                await DisplayAlert(global::ClockIn.Resx.AppResources.Warning
                                 , global::ClockIn.Resx.AppResources.Err_Connection2 + "\r\n如有切換網路請重啟APP"
                                 , global::ClockIn.Resx.AppResources.Confirm);
            }
            catch (Exception ex)
            {
                // Catches faults from CheckLogin, GetParam or navigation and shows the exception
                // message.
                UserDialogs.Instance.HideLoading();
                await DisplayAlert(global::ClockIn.Resx.AppResources.Warning, ex.Message, global::ClockIn.Resx.AppResources.Confirm);
            }
        }

        /// <summary>
        /// Runs only while the account field is empty, so text the user has typed survives later
        /// appearances. The remembered password is filled only if it was kept and the last login
        /// passed. After that, an empty account, or mode 1, opens settings; mode 0 clears the
        /// password field.
        /// </summary>
        private async Task GetEntryValue()
        {
            if (txtID.Text == null || txtID.Text == "")
            {
                oLogin = ChangeClass();
                txtID.Text = oLogin.Account;

                if (oLogin.PassKeep && oLogin.IsPass)
                {
                    txtPW.Text = oLogin.Password;
                }

                if (txtID.Text == null || txtID.Text == "")
                {
                    await LoadSettingPage();
                }
                else if (iLoginViews == 0)
                {
                    txtPW.Text = "";
                }
                else if (iLoginViews == 1)
                {
                    await LoadSettingPage();
                }
            }
        }

        /// <summary>
        /// OpenFlag blocks a second modal push while one push is still being awaited. The
        /// LoginSetting handler is attached whether or not this call pushed the page.
        /// </summary>
        private async Task LoadSettingPage()
        {
            SettingPage settingPage = new SettingPage();

            if (!OpenFlag)
            {
                OpenFlag = true;
                await Navigation.PushModalAsync(settingPage);
                OpenFlag = false;
            }

            settingPage.LoginSetting += (sender, e) =>
            {
                txtID.Text = LoginItem.Account;

                // If the password is not kept, both the field and LoginItem.Password are cleared,
                // so no password lingers in shared state.
                if (LoginItem.PassKeep)
                {
                    txtPW.Text = LoginItem.Password;
                }
                else
                {
                    txtPW.Text = "";
                    LoginItem.Password = "";
                }
            };
        }
    }
}
