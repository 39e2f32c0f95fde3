// The checks on saving an address change, the address page with the server gone, and the checks
// on changing the password.
using System.Linq;
using Xunit;

namespace ClockIn.Tests
{
    public class PageRules
    {
        /// <summary>
        /// The account starts with two addresses. The first add makes 地址3, and the second add goes
        /// past the limit of 3. A save with the new row empty reports both missing fields. Two
        /// deletes leave nothing to save.
        /// </summary>
        [Theory]
        [InlineData("add add", "常用地址上限數量為3，不允許新增")]
        [InlineData("add save", "地址3:[地址名稱]未填  / 地址3:[地址]未填")]
        [InlineData("del del save", "無資料不允許變更")]
        public void AddressChange_SaveChecks(string steps, string message)
        {
            using (var s = Server.Start())
            using (var p = Phone.SignIn(s))
            {
                p.Do("menu").Do("tap 地址變更").WaitFor("button: 變更");
                p.Do("tap button: 變更").WaitFor("確定變更");
                foreach (var step in steps.Split(' '))
                {
                    // Rows are counted before each step. The wait then ends when either an alert
                    // appears or the number of rows with a Delete button changes, so a refused add
                    // or a save still finishes its step.
                    int rows = p.Screen.Split('\n').Count(l => l.Contains("button: Delete.png"));
                    if (step == "add") p.Do("tap 新增一筆");
                    else if (step == "del") p.Do("tap Delete.png");
                    else p.Do("tap 確定變更");
                    p.WaitFor(x => x.Contains("*** ") || x.Split('\n').Count(l => l.Contains("button: Delete.png")) != rows, step);
                }
                Assert.Contains("*** " + message, p.WaitFor("*** "));
                p.Do("tap OK").WaitFor("確定變更");
            }
        }

        [Fact]
        public void AddressChange_WithTheServerGone_ShowsTheErrorAndStops()
        {
            using (var s = Server.Start())
            using (var p = Phone.SignIn(s))
            {
                // The server goes away after sign-in, so loading the address page fails. Closing
                // the alert must leave no error recorded by the phone.
                s.Dispose();
                Assert.Contains("*** " + " Error! ", p.Do("menu").Do("tap 地址變更").WaitFor("*** 警告"));
                p.Do("tap 確定").WaitFor(x => !x.Contains("*** "), "the alert closed");
                Assert.Empty(p.Errors);
            }
        }

        /// <summary>
        /// The three refusals are a wrong old password, whose message names the account; a
        /// confirmation that differs from the new password; and a new password equal to the old
        /// one.
        /// </summary>
        [Theory]
        [InlineData("9999", "5678", "5678", "帳號 A001 的原密碼錯誤")]
        [InlineData("1234", "5678", "8765", "新密碼與確認密碼不一致")]
        [InlineData("1234", "1234", "1234", "新密碼不可與舊密碼相同")]
        public void PasswordChange_Checks(string old, string pw, string again, string message)
        {
            using (var s = Server.Start())
            using (var p = Phone.SignIn(s))
            {
                p.Do("menu").Do("tap 密碼變更").WaitFor("button: 儲存變更");
                p.Do("type 請輸入原密碼=" + old).Do("type 請輸入新密碼=" + pw).Do("type 請再次輸入新密碼=" + again);
                Assert.Contains("*** " + message + "\n", p.Do("tap 儲存變更").WaitFor("*** 警告"));
                // After the alert closes, the old-password entry is cleared.
                Assert.Contains("entry (請輸入原密碼): \n", p.Do("tap 確定").WaitFor(x => !x.Contains("*** "), "the alert closed"));
                // The saved sign-in still holds 1234, so a refused change leaves the password as
                // it was.
                Assert.Contains("<Password>1234</Password>", p.Saved);
            }
        }
    }
}
