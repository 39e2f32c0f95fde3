// One test a job: GPS and WiFi clock-in, the photo on a punch, SpotSettingPage
// pushed by a caller, the platform services.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Android.App;
using Xamarin.Forms;
using Xunit;
using SD = System.Drawing;

namespace ClockIn.Tests
{
    public class PunchJobs
    {
        /// <summary>
        /// These coordinates are given to the phone as its location; the test expects them to
        /// select 台北總公司 in the place picker.
        /// </summary>
        public const string Taipei = "DEVICE_LOCATION=25.033964,121.564468";
        /// <summary>
        /// Two spaces separate the date and the time, as the success alert prints them.
        /// </summary>
        public static string Today(string time) => DateTime.Now.ToString("yyyy-MM-dd") + "  " + time;

        [Fact]
        public void GpsClockIn_OnDuty_ThenOffDutyHeldForAReason()
        {
            using (var s = Server.Start())
            using (var p = Phone.SignIn(s, "A001", Taipei))
            {
                p.WaitFor("picker (): *台北總公司*");
                Assert.Contains(Today("09:00:00"), p.Do("tap 上班").WaitFor("打卡成功"));
                p.Do("tap OK").WaitFor("是否附加照片？");
                Assert.Contains("打卡時間： | 09:00:00", p.Do("tap 否").WaitFor("button: 下班"));

                // Going off duty at 09:00, before the 17:30 end of the class, is not recorded at
                // once. The app shows the class and asks for a reason.
                Assert.Contains("日班 08:30~17:30", p.Do("tap 下班").WaitFor("button: 加班"));
                p.Do("tap 選擇原因").WaitFor("*公出* | 已請假 | 其他");
                p.Do($"pick {p.Num("picker")}=已請假").WaitFor("*已請假*");
                // Choosing 已請假 and confirming records the held off-duty punch, still at 09:00.
                Assert.Contains(Today("09:00:00"), p.Do("tap 確定").WaitFor("打卡成功"));
                p.Do("tap OK").WaitFor("*GPS打卡*");
                var hist = p.Do("tap 打卡紀錄").WaitFor("*打卡紀錄*");
                // Both the on-duty and the off-duty punch appear in the history at 09:00.
                Assert.Equal(2, hist.Split('\n').Count(l => l.Contains("09:00:00 | 打卡地點: | 台北總公司")));
            }
        }

        [Fact]
        public void PhotoOnAPunch_ResizedUploadedAttachedAndShownInTheHistory()
        {
            var picture = Path.Combine(Bin.TempDir(), "camera.jpg");
            // Random blocks of colour from a fixed seed keep the JPEG large and the same on every
            // run, so the upload needs more than one chunk.
            var rnd = new Random(7);
            using (var bmp = new SD.Bitmap(2000, 1500))
            {
                using (var g = SD.Graphics.FromImage(bmp))
                    for (int x = 0; x < 2000; x += 10)
                        for (int y = 0; y < 1500; y += 10)
                            using (var b = new SD.SolidBrush(SD.Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256))))
                                g.FillRectangle(b, x, y, 10, 10);
                bmp.Save(picture, SD.Imaging.ImageFormat.Jpeg);
            }
            using (var s = Server.Start())
            using (var p = Phone.SignIn(s, "A001", Taipei, "DEVICE_CAMERA=" + picture))
            {
                p.WaitFor("picker");
                p.Do("tap 上班").WaitFor("打卡成功");
                p.Do("tap OK").WaitFor("是否附加照片？");
                // Answering 是 sends the camera picture, which the app resizes first.
                p.Do("tap 是").WaitFor(x => !x.Contains("是否附加照片"), "the photo sent");
                var hist = p.Do("tap 打卡紀錄").WaitFor("*打卡紀錄*");
                Assert.Contains("09:00:00 | 打卡地點: | 台北總公司 | Accessory.png", hist);

                var pic = p.Do($"tap {p.Num("09:00:00")}").WaitFor("image: " + s.Url + "/Upload/1003/");
                Assert.Contains("== " + DateTime.Now.ToString("yyyy/MM/dd") + " 09:00:00", pic);
                var url = pic.Split('\n').First(l => l.StartsWith("image: ")).Substring(7);
                var served = new WebClient().DownloadData(url);
                // Exactly one guid-named file must be left in the app's ClockIn folder; it is the
                // resized picture that was sent.
                var sent = Directory.GetFiles(Path.Combine(p.Home, "ClockIn")).Where(f => Guid.TryParse(Path.GetFileNameWithoutExtension(f), out _)).Single();
                // A served file larger than 65536 bytes shows the upload was sent in more than one
                // piece.
                Assert.True(served.Length > 65536, "more than one chunk");
                Assert.Equal(File.ReadAllBytes(sent), served);
                using (var img = SD.Image.FromStream(new MemoryStream(served)))
                    Assert.Equal(new SD.Size(1024, 768), img.Size);
            }
        }

        [Fact]
        public void WifiClockIn_OnTheListedNetwork()
        {
            using (var s = Server.Start())
            using (var p = Phone.SignIn(s, "A001", "DEVICE_WIFI=ClockIn-Office,00:1A:2B:3C:4D:5E"))
            {
                p.WaitFor("picker");
                // The MAC is given in upper case and shown in lower case.
                Assert.Contains("ClockIn-Office /  MAC：00:1a:2b:3c:4d:5e", p.Do("tap WIFI打卡").WaitFor("*WIFI打卡*"));
                Assert.Contains(Today("09:00:00"), p.Do("tap 上班").WaitFor("打卡成功"));
                Assert.Contains("打卡時間： | 09:00:00", p.Do("tap OK").WaitFor(x => !x.Contains("打卡成功"), "the list"));
            }
        }

        [Fact]
        public void SpotSettingPage_PushedByACaller_SignsInAgainAndOpensHomeAtTheSavedPlace()
        {
            using (var s = Server.Start())
            using (var p = new Phone(null, "ClockIn.Tests.dll"))
            {
                p.Fill(s.Url, "DEMO", "A001", "1234");
                p.Do("tap 登入").WaitFor("toolbar: [1] " + SpotSettingCaller.Item);
                p.Do($"pick {p.Num("picker")}=(25.047675,121.517055)").WaitFor("*(25.047675,121.517055)*");
                // The toolbar item is added to the first home page only, so a home page without it
                // shows that a new one was opened after the place was saved.
                var home = p.Do("tap " + SpotSettingCaller.Item).WaitFor(x => x.Contains("tabs:") && !x.Contains(SpotSettingCaller.Item), "a new home page");
                // The saved coordinates join the place picker as its selected entry.
                Assert.Contains("picker (): 台北總公司 | 新竹辦公室 | *(25.047675,121.517055)*", home);
            }
        }

        [Fact]
        public void PlatformServices_AppVersionWifiAndServerLog()
        {
            // The power edit lists no HrmChkAttRpt, so opening the attendance record must fail
            // with the server's message. The same message must also reach the server log under
            // A001.
            using (var s = Server.Start("09:00:00", "power={\"hrmPunchOnLine\":\"Use,AddNew,Browse\",\"hrmPunchTime\":\"Use,Browse\",\"X_hrmAddrSet\":\"Use\"}"))
            using (var p = new Phone(null, "ClockInDroid.dll", "DEVICE_WIFI=ClockIn-Office,00:1a:2b:3c:4d:6f"))
            {
                p.Fill(s.Url, "DEMO", "A001", "1234");
                Assert.StartsWith("== Version: 2023.08.22\n", p.Screen);
                p.Do("tap 登入").WaitFor("tabs:");
                // Here the MAC is given in lower case and shown as given.
                Assert.Contains("ClockIn-Office /  MAC：00:1a:2b:3c:4d:6f", p.Do("tap WIFI打卡").WaitFor("*WIFI打卡*"));
                p.Do("menu").Do("tap 出勤紀錄").WaitFor("無法獲取'HrmChkAttRpt'的數據源模型");
                Assert.True(s.Logged("log A001 ClockIn: GetXmlData_GetPowerList_A_A001 : 無法獲取'HrmChkAttRpt'的數據源模型"), s.Log);
            }
        }
    }

    /// <summary>A caller of SpotSettingPage, as HomeMenuPage's "SpotSettingPage" case is: the app's
    /// own MainActivity, with a toolbar item on the first home page that shows it as the detail.</summary>
    [Activity(MainLauncher = true)]
    public class SpotSettingCaller : global::ClockIn.Droid.MainActivity
    {
        public const string Item = "打卡地點設定";

        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            base.OnCreate(bundle);
            // The flag is shared by every PageAppearing call, so only the first HomePage gets the
            // item. Later home pages, such as the one opened after the spot setting, do not get
            // it.
            bool done = false;
            Xamarin.Forms.Application.Current.PageAppearing += (o, page) =>
            {
                if (done || !(page is global::ClockIn.HomePage home)) return;
                done = true;
                // The command opens SpotSettingPage through the home page's master as the detail,
                // without a tab, in the way HomeMenuPage does.
                home.ToolbarItems.Add(new ToolbarItem { Text = Item, Command = new Command(() =>
                    ((global::ClockIn.HomeMenuPage)home.Master).OnMenuSelectNoTab(new global::ClockIn.SpotSettingPage())) });
            };
        }
    }
}
