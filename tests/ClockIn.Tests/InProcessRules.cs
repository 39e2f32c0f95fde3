// The pure rules, in-process: BasePage.XmlForClass, BasePage.GetCheckStateSetting (a page on the
// Forms stand-in's in-process platform), ComFunc.DoResizeImage, MainActivity's answer to a
// cancelled permission request, and GetWebServiceData.UploadFile2's refused chunk and end of file
// against the web-service stand-in.
using System;
using System.IO;
using System.Linq;
using Xunit;
using SD = System.Drawing;

namespace ClockIn.Tests
{
    public class InProcessRules
    {
        [Fact]
        public void XmlForClass_WithoutTheTag_GivesEmpty()
        {
            // "<NewDataSet />" has no GetPlace element, so the expected answer is the empty string
            // and not null.
            Assert.Equal("", global::ClockIn.BasePage.XmlForClass("<NewDataSet />", "GetPlace", true, "GetPlace"));
        }

        /// <summary>
        /// A state with a setting gives its text and colour, as 1 does. A state with none, as 6
        /// here, gives a two-element array of nulls and not an empty or null array.
        /// </summary>
        [Theory]
        [InlineData(1, "異常", "#e2472a")]
        [InlineData(6, null, null)]
        public void GetCheckStateSetting_TextAndColour(int state, string text, string colour)
        {
            // The Forms platform is initialised before BasePage is constructed, because the page
            // is a Forms page; the call runs again for each data row.
            Xamarin.Forms.Forms.Init(new Android.App.Activity(), null);
            Assert.Equal(new[] { text, colour }, new global::ClockIn.BasePage().GetCheckStateSetting(state));
        }

        /// <summary>
        /// Worked numbers: 3000x1000 into 1024 wide gives 1000*1024/3000 = 341.3, so 1024x341,
        /// whether the height limit is 1024 or 2048. The file extension of the target sets the
        /// format, so the .png target must come out as PNG from a JPEG source. 1000x1000 already
        /// fits, so it keeps its size.
        /// </summary>
        [Theory]
        [InlineData(3000, 1000, 1024, 1024, "out.png", 1024, 341)]
        [InlineData(3000, 1000, 1024, 2048, "out.jpg", 1024, 341)]
        [InlineData(1000, 1000, 1024, 1024, "out.jpg", 1000, 1000)]
        public void DoResizeImage_FitsInTheLimits_OrCopiesWhenAlmostSmallEnough(int w, int h, int maxW, int maxH, string target, int ew, int eh)
        {
            var dir = Bin.TempDir();
            // The target lies in a "sub" folder that the test never creates, so DoResizeImage has
            // to produce that folder itself.
            string src = Path.Combine(dir, "src.jpg"), dst = Path.Combine(dir, "sub", target);
            using (var bmp = new SD.Bitmap(w, h)) bmp.Save(src, SD.Imaging.ImageFormat.Jpeg);
            new global::ClockIn.Droid.ComFunc().DoResizeImage(src, dst, maxW, maxH);
            using (var img = SD.Image.FromFile(dst))
            {
                Assert.Equal(new SD.Size(ew, eh), img.Size);
                Assert.Equal(target.EndsWith("png") ? SD.Imaging.ImageFormat.Png : SD.Imaging.ImageFormat.Jpeg, img.RawFormat);
            }
            // An unchanged width means no resize was done, so the target must be a byte-for-byte
            // copy of the source. A resized target must differ from the source.
            Assert.Equal(ew == w, File.ReadAllBytes(src).SequenceEqual(File.ReadAllBytes(dst)));
        }

        [Fact]
        public void PermissionResult_ACancelledLocationRequest_BringsNoResultAndIsLeft()
        {
            // Empty permission and result arrays stand for the cancelled request. There is no
            // assertion, so the test passes as long as the call returns without throwing.
            new global::ClockIn.Droid.MainActivity().OnRequestPermissionsResult(0, new string[0], new Android.Content.PM.Permission[0]);
        }

        [Fact]
        public async System.Threading.Tasks.Task UploadFile2_RefusedChunkGivesMinusOne_AtTheEndTheOffsetStays()
        {
            using (var s = Server.Start())
            {
                var login = new global::ClockIn.wbsLoginItem { Url = s.Url, DBName = "DEMO", Account = "A001", Password = "1234" };
                var svc = new global::ClockIn.Droid.GetWebServiceData();
                var file = Path.Combine(Bin.TempDir(), "up.jpg");
                File.WriteAllBytes(file, new byte[1000]);
                string guid = Guid.NewGuid().ToString();

                // The last argument is the offset to send from. A new guid that starts at 500 is
                // refused with -1.
                Assert.Equal(-1, await svc.UploadFile2(login, file, guid, "1003", "up.jpg", 500));
                // From offset 0 the whole 1000-byte file is accepted and the new offset, 1000,
                // comes back.
                Assert.Equal(1000, await svc.UploadFile2(login, file, guid, "1003", "up.jpg", 0));
                // Called again at 1000, the end of the file, it returns 1000 unchanged.
                Assert.Equal(1000, await svc.UploadFile2(login, file, guid, "1003", "up.jpg", 1000));
            }
        }
    }
}
