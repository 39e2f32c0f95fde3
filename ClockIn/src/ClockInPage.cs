/*
 * Records GPS punches. The constructor wires the on-duty and off-duty buttons to GPSClockIn with 0
 * or 1. For clock-in types 3 and 5 it also fills pkSpot with the places where a punch may be made.
 * GPSClockIn gets a position, checks it against the chosen place, sends the punch through
 * GetXmlData2 and hands the reply to PunchReply. Only a true reply leads to AddPhoto, which
 * resizes, uploads and attaches a camera shot. OnAppearing reloads today's list into the listView
 * that PunchLayout returns at the end of the constructor.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using ClockIn.Resx;
namespace ClockIn
{
    /// <summary>
    /// GPS clock-in: the person header, the punch buttons, the place to punch at and today's
    /// punches. A recorded punch may get a photo attached.
    /// </summary>
    public class ClockInPage : BasePage
    {
        Button btnClockInOn = new Button
        {
            Text = AppResources.OnDuty,
            BackgroundColor = Color.FromHex("007B8B"),
            TextColor = Color.White
        };
        Button btnClockInOff = new Button
        {
            Text = AppResources.OffDuty,
            BackgroundColor = Color.FromHex("007B8B"),
            TextColor = Color.White
        };

        /// <summary>
        /// Replaced by ChangeClass() in the constructor. This object is passed to every server call
        /// here and is written back through WriteParaLogin when DefPage or ClockInSpot changes.
        /// </summary>
        wbsLoginItem oLogin = new wbsLoginItem();
        /// <summary>
        /// Stays empty, with SelectedIndex -1, unless the clock-in type is 3 or 5. GPSClockIn reads
        /// that -1 as "no place" and skips the range check.
        /// </summary>
        Picker pkSpot = new Picker();
        int iFetchCount = 100;
        int iStep = 100;
        ListView listView;

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            LoginItem.DefPage = "ClockInPage";
            sCurrentPage = "ClockInPage";
            try
            {
                await ShowTodayList(listView, iFetchCount, iStep);
            }
            catch (Exception Ex)
            {
                // A failed list load is shown as an alert instead of escaping from this async void
                // method.
                await DisplayAlert(AppResources.Warning, Ex.Message, AppResources.Confirm);
            }
        }

        public ClockInPage()
        {
            Title = AppResources.ClockInPage;
            oLogin = ChangeClass();

            btnClockInOn.Clicked += async (sender, e) =>
            {
                await GPSClockIn(0);//0 上班
            };
            btnClockInOff.Clicked += async (sender, e) =>
            {
                await GPSClockIn(1);//1 下班
            };

            // Only types 3 and 5 load places (see GetParam); the others punch anywhere.
            var spotLayout = new Grid();
            if (iClockInType == 3 || iClockInType == 5)
            {
                // Picker rows follow dicSpot.Values in order, and later code uses the same
                // SelectedIndex for oGetPlace and dicSpot. Row k must therefore be oGetPlace[k],
                // with label dicSpot[k].
                foreach (string sSpot in dicSpot.Values)
                {
                    pkSpot.Items.Add(sSpot);
                }
                // The saved choice is restored before the handler is attached, so restoring it
                // does not rewrite the login settings.
                pkSpot.SelectedIndex = iPlaceIndex;
                // The chosen place is saved under the key GetParam and SpotSettingPage match.
                pkSpot.SelectedIndexChanged += async (sender, e) =>
                {
                    iPlaceIndex = pkSpot.SelectedIndex;
                    // The parts are joined with no separator: account A01 at 25.03 and 121.56
                    // gives A0125.03121.56.
                    LoginItem.ClockInSpot = LoginItem.Account + oGetPlace[iPlaceIndex].Latitude + oGetPlace[iPlaceIndex].Longitude;
                    oLogin.ClockInSpot = LoginItem.ClockInSpot;
                    await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
                };
                spotLayout = new Grid
                {
                    Padding = new Thickness(20, 0, 20, 0),
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Auto },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                    },
                    Children =
                    {
                        { LabelFormat(null, NamedSize.Medium, 1, AppResources.ClockInSpot + "：", "075587"), 0, 0 },
                        { pkSpot, 1, 0 }
                    }
                };
            }
            listView = PunchLayout(oLogin.Url, btnClockInOn, btnClockInOff, spotLayout, GridLength.Auto);
        }

        /// <summary>
        /// Punches at the device's position; iDuty is 0 for on duty and 1 for off duty. With a place
        /// chosen, the position must lie within its range, and its label is sent as the address.
        /// </summary>
        private async Task GPSClockIn(int iDuty = 0)
        {
            oLogin.DefPage = "ClockInPage";
            await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);//重新寫入登入設定

            if (await CheckAndRequestLocationPermission() != PermissionStatus.Granted)
            {
                await DisplayAlert(AppResources.Warning, "無法取得定位權限，請開啟位置權限", "OK");
                return;
            }

            Location location = null;
            try
            {
                // Waits up to 10 seconds for a high-accuracy fix. An exception is swallowed, so it
                // ends in the same warning as a null result.
                location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.High, TimeSpan.FromSeconds(10)));
            }
            catch
            {
            }
            if (location == null)
            {
                await DisplayAlert(AppResources.Warning, "無法取得目前位置，請確認定位是否開啟", "OK");
                return;
            }

            string sLatitude = location.Latitude.ToString();
            string sLongitude = location.Longitude.ToString();
            // With no place chosen, the coordinates in parentheses are sent as the address, for
            // example (25.03,121.56).
            string sAddr = "(" + sLatitude + "," + sLongitude + ")";
            if (pkSpot.SelectedIndex >= 0)
            {
                GetPlace oPlace = oGetPlace[pkSpot.SelectedIndex];
                // CalculateDistance returns kilometres, and the factor 1000 turns this into metres
                // to compare with Range. For example, 0.085 km becomes 85 m, which fails a Range
                // of 50 and is reported as 85 against 50.
                double dDistance = Location.CalculateDistance(location, new Location(Convert.ToDouble(oPlace.Latitude), Convert.ToDouble(oPlace.Longitude)), DistanceUnits.Kilometers) * 1000;
                if (dDistance > Convert.ToDouble(oPlace.Range))
                {
                    await DisplayAlert(AppResources.Warning, string.Format("距離打卡地點{0}公尺，超出可打卡範圍{1}公尺", (int)dDistance, oPlace.Range), "OK");
                    return;
                }
                sAddr = dicSpot[pkSpot.SelectedIndex];
            }

            object[] oPunchPara = new object[] { sAddr, sLatitude, sLongitude, iDuty };
            // The parameters are sent in the order address, latitude, longitude, duty. Task.Run
            // keeps the call off the UI thread.
            object result = await Task.Run(() => DependencyService.Get<FuncInterface>().GetXmlData2(oLogin, "DoAutoPunch_APP", oPunchPara, true, "hrmPunchOnLine"));
            if (await PunchReply(result, sAddr, sLatitude, sLongitude, listView, iFetchCount, iStep))
                await AddPhoto();
        }

        /// <summary>
        /// Offers to attach a photo to the punch just recorded (lInternalId) when attachments may
        /// be added. A smaller copy is sent in chunks, attached, and the list reloaded.
        /// </summary>
        private async Task AddPhoto()
        {
            // The first entry of oPunchTimeList decides whether attachments are allowed, and it
            // also supplies FilePath and FileType below. When A_AddNew is false the question is
            // never asked.
            if (!oPunchTimeList[0].A_AddNew || !await DisplayAlert("是否附加照片？", null, AppResources.Yes, AppResources.No))
                return;

            await CrossMedia.Current.Initialize();
            if (!CrossMedia.Current.IsCameraAvailable)
            {
                await DisplayAlert(AppResources.Warning, "無法使用相機", "OK");
                return;
            }
            // The shot is named after lInternalId. Cancelling the camera gives a null file, which
            // ends here with nothing uploaded.
            MediaFile file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions { Directory = "ClockIn", Name = lInternalId + ".jpg" });
            if (file == null)
                return;

            string sGUID = Guid.NewGuid().ToString();
            string sFileName = Path.GetFileName(file.Path);
            // The resized copy is saved beside the shot under a new GUID name, and sFileName keeps
            // the shot's own name to send with it.
            string sFilePath = Path.Combine(Path.GetDirectoryName(file.Path), sGUID + ".jpg");
            DependencyService.Get<ComFuncInterFace>().DoResizeImage(file.Path, sFilePath, 1024, 1024);

            long lFileSize = DependencyService.Get<FuncInterface>().GetFileSize(sFilePath);
            int iOffset = 0;
            // UploadFile2 is given the offset reached so far and returns the next one, or -1 on
            // failure. The loop stops once the offset reaches the file size, so a size of 0
            // uploads nothing and goes straight to DoAccessory.
            while (iOffset < lFileSize)
            {
                iOffset = await DependencyService.Get<FuncInterface>().UploadFile2(oLogin, sFilePath, sGUID, oPunchTimeList[0].FilePath, sFileName, iOffset);
                if (iOffset == -1)
                {
                    await DisplayAlert(AppResources.Warning, "照片上傳失敗", "OK");
                    return;
                }
            }
            DependencyService.Get<FuncInterface>().DoAccessory(oLogin, sGUID, oPunchTimeList[0].FilePath, sFileName, lInternalId, oPunchTimeList[0].FileType);
            await GetlistViewData(listView, iFetchCount, iStep);
        }
    }
}
