// The pure rules, in-process: BasePage.XmlForClass, BasePage.GetCheckStateSetting (a page on the
// Forms stand-in's in-process platform), ComFunc.DoResizeImage, and GetWebServiceData.UploadFile2's
// chunk offsets against the web-service stand-in.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;
using SD = System.Drawing;

namespace ClockIn.Tests
{
    public class InProcessRules
    {
        [Theory]
        [InlineData("<NewDataSet><tbPowerList><Use>true</Use></tbPowerList><tbPowerList><Use>false</Use></tbPowerList></NewDataSet>", "TbPowerList", true, "tbPowerList",
            "<ArrayOfTbPowerList>\n<TbPowerList><Use>true</Use></TbPowerList><TbPowerList><Use>false</Use></TbPowerList>\n</ArrayOfTbPowerList>")]
        [InlineData("<NewDataSet><PsnInfo><PersonId>E0001</PersonId></PsnInfo></NewDataSet>", "PsnInfo", false, "PsnInfo", "<PsnInfo><PersonId>E0001</PersonId></PsnInfo>")]
        [InlineData("<NewDataSet />", "GetPlace", true, "GetPlace", "")]
        public void XmlForClass_CutsRenamesAndWraps(string xml, string tag, bool arrayOf, string tagRe, string expected)
        {
            Assert.Equal(expected, global::ClockIn.BasePage.XmlForClass(xml, tag, arrayOf, tagRe));
        }

        [Theory]
        [InlineData(0, "正常", "#333333")]
        [InlineData(1, "異常", "#e2472a")]
        [InlineData(6, null, null)]
        public void GetCheckStateSetting_TextAndColour(int state, string text, string colour)
        {
            Xamarin.Forms.Forms.Init(new Android.App.Activity(), null);
            Assert.Equal(new[] { text, colour }, new global::ClockIn.BasePage().GetCheckStateSetting(state));
        }

        [Theory]
        [InlineData(2000, 1500, "out.jpg", 1024, 768)]
        [InlineData(3000, 1000, "out.png", 1024, 341)]
        [InlineData(1000, 1000, "out.jpg", 1000, 1000)]
        public void DoResizeImage_FitsIn1024_OrCopiesWhenAlmostSmallEnough(int w, int h, string target, int ew, int eh)
        {
            var dir = Bin.TempDir();
            string src = Path.Combine(dir, "src.jpg"), dst = Path.Combine(dir, "sub", target);
            using (var bmp = new SD.Bitmap(w, h)) bmp.Save(src, SD.Imaging.ImageFormat.Jpeg);
            new global::ClockIn.Droid.ComFunc().DoResizeImage(src, dst, 1024, 1024);
            using (var img = SD.Image.FromFile(dst))
            {
                Assert.Equal(new SD.Size(ew, eh), img.Size);
                Assert.Equal(target.EndsWith("png") ? SD.Imaging.ImageFormat.Png : SD.Imaging.ImageFormat.Jpeg, img.RawFormat);
            }
            Assert.Equal(ew == w, File.ReadAllBytes(src).SequenceEqual(File.ReadAllBytes(dst)));
        }

        [Fact]
        public async System.Threading.Tasks.Task UploadFile2_SendsChunksAtTheirOffsets_ThenTheFileIsAttached()
        {
            using (var s = Server.Start())
            {
                var login = new global::ClockIn.wbsLoginItem { Url = s.Url, DBName = "DEMO", Account = "A001", Password = "1234" };
                var svc = new global::ClockIn.Droid.GetWebServiceData();
                var file = Path.Combine(Bin.TempDir(), "up.jpg");
                var bytes = new byte[150000];
                new Random(3).NextBytes(bytes);
                File.WriteAllBytes(file, bytes);
                string guid = Guid.NewGuid().ToString();

                Assert.Equal(-1, await svc.UploadFile2(login, file, guid, "1003", "up.jpg", 65536));
                foreach (var (from, to) in new[] { (0, 65536), (65536, 131072), (131072, 150000), (150000, 150000) })
                    Assert.Equal(to, await svc.UploadFile2(login, file, guid, "1003", "up.jpg", from));

                Assert.Equal("OK", svc.DoAccessory(login, guid, "1003", "up.jpg", 1002, "jpg"));
                Assert.Equal("True", svc.GetXmlData(login, "DownLoadAccessory", new object[] { "1003", "5002", "up.jpg" }, true, "EipAppInfo"));
                Assert.Equal(bytes, new WebClient().DownloadData(s.Url + "/Upload/1003/5002/up.jpg"));
            }
        }
    }
}
