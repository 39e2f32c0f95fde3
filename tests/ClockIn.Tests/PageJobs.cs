// One test a job: the history, the attendance record, the address change, the password change.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ClockIn.Tests
{
    /// <summary>
    /// Punches gives ids 2000+2d and 2001+2d, so day 1 has 2002 and 2003, day 2 has 2004 and 2005,
    /// and no two days share an id. Off duty is always 17:35:00, and onTime picks each day's
    /// on-duty time.
    /// </summary>
    public class PageJobs
    {
        /// <summary>A data edit: A001's punches, one on duty and one off duty a day for the given days ago.</summary>
        public static string Punches(int days, Func<int, string> onTime) => "punches=" + new JArray(Enumerable.Range(1, days).SelectMany(d => new[]
        {
            new JObject { ["id"] = 2000 + 2 * d, ["account"] = "A001", ["daysAgo"] = d, ["time"] = onTime(d), ["duty"] = 0, ["addr"] = "台北總公司" },
            new JObject { ["id"] = 2001 + 2 * d, ["account"] = "A001", ["daysAgo"] = d, ["time"] = "173500", ["duty"] = 1, ["addr"] = "台北總公司" },
        })).ToString(Newtonsoft.Json.Formatting.None);

        /// <summary>
        /// Formats the date daysAgo days before today in the given pattern, to match the headings
        /// the pages print for the punches the data edit placed by daysAgo.
        /// </summary>
        static string Day(int daysAgo, string format) => DateTime.Now.AddDays(-daysAgo).ToString(format);
        /// <summary>
        /// Counts lines that contain the text, not occurrences, so a line holding it twice counts
        /// once.
        /// </summary>
        static int Count(string screen, string text) => screen.Split('\n').Count(l => l.Contains(text));

        [Fact]
        public void History_GroupedByDate_MoreLoadsTheRest()
        {
            using (var s = Server.Start("09:00:00", Punches(6, d => "083000"), "accessories=[]"))
            using (var p = Phone.SignIn(s))
            {
                // Six days of two punches make 12. The first load stops at 10 punches, that is,
                // days 1 to 5 with newest first, and shows the 更多 button.
                var hist = p.Do("tap 打卡紀錄").WaitFor("button: 更多");
                Assert.Equal(10, Count(hist, "> 打卡時間:"));
                var heads = hist.Split('\n').Where(l => l.StartsWith("# ")).ToList();
                Assert.Equal(Enumerable.Range(1, 5).Select(d => "# " + Day(d, "yyyy/MM/dd")), heads);
                // 更多 brings in day 6: its heading appears, the count reaches all 12 punches, and
                // the button goes away because nothing is left to load.
                hist = p.Do("tap 更多").WaitFor("# " + Day(6, "yyyy/MM/dd"));
                Assert.Equal(12, Count(hist, "> 打卡時間:"));
                Assert.DoesNotContain("更多", hist);
            }
        }

        [Fact]
        public void AttendanceRecord_MonthsStateAndMore()
        {
            // Day 3 comes on duty at 09:05, later than the class start, so only that day's state
            // is 異常. Every other day, in at 08:20 and out at 17:35, is 正常.
            using (var s = Server.Start("09:00:00", Punches(25, d => d == 3 ? "090500" : "082000"), "accessories=[]"))
            using (var p = Phone.SignIn(s))
            {
                var rec = p.Do("menu").Do("tap 出勤紀錄").WaitFor("button: 更多");
                Assert.Equal(20, Count(rec, "| 狀態 |"));
                // Headings are per month, so the first 20 days give one heading when they all fall
                // in one month and two when they cross a month boundary. Distinct keeps the
                // expected list in the same order.
                Assert.Equal(Enumerable.Range(1, 20).Select(d => "# " + Day(d, "yyyy/MM")).Distinct(), rec.Split('\n').Where(l => l.StartsWith("# ")));
                Assert.Contains($"> {Day(1, "yyyy/MM/dd")} | 上班時間：08:20:00 | 狀態 | 班別：日班 | 下班時間：17:35:00 | 正常", rec);
                Assert.Contains($"> {Day(3, "yyyy/MM/dd")} | 上班時間：09:05:00 | 狀態 | 班別：日班 | 下班時間：17:35:00 | 異常", rec);
                // After 更多 all 25 days are listed and the button is gone.
                rec = p.Do("tap 更多").WaitFor(Day(25, "yyyy/MM/dd"));
                Assert.Equal(25, Count(rec, "| 狀態 |"));
                Assert.DoesNotContain("更多", rec);
            }
        }

        [Fact]
        public void AddressChange_AddMarkMainSave_ThenCancelThePendingBill()
        {
            using (var s = Server.Start())
            using (var p = Phone.SignIn(s))
            {
                // The account starts with 住家 as its main address.
                Assert.Contains("★主要★住家", p.Do("menu").Do("tap 地址變更").WaitFor("button: 變更"));
                p.Do("tap button: 變更").WaitFor("確定變更");
                p.Do("tap 新增一筆").WaitFor("# 地址3");
                // Entries are found by number. The first entry after the 地址3 heading is the name,
                // and the next number is its address.
                int name = p.Num("entry ():", "# 地址3");
                p.Do($"type {name}=公司").Do($"type {name + 1}=台北市中正區忠孝西路一段49號");
                // The wait ends once the first ticked box comes after the 地址3 heading. The next
                // assertion then requires only one ticked box, so ticking the new row must have
                // unticked 住家.
                var edit = p.Do($"tap {p.Num("checkbox", "# 地址3")}").WaitFor(x => x.IndexOf("checkbox: [x]") > x.IndexOf("# 地址3"), "地址3 the main one");
                Assert.Equal(1, Count(edit, "checkbox: [x]"));

                // Saving does not change the addresses in use. It opens a pending bill, shown with
                // the new main address and the review note.
                var pending = p.Do("tap 確定變更").WaitFor("變更中");
                Assert.Contains("★主要★公司", pending);
                Assert.Contains("※變更申請審核中，核准後生效", pending);
                p.Do("tap 取消變更").WaitFor("是否取消變更");
                // Cancelling the bill brings back the earlier state, with 住家 as the main address
                // again.
                var after = p.Do("tap 是").WaitFor(x => !x.Contains("變更中") && x.Contains("button: 變更"), "the bill gone");
                Assert.Contains("★主要★住家", after);
            }
        }

        [Fact]
        public void PasswordChange_ForcedAtSignInAndFromTheMenu_SignsInAgainWithTheNewOne()
        {
            using (var s = Server.Start())
            {
                string home;
                using (var p = new Phone())
                {
                    // A003 still has its initial password, so signing in is answered with the
                    // first-login message, which leads to the password page before the home page.
                    p.Fill(s.Url, "DEMO", "A003", "0000");
                    p.Do("tap 登入").WaitFor("首次登入，請變更初始密碼");
                    p.Do("tap 確定").WaitFor("button: 儲存變更");
                    var tabs = Change(p, "0000", "5678");
                    Assert.Contains("姓名：陳志強", tabs);
                    Assert.Empty(p.Errors);
                    // The new password is written into the saved sign-in data, which the second
                    // Phone relies on.
                    Assert.Contains("<Password>5678</Password>", p.Saved);
                    home = p.Home;
                }
                // A Phone on the same home folder reaches the tabs without Fill or a sign-in tap,
                // using the saved sign-in with 5678. It then changes the password back to 1234.
                using (var p = new Phone(home))
                {
                    p.WaitFor("tabs:");
                    p.Do("menu").Do("tap 密碼變更").WaitFor("button: 儲存變更");
                    Change(p, "5678", "1234");
                    Assert.Contains("<Password>1234</Password>", p.Saved);
                }
            }
        }

        /// <summary>Types the old and the new password on the password page and saves; it ends on the home page.</summary>
        static string Change(Phone p, string oldPassword, string newPassword)
        {
            // All three fields are typed, the new password twice, and only then is the page saved.
            p.Do("type 請輸入原密碼=" + oldPassword).Do("type 請輸入新密碼=" + newPassword).Do("type 請再次輸入新密碼=" + newPassword);
            // Waits for the success alert before confirming it. Change returns the screen of the
            // home page it lands on.
            p.Do("tap 儲存變更").WaitFor("密碼變更成功");
            return p.Do("tap 確定").WaitFor("tabs:");
        }
    }
}
