// The rules and error paths of the GPS and WiFi punches: the place range, the place choice, the
// position and its permission, the overtime button; the WiFi MAC padding and each server rule.
using Xunit;

namespace ClockIn.Tests
{
    public class PunchRules
    {
        /// <summary>
        /// Each row sets the device before sign-in: a position 671 m away, beyond the 200 m range;
        /// no position; a denied permission.
        /// </summary>
        [Theory]
        [InlineData("DEVICE_LOCATION=25.040000,121.564468", "距離打卡地點671公尺，超出可打卡範圍200公尺")]
        [InlineData("DEVICE_LOCATION=", "無法取得目前位置，請確認定位是否開啟")]
        [InlineData("DEVICE_PERMISSION=Denied", "無法取得定位權限，請開啟位置權限")]
        public void GpsPunch_IsRefusedOnTheDevice(string device, string message)
        {
            using (var s = Server.Start())
            using (var p = Phone.SignIn(s, "A001", PunchJobs.Taipei, device))
            {
                p.WaitFor("picker");
                // The trailing newline makes the message match a whole alert line, not just its
                // start.
                Assert.Contains("*** " + message + "\n", p.Do("tap 上班").WaitFor("*** 警告"));
                // Waits for the alert to close before the records tab is tapped.
                p.Do("tap OK").WaitFor(x => !x.Contains("*** "), "the alert closed");
                // No heading for today's date shows that the refused punch recorded nothing.
                Assert.DoesNotContain("# " + System.DateTime.Now.ToString("yyyy/MM/dd"), p.Do("tap 打卡紀錄").WaitFor("*打卡紀錄*"));
            }
        }

        [Fact]
        public void GpsPunch_TheChosenPlaceIsKept_AndItsLabelSent()
        {
            using (var s = Server.Start())
            {
                string home;
                using (var p = Phone.SignIn(s))
                {
                    // Picking the reported index selects a new place at these coordinates, and the
                    // picker shows it starred.
                    p.Do($"pick {p.Num("picker")}=(25.047675,121.517055)").WaitFor("*(25.047675,121.517055)*");
                    home = p.Home;
                }
                // Restarts on the same home with a position a few metres from that place, so the
                // punch falls inside the range.
                using (var p = new Phone(home, "ClockInDroid.dll", "DEVICE_LOCATION=25.047700,121.517100"))
                {
                    // The picked place survives the restart, listed after the two named places and
                    // still starred.
                    Assert.Contains("picker (): 台北總公司 | 新竹辦公室 | *(25.047675,121.517055)*", p.WaitFor("picker"));
                    p.Do("tap 上班").WaitFor("打卡成功");
                    p.Do("tap OK").WaitFor("是否附加照片？");
                    // The record carries the chosen place's coordinates as its label.
                    Assert.Contains("09:00:00 | 打卡地點: | (25.047675,121.517055)", p.Do("tap 否").Do("tap 打卡紀錄").WaitFor("*打卡紀錄*"));
                }
            }
        }

        [Fact]
        public void HeldPunch_OvertimeButton_WarnsAndRecordsNothing()
        {
            // With the server clock at 16:00:00, a recorded punch would show that time in the
            // records.
            using (var s = Server.Start("16:00:00"))
            using (var p = Phone.SignIn(s, "A001", PunchJobs.Taipei))
            {
                p.WaitFor("picker");
                p.Do("tap 下班").WaitFor("button: 加班");
                Assert.Contains("加班請另行提出加班申請，本次打卡不予記錄", p.Do("tap 加班").WaitFor("*** 警告"));
                p.Do("tap OK").WaitFor("*GPS打卡*");
                Assert.DoesNotContain("16:00:00", p.Do("tap 打卡紀錄").WaitFor("*打卡紀錄*"));
            }
        }

        /// <summary>
        /// The MAC shown is lowercased with each byte padded to two digits, so 0:1A becomes 00:1a.
        /// Rule 3 refuses the unlisted Guest network that rule 1 accepts, and rules 0 and 2 refuse
        /// even the office network.
        /// </summary>
        [Theory]
        [InlineData("ClockIn-Office,0:1A:2B:3C:4D:5E", 3, "MAC：00:1a:2b:3c:4d:5e", "打卡成功")]
        [InlineData("Guest,00:1A:2B:3C:4D:99", 3, "MAC：00:1a:2b:3c:4d:99", "目前連接的WIFI不在允許打卡的清單內")]
        [InlineData("Guest,00:1A:2B:3C:4D:99", 1, "MAC：00:1a:2b:3c:4d:99", "打卡成功")]
        [InlineData("ClockIn-Office,00:1A:2B:3C:4D:5E", 0, "MAC：00:1a:2b:3c:4d:5e", "未開放此打卡方式，請洽系統管理員")]
        [InlineData("ClockIn-Office,00:1A:2B:3C:4D:5E", 2, "MAC：00:1a:2b:3c:4d:5e", "WIFI打卡設定取得失敗，請洽系統管理員")]
        [InlineData("", 3, "WiFi：未連線", "無法取得WIFI，請檢查位置權限是否開啟(需精準定位)及WIFI是否已連接")]
        public void WifiPunch_FollowsTheMacAndTheServerRule(string wifi, int rule, string shown, string message)
        {
            using (var s = Server.Start("09:00:00", "wifiRule=" + rule))
            using (var p = Phone.SignIn(s, "A001", "DEVICE_WIFI=" + wifi))
            {
                p.WaitFor("picker");
                Assert.Contains(shown, p.Do("tap WIFI打卡").WaitFor("*WIFI打卡*"));
                Assert.Contains("*** " + message, p.Do("tap 上班").WaitFor("*** "));
            }
        }
    }
}
