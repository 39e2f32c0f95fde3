// One test a job: start, settings, sign in, menu, sleep and resume.
using Xunit;

namespace ClockIn.Tests
{
    public class SignInJobs
    {
        [Fact]
        public void Start_WithoutSavedSignInOpensSettings_WithSavedOneSignsInByItself()
        {
            using (var s = Server.Start())
            {
                string home;
                using (var p = new Phone())
                {
                    // Without a saved sign-in, the first screen is the settings page, and its
                    // first entry is the server address.
                    Assert.Contains("登入設定", p.WaitFor("[1] entry (請輸入網址): "));
                    p.Fill(s.Url, "DEMO", "A001", "1234");
                    p.Do("tap 登入").WaitFor("tabs:");
                    // A new Phone on the same home folder starts with whatever the app saved.
                    home = p.Home;
                }
                // With the saved sign-in, the app reaches the tabs with no typing and shows the
                // account's name.
                using (var p = new Phone(home))
                    Assert.Contains("姓名：王小明", p.WaitFor("tabs:"));
            }
        }

        [Fact]
        public void Settings_SaveWithoutKeepingThePassword_CancelKeepsTheSaved()
        {
            using (var s = Server.Start())
            using (var p = new Phone())
            {
                p.WaitFor("登入設定");
                p.Do("type 請輸入網址=" + s.Url).Do("type 請輸入資料庫名稱=DEMO").Do("type 請輸入帳號=A001").Do("type 請輸入密碼=1234");
                p.Do("tap switch: on").WaitFor("switch: off");
                var login = p.Do("tap 儲存").WaitFor("button: 登入");
                Assert.Contains("entry (請輸入帳號): A001", login);
                // The colon is followed directly by a newline, so the password entry is empty.
                Assert.Contains("entry (請輸入密碼): \n", login);
                // The switch was turned off before saving, so the settings keep the account but
                // record PassKeep false and no password.
                Assert.Contains("<PassKeep>false</PassKeep>", p.Saved);
                Assert.DoesNotContain("1234", p.Saved);

                p.Do("tap setting.png").WaitFor("entry (請輸入帳號): A001");
                // Cancel after typing another account must discard it, both on screen and in the
                // saved settings.
                p.Do("type 請輸入帳號=B999").Do("tap 取消").WaitFor("button: 登入");
                Assert.Contains("entry (請輸入帳號): A001", p.Screen);
                Assert.Contains("<Account>A001</Account>", p.Saved);
            }
        }

        [Fact]
        public void SignIn_OpensTheHomePageWithItsTabs()
        {
            using (var s = Server.Start())
            using (var p = Phone.SignIn(s))
            {
                var home = p.WaitFor("picker");
                Assert.Contains("tabs: [1] *GPS打卡* [2] WIFI打卡 [3] 打卡紀錄", home);
                Assert.Contains("工號：E0001", home);
                // The photo address is built from the server address and the account, so A001
                // gives A001.png.
                Assert.Contains("image: " + s.Url + "/Upload/comGroupPerson/A001.png", home);
            }
        }

        [Fact]
        public void Menu_ItemsAboutPageAndLogout()
        {
            using (var s = Server.Start())
            using (var p = Phone.SignIn(s))
            {
                var menu = p.Do("menu").WaitFor("menu: Menu");
                // Matching between bars keeps one item from passing as part of a longer one.
                foreach (var item in new[] { "GPS打卡", "WIFI打卡", "打卡紀錄", "出勤紀錄", "地址變更", "密碼變更", "關於", "登出" })
                    Assert.Contains("| " + item + " |", menu);
                p.Do("tap 打卡紀錄").WaitFor("*打卡紀錄*");
                Assert.Contains("示例軟件科技有限公司", p.Do("menu").Do("tap 關於").WaitFor("== Version: 2023.08.22"));
                // Logging out returns to the sign-in page with the account kept, the password
                // cleared and keep-password saved off.
                var login = p.Do("menu").Do("tap 登出").WaitFor("button: 登入");
                Assert.Contains("entry (請輸入帳號): A001", login);
                Assert.Contains("entry (請輸入密碼): \n", login);
                Assert.Contains("<PassKeep>false</PassKeep>", p.Saved);
            }
        }

        [Fact]
        public void SleepAndResume_TheAppGoesOnWhereItWas()
        {
            using (var s = Server.Start())
            using (var p = Phone.SignIn(s))
            {
                p.Do("tap 打卡紀錄").WaitFor("*打卡紀錄*");
                p.Do("home").WaitFor("(in background)");
                Assert.Contains("*打卡紀錄*", p.Do("resume").WaitFor(x => !x.Contains("(in background)"), "the app in front"));
                // Sleeping and resuming must leave the records tab in front and log no errors.
                Assert.Empty(p.Errors);
            }
        }
    }
}
