/*
 * Sets up the application and its root page, and offers static access to itself so pages can
 * switch the root. At construction it loads the saved login settings into the static LoginItem. It
 * then opens the login flow with view code 5 when those settings are complete and remembered, or
 * with code 2 when they are not. It also keeps one shared CancellationTokenSource that is
 * cancelled on sleep and recreated on resume. On iOS, resuming on a different day from
 * BasePage.sClockDate replaces the root with HomePage.
 */
using ClockIn.Resx;
using System;
using System.Threading;
using Xamarin.Forms;

namespace ClockIn
{
    public class ClockIn : Application
    {
        private wbsLoginItem oLogin = new wbsLoginItem();
        /// <summary>
        /// Set in the constructor so other pages can call ShowLoginPage and Logout on the running
        /// instance.
        /// </summary>
        public static ClockIn CurrClockIn;
        public static Page GetMainPage(int iLoginViews)
        {
            var navPage = new NavigationPage(new LoginPage(iLoginViews))
            {
                BarBackgroundColor = Color.FromHex("007B8B")
            };
            return navPage;
        }
        public static string wifiMac;
        public static string tmpDate;

        private bool bIsPass, bPreData;
        public ClockIn()
        {
            // The root page of your application
            CurrClockIn = this;
            GetEntryValue();
            // CheckLoginInfo reads the LoginItem values that GetEntryValue has just filled, so
            // that call must come first.
            if (CheckLoginInfo())
                MainPage = GetMainPage(5);
            else
                MainPage = GetMainPage(2); 
        }

        /// <summary>
        /// Returns true only when Url, DBName, Account and Password are all non-empty, PassKeep is
        /// true, and Url parses as an absolute http or https address; a Url without a scheme fails
        /// the absolute parse.
        /// </summary>
        private bool CheckLoginInfo()
        {
            bool bRet = true;
            if (string.IsNullOrEmpty(LoginItem.Url) || string.IsNullOrEmpty(LoginItem.DBName) ||
                string.IsNullOrEmpty(LoginItem.Account) || string.IsNullOrEmpty(LoginItem.Password) || LoginItem.PassKeep==false)
            {
                bRet = false;
            }
            if (bRet)
            {
                System.Uri uriResult;
                bool uriBOOL = System.Uri.TryCreate(LoginItem.Url, System.UriKind.Absolute, out uriResult)
                           && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
                if (!uriBOOL)
                {
                    bRet = false;
                }
            }
            return bRet;
        }

        public void ShowLoginPage()
        {
            MainPage = GetMainPage(2);
        }

        /// <summary>
        /// View codes 4 and 3 only swap the root page. Any other code clears PassKeep on the loaded
        /// settings and starts persisting them without waiting, then shows the login flow with that
        /// code.
        /// </summary>
        public void Logout(int iLoginViews = 0)
        {
            if (iLoginViews==4)
                MainPage = new NavigationPage(new PwdModify());
            else if (iLoginViews == 3)
                MainPage = new HomePage();
            else
            {
                oLogin.PassKeep = false;
                DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
                MainPage = GetMainPage(iLoginViews);
            }
        }
            

        /// <summary>
        /// Consumers must read this field again after a resume, because a token taken before sleep
        /// stays cancelled and its source is disposed.
        /// </summary>
        public static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        protected override void OnStart()
        {
            // Handle when your app starts

            base.OnStart();
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps

            base.OnSleep();
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
            }
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
            base.OnResume();
            // Recreated only when OnSleep has set it to null.
            if (cancellationTokenSource == null)
            {
                cancellationTokenSource = new CancellationTokenSource();
            }
            if (Device.RuntimePlatform == Device.iOS)
            {
                if (!string.IsNullOrEmpty(BasePage.sClockDate))
                {
                    string LastDate = BasePage.sClockDate;
                    var now = DateTime.Now;
                    string dateString = now.Date.ToString("yyyyMMdd");
                    // Both sides are compared as yyyyMMdd strings, so a value stored on an earlier
                    // day no longer matches.
                    if (LastDate != dateString)
                    {
                        MainPage = new HomePage();
                    }
                }
            }
        }

        private void GetEntryValue()
        {
            try
            {
                // Blocks on .Result until the stored settings are read. It copies every field
                // except Lang into LoginItem, and any exception leaves PassKeep false, so
                // CheckLoginInfo then fails.
                oLogin = DependencyService.Get<FuncInterface>().GetParaLogin("oLoginItemDB.xml").Result;
                LoginItem.Url = oLogin.Url;
                LoginItem.DBName = oLogin.DBName;
                LoginItem.Account = oLogin.Account;
                LoginItem.Password = oLogin.Password;
                LoginItem.PassKeep = oLogin.PassKeep;
                LoginItem.IsPass = oLogin.IsPass;
                LoginItem.ClockInSpot = oLogin.ClockInSpot;
                LoginItem.DefPage = oLogin.DefPage;
            }
            catch
            {
                LoginItem.PassKeep = false;
            }
        }
    }
}
