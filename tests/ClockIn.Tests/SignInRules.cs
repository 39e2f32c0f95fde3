// The rules and error paths the sign-in rests on: the client check, the server's refusals, the
// version check against the server build, the permissions, the must-change accounts, the saved
// sign-in's one automatic try; and the menu and About page by server build, address flag and
// culture.
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ClockIn.Tests
{
    public class SignInRules
    {
        /// <summary>
        /// A004 has no punch rights, A002's password has expired and A003 is signing in for the
        /// first time; the build rows set the server below and above the app's 20230822.
        /// </summary>
        [Theory]
        [InlineData("A001", "", "DEMO", null, "密碼不可空白", null)]
        [InlineData("A001", "9999", "DEMO", null, "帳號或密碼錯誤，請重新輸入", null)]
        [InlineData("A001", "1234", "NODB", null, "資料庫名稱錯誤，請確認登入設定", null)]
        [InlineData("A001", "1234", "DEMO", "down", "連線異常，請檢查網路及網站是否正常", null)]
        [InlineData("A001", "1234", "DEMO", "serverBuild=\"20200101\"", "伺服器版本(20200101)與APP版本(20230822)不符，請更新伺服器", null)]
        [InlineData("A001", "1234", "DEMO", "serverBuild=\"20990101\"", "APP版本過舊，請更新APP", null)]
        [InlineData("A001", "1234", "DEMO", "formal=false", "伺服器為測試版，請洽系統管理員", null)]
        [InlineData("A001", "1234", "DEMO", "latest=false", "APP非最新版本，請更新後再登入", null)]
        [InlineData("A004", "1234", "DEMO", null, "無打卡權限，請洽系統管理員", null)]
        [InlineData("A002", "1234", "DEMO", null, "密碼已到期，請變更密碼", "== 密碼變更")]
        [InlineData("A003", "0000", "DEMO", null, "首次登入，請變更初始密碼", "== 密碼變更")]
        public void SignIn_IsRefusedWithItsMessage(string account, string password, string db, string edit, string message, string then)
        {
            // Rows with no edit or "down" use the plain server; any other edit is passed along
            // with the usual 09:00:00 clock.
            using (var s = edit == null || edit == "down" ? Server.Start() : Server.Start("09:00:00", edit))
            using (var p = new Phone())
            {
                // For "down" the address points at a free port where nothing listens, so the
                // request cannot connect.
                p.Fill(edit == "down" ? "http://127.0.0.1:" + Server.FreePort() : s.Url, db, account, password);
                var alert = p.Do("tap 登入").WaitFor("*** 警告");
                Assert.Contains("*** " + message + "\n", alert);
                // The sign-in button beneath the alert shows that the app stayed on the sign-in
                // page.
                Assert.Contains("button: 登入", alert);
                // Only the must-change accounts go on, and confirming opens the password change
                // page.
                if (then != null) p.Do("tap 確定").WaitFor(then);
            }
        }

        [Fact]
        public void SavedSignIn_MustChange_BackFromThePasswordPageTriesNoMore()
        {
            using (var s = Server.Start())
            {
                string home;
                using (var p = new Phone())
                {
                    // Filling the form is enough for the next start on this home to try signing in
                    // by itself.
                    p.Fill(s.Url, "DEMO", "A002", "1234");
                    home = p.Home;
                }
                using (var p = new Phone(home))
                {
                    p.WaitFor("密碼已到期，請變更密碼");
                    p.Do("tap 確定").WaitFor("button: 儲存變更");
                    p.Do("back").WaitFor("button: 登入");
                    // Gives a repeated automatic sign-in three seconds to raise an alert before
                    // the screen is checked.
                    System.Threading.Thread.Sleep(3000);
                    Assert.DoesNotContain("*** ", p.Do("show").WaitFor("button: 登入"));
                }
            }
        }

        [Theory]
        [InlineData("serverBuild=\"20190722\"", "LANG=C.UTF-8", "GPS打卡 打卡紀錄 出勤紀錄 密碼變更 關於 登出", "示例軟件科技有限公司")]
        [InlineData("changeAddr=false", "LANG=zh_CN.UTF-8", "GPS打卡 WIFI打卡 打卡紀錄 出勤紀錄 密碼變更 關於 登出", "示例软件科技有限公司")]
        public void Menu_ItemsFollowTheServerBuildAndAddressFlag_AboutFollowsTheCulture(string edit, string lang, string items, string about)
        {
            using (var s = Server.Start("09:00:00", edit))
            using (var p = Phone.SignIn(s, "A001", lang))
            {
                // The WIFI tab must appear exactly when the expected menu list includes WIFI打卡.
                bool wifi = items.Contains("WIFI");
                Assert.Equal(wifi, p.WaitFor("picker").Contains("[2] WIFI打卡"));
                var menu = p.Do("menu").WaitFor("menu: Menu");
                // Each capture is the name before "| RightArrow"; joined with spaces and compared
                // whole, the list checks both order and missing items. Build 20190722 drops WiFi
                // and address change, and changeAddr=false drops only address change.
                Assert.Equal(items, string.Join(" ", Regex.Matches(menu, @"\| (\S+) \| RightArrow").Cast<Match>().Select(m => m.Groups[1].Value)));
                // The zh_CN culture shows the company name in simplified characters, and C.UTF-8
                // shows the traditional one.
                Assert.Contains(about, p.Do("tap 關於").WaitFor("== Version:"));
            }
        }
    }
}
