/*
 * Shows a paged, date-grouped history of clock-in records, and opens a page with a record's
 * attached photo when one exists. ClockInHist loads records through GetlistViewData. That method
 * may first re-check the login, then turns the fetched records into grouped HistListItem rows held
 * in state shared with the base page (oGroupedRecord, ohrmClockRec, GroupedHistItemRecord). A
 * "More" footer raises the fetch count by one step and reloads, appending only the newly covered
 * records. ClockInHistItemCell renders each row, and ClockInHistPic resolves an upload path,
 * requests the accessory download and displays the image from the server URL.
 */
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Acr.UserDialogs;
using ClockIn.Resx;

namespace ClockIn
{
    public class ClockInHist : BasePage
    {
        /// <summary>
        /// The initial instance is replaced by ChangeClass() in the constructor, so only the
        /// returned login item is used.
        /// </summary>
        private wbsLoginItem oLogin = new wbsLoginItem();
        private ListView listView;
        /// <summary>
        /// iFetchCount is how many records the list should cover so far, and iStep is how much each
        /// "More" press adds; GetlistViewData reads both to pick which record indexes are new.
        /// </summary>
        private int iFetchCount, iStep;

        /// <summary>
        /// Only the login item and background are set here; all list building waits for
        /// OnAppearing, so it reruns each time the page is shown.
        /// </summary>
        public ClockInHist()
        {
            oLogin = ChangeClass();
            BackgroundColor = Color.White;
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            sCurrentPage = "ClockInHist";
            Title = AppResources.ClockInHist;

            DataTemplate tempTemplate = new DataTemplate(typeof(ClockInHistItemCell));
            DataTemplate TitleTemp = new DataTemplate(typeof(TitleViewCell));
            // Paging restarts on every appearance: the first load covers indexes 0 to 9, and each
            // "More" press adds ten more.
            iStep = 10;
            iFetchCount = 10;

            try
            {
                // The true flag is passed through to GetListData as IsLoadNewData for the first
                // load; the "More" button passes false.
                await GetlistViewData(true);
                
                if (oGroupedRecord.Count > 0)
                {
                    listView = new ListView
                    {
                        BackgroundColor = Color.White,
                        ItemsSource = oGroupedRecord,
                        ItemTemplate = tempTemplate,
                        IsGroupingEnabled = true,
                        GroupDisplayBinding = new Binding("LongName"),
                        GroupHeaderTemplate = TitleTemp,
                        SeparatorColor = Color.FromHex("#e2e2e2")
                    };

                    // Setting SelectedItem to null below fires this handler again with no
                    // selection, which the first check ignores. OpenFlag blocks a second push
                    // while one navigation is still awaited. Rows without a photo do nothing.
                    listView.ItemSelected += async (sender, e) =>
                    {
                        if (listView.SelectedItem == null) return;

                        HistListItem histItem = (HistListItem)e.SelectedItem;
                        listView.SelectedItem = null;

                        if (OpenFlag == false)
                        {
                            OpenFlag = true;

                            if (histItem.IsPhoto)
                            {
                                ClockInHistPic xClockInHistPic = new ClockInHistPic(histItem.AccessoryID, histItem.FileName, histItem.Date + " " + histItem.Time);
                                await Navigation.PushAsync(xClockInHistPic);
                            }

                            OpenFlag = false;
                        }
                    };

                    listView.HasUnevenRows = true;

                    Button btnMore = new Button()
                    {
                        Text = AppResources.More,
                        BackgroundColor = Color.Transparent,
                        TextColor = Color.FromHex("#00b082"),
                        Command = new Command(async () =>
                        {
                            // Example: with ten records shown, a press sets iFetchCount to 20, so
                            // GetlistViewData appends indexes 10 up to at most 19. If fewer than
                            // 20 records came back, the footer is removed because there is nothing
                            // further to page.
                            iFetchCount += iStep;
                            await GetlistViewData(false);
                            if (oGroupedRecord.Count > 0)
                            {
                                // The same grouped collection is reassigned after GetlistViewData
                                // appended to it, so the list refreshes with the added rows.
                                listView.ItemsSource = oGroupedRecord;

                                if (ohrmClockRec.Count < iFetchCount)
                                {
                                    listView.Footer = null;
                                }
                            }
                        })
                    };
                    // The button is offered only when the first fetch filled the whole page. With
                    // exactly ten records it still appears, and pressing it adds nothing and then
                    // hides itself.
                    if (ohrmClockRec.Count >= iFetchCount) { listView.Footer = btnMore; }
                    else { listView.Footer = null; }

                    Content = listView;
                }
                else
                {
                    Label lblNoData = new Label { Text = AppResources.NoData, TextColor = Color.Gray, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) };
                    Content = lblNoData;
                }
            }
            catch (Exception e)
            {
                Label lblNoData = new Label { Text = AppResources.NoData, TextColor = Color.Gray, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) };
                Content = lblNoData;

                await DisplayAlert(AppResources.Warning, e.Message, AppResources.Confirm);
            }
        }

        /// <summary>
        /// Shows a loading mask and waits half a second. If the stored clock date is not today, it
        /// re-checks the login under a 30-second limit. It then fetches records and appends rows
        /// for indexes from iFetchCount - iStep up to the smaller of iFetchCount and the record
        /// count. Each exit path below hides the loading mask. Login failures replace the app's
        /// main page with a LoginPage and return early. The caller then continues with whatever
        /// oGroupedRecord already holds.
        /// </summary>
        private async Task GetlistViewData(bool IsLoadNewData)
        {
            UserDialogs.Instance.ShowLoading("Loading", MaskType.Black);
            await Task.Delay(500);
            try
            {
                // sClockDate is compared as a yyyyMMdd string, so the login check runs only when
                // it differs from today's date.
                if (sClockDate != DateTime.Now.Date.ToString("yyyyMMdd"))
                {
                    try
                    {
                        Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
                        // The token source lives on ClockIn and is shared. It is created when
                        // absent and replaced when a previous timeout already cancelled it;
                        // otherwise a new check would start with a cancelled token.
                        if (ClockIn.cancellationTokenSource == null)
                        {
                            ClockIn.cancellationTokenSource = new System.Threading.CancellationTokenSource();
                        }
                        else if (ClockIn.cancellationTokenSource.IsCancellationRequested)
                        {
                            ClockIn.cancellationTokenSource.Dispose();
                            ClockIn.cancellationTokenSource = new System.Threading.CancellationTokenSource();
                        }
                        // The login check races a 30-second delay. If the delay finishes first,
                        // the shared token is cancelled so CheckLogin can stop, and the
                        // TimeoutException is handled by the catch below.
                        Task loginTask = await Task.WhenAny(CheckLogin(ClockIn.cancellationTokenSource.Token), timeoutTask);
                        if (loginTask == timeoutTask)
                        {
                            ClockIn.cancellationTokenSource.Cancel();
                            throw new TimeoutException();
                        }
                        // The winner is known to be the CheckLogin task here, so awaiting it again
                        // returns its result array without waiting.
                        object[] obj = await (Task<object[]>)loginTask;
                        // When obj[3] is false, obj[0] decides the path: true calls GetParam, and
                        // a false first element there sends the user to the login page with
                        // uParam[1] as the message. When obj[0] is false, the user is sent to the
                        // login page directly. When obj[3] is true, loading continues with no
                        // further check.
                        if (Convert.ToBoolean(obj[3]) == false)
                        {
                            if (Convert.ToBoolean(obj[0]))
                            {
                                object[] uParam = await GetParam();
                                if (!Convert.ToBoolean(uParam[0]))
                                {
                                    UserDialogs.Instance.HideLoading();
                                    ClockIn.CurrClockIn.MainPage = new NavigationPage(new LoginPage(2)) { BarBackgroundColor = Color.FromHex("007B8B") };
                                    await ClockIn.CurrClockIn.MainPage.DisplayAlert(AppResources.Warning, Convert.ToString(uParam[1]), AppResources.Confirm);
                                    return;
                                }
                            }
                            else
                            {
                                UserDialogs.Instance.HideLoading();
                                ClockIn.CurrClockIn.MainPage = new NavigationPage(new LoginPage(2)) { BarBackgroundColor = Color.FromHex("007B8B") };
                                await ClockIn.CurrClockIn.MainPage.DisplayAlert(AppResources.Warning, "嘗試重新登入失敗", AppResources.Confirm);
                                return;
                            }
                        }
                    }
                    catch (TimeoutException TOex)
                    {
                        UserDialogs.Instance.HideLoading();
                        ClockIn.CurrClockIn.MainPage = new NavigationPage(new LoginPage(2)) { BarBackgroundColor = Color.FromHex("007B8B") };
                        await ClockIn.CurrClockIn.MainPage.DisplayAlert(AppResources.Warning, AppResources.Err_Connection2 + "\r\n如有切換網路請重啟APP", AppResources.Confirm);
                        return;
                    }
                    catch (Exception loginConn)
                    {
                        UserDialogs.Instance.HideLoading();
                        ClockIn.CurrClockIn.MainPage = new NavigationPage(new LoginPage(2)) { BarBackgroundColor = Color.FromHex("007B8B") };
                        await ClockIn.CurrClockIn.MainPage.DisplayAlert(AppResources.Warning, loginConn.Message, AppResources.Confirm);
                        return;
                    }
                }

                string sSpot = string.Empty, sDate, sTime;

                try
                {
                    // GetListData fills ohrmClockRec with up to iFetchCount records. The loop
                    // below starts at the previous fetch count, so only records not yet shown
                    // become rows.
                    await GetListData(iFetchCount, false, IsLoadNewData);
                    if (ohrmClockRec != null && ohrmClockRec.Count > 0)
                    {
                        int iMaxCount = ohrmClockRec.Count;
                        if (ohrmClockRec.Count > iFetchCount) { iMaxCount = iFetchCount; }
                        for (int j = (iFetchCount - iStep); j < iMaxCount; j++)
                        {
                            sDate = ohrmClockRec[j].ClockDate.ToString();
                            // ClockDate is expected to be at least eight characters; its first
                            // four, next two and next two are joined with slashes to form the
                            // group title.
                            sDate = sDate.Substring(0, 4) + "/" + sDate.Substring(4, 2) + "/" + sDate.Substring(6, 2);
                            sSpot = ohrmClockRec[j].Addr.Replace("\n", "");
                            sTime = string.Empty;
                            // A ClockTime of "-1" yields an empty time. Otherwise the value is
                            // zero-padded to six digits, e.g. "93005" becomes "093005" and then
                            // "09:30:05".
                            if (ohrmClockRec[j].ClockTime != "-1")
                            {
                                sTime = ohrmClockRec[j].ClockTime.PadLeft(6, '0');
                                sTime = sTime.Substring(0, 2) + ":" + sTime.Substring(2, 2) + ":" + sTime.Substring(4, 2);
                            }
                            else
                            {
                                sTime = "";
                            }

                            bool IsPhoto = false;
                            string AccessoryID = "";
                            string FileName = "";
                            // A row is marked as a photo only when accessory details exist and the
                            // record's Accessorys count is above zero. Its id and file name come
                            // from the detail whose FuncInternalId matches the record's
                            // InternalId.
                            if (oAccessoryDetail != null && oAccessoryDetail.Count > 0 && Convert.ToInt16(ohrmClockRec[j].Accessorys) > 0)
                            {
                                IsPhoto = true;
                                AccessoryDetail AccessoryDetailSource = oAccessoryDetail.Find(x => x.FuncInternalId == ohrmClockRec[j].InternalId);
                                AccessoryID = AccessoryDetailSource.AccessoryId;
                                FileName = AccessoryDetailSource.AccessoryName;
                            }

                            // Records join the current group while their date matches its
                            // LongName. A new date starts a new group, so a date that reappears
                            // after a different one forms a second group with the same title.
                            // Because GroupedHistItemRecord persists between calls, records
                            // appended by "More" continue the last group when the date is
                            // unchanged.
                            if (GroupedHistItemRecord.LongName != sDate)
                            {
                                GroupedHistItemRecord = new GroupedHistListItem(sDate) { new HistListItem(IsPhoto, AccessoryID, FileName, sDate, sTime, sSpot) };
                                oGroupedRecord.Add(GroupedHistItemRecord);
                            }
                            else
                            {
                                GroupedHistItemRecord.Add(new HistListItem(IsPhoto, AccessoryID, FileName, sDate, sTime, sSpot));
                            }
                        }
                    }
                    UserDialogs.Instance.HideLoading();
                }
                catch (Exception ex1)
                {
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert(AppResources.Warning, ex1.Message, AppResources.Confirm);
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                await DisplayAlert(AppResources.Warning, ex.Message, AppResources.Confirm);
            }
        }
    }

    /// <summary>
    /// Renders one HistListItem: a two-row grid of time and place labels bound to Time and Spot,
    /// with an accessory icon in a second column that is visible only when IsPhoto is true.
    /// </summary>
    public class ClockInHistItemCell : ViewCell
    {
        public ClockInHistItemCell()
        {
            Image imageAccessory = new Image
            {
                Source = ImageSource.FromFile("Accessory.png"),
                WidthRequest = 20,
                HeightRequest = 20
            };
            imageAccessory.SetBinding(Image.IsVisibleProperty, "IsPhoto");

            Label TimeTitle = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black,
                Text = AppResources.ClockInTime + ":"
            };

            Label TimeField = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black
            };
            TimeField.SetBinding(Label.TextProperty, "Time");

            Label SpotTitle = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black,
                Text = AppResources.ClockInSpot + ":"
            };

            Label Spot = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black
            };
            Spot.SetBinding(Label.TextProperty, "Spot");

            Grid grid_reminder = new Grid
            {
                Padding = new Thickness(0, 10, 0, 10),
                ColumnDefinitions =
                {
                     new ColumnDefinition { Width = GridLength.Auto },
                     new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },

                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto},
                    new RowDefinition { Height = GridLength.Auto},
                }
            };

            grid_reminder.Children.Add(TimeTitle, 0, 0);
            grid_reminder.Children.Add(TimeField, 1, 0);
            grid_reminder.Children.Add(SpotTitle, 0, 1);
            grid_reminder.Children.Add(Spot, 1, 1);
                        
            Grid grid = new Grid
            {
                BackgroundColor = Color.White,
                Padding = new Thickness(5, 0, 5, 0),
                ColumnDefinitions =
                {
                     new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                     new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }
                }
            };

            grid.Children.Add(grid_reminder, 0, 0);
            grid.Children.Add(imageAccessory, 1, 0);

            View = grid;
        }

        /// <summary>
        /// Hands the cell's binding context to its root view so the Time, Spot and IsPhoto bindings
        /// read from the bound HistListItem.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            View.BindingContext = BindingContext;

            base.OnBindingContextChanged();
        }
    }

    /// <summary>
    /// Shows one attached photo with the record's date and time as the page title.
    /// </summary>
    public class ClockInHistPic : BasePage
    {
        private wbsLoginItem oLogin = new wbsLoginItem();

        public ClockInHistPic(string sAccessoryID, string sFileName, string sTitle)
        {
            oLogin = ChangeClass();
            Title = sTitle;

            // UploadPath runs a synchronous service call, so this constructor blocks until the
            // power-list reply arrives.
            string sFilePath = UploadPath(oLogin);
            object[] obj = new object[3] { sFilePath, sAccessoryID, sFileName };

            // Sends the upload path, accessory id and file name to the DownLoadAccessory service;
            // its return value is not used. The image below is then loaded straight from the
            // server URL built from the same id and file name.
            DependencyService.Get<FuncInterface>().GetXmlData(oLogin, "DownLoadAccessory", obj, true, "EipAppInfo");

            Image picRecord = new Image
            {
                Source = ImageSource.FromUri(new Uri(oLogin.Url + "/Upload/1003/" + sAccessoryID + "/" + sFileName)),
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            Content = new StackLayout
            {
                Children = {
                    picRecord
                }
            };
        }

        /// <summary>
        /// Asks the GetPowerList_A service for the power list and passes the reply through
        /// XmlForClass. A non-empty result is deserialized as a list of TbPowerList and the first
        /// entry's FilePath is returned. An empty result gives an empty string.
        /// </summary>
        public string UploadPath(wbsLoginItem oLogin)
        {
            object[] obj = new object[3] { "hrmPunchTime", 1003, false };
            string sFilePath = string.Empty;
            string tbPowerListRecord = DependencyService.Get<FuncInterface>().GetXmlData(oLogin, "GetPowerList_A", obj, false, "EipAppInfo");
            tbPowerListRecord = XmlForClass(tbPowerListRecord, "TbPowerList", true, "tbPowerList");

            if (tbPowerListRecord != string.Empty)
            {
                TextReader reader = new StringReader(tbPowerListRecord);
                List<TbPowerList> oPowerList = (List<TbPowerList>)new XmlSerializer(typeof(List<TbPowerList>)).Deserialize(reader);
                sFilePath = oPowerList[0].FilePath;
            }

            return sFilePath;
        }
    }

    /// <summary>
    /// Renders a single-row cell with a fixed time caption on the left and the bound Time value
    /// aligned to the right, each taking half the width.
    /// </summary>
    public class ClockInPageCell : ViewCell
    {
        public ClockInPageCell()
        {
            Label TimeTitle = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black,
                Text = AppResources.ClockInTime + "："
            };

            Label TimeField = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End,
                TextColor = Color.Black
            };
            TimeField.SetBinding(Label.TextProperty, "Time");

            Grid grid_reminder = new Grid
            {
                BackgroundColor = Color.White,
                Padding = new Thickness(10, 5, 10, 5),
                ColumnDefinitions =
                {
                     new ColumnDefinition { Width = GridLength.Star },
                     new ColumnDefinition { Width = GridLength.Star }
                },

                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                }
            };

            grid_reminder.Children.Add(TimeTitle, 0, 0);
            grid_reminder.Children.Add(TimeField, 1, 0);

            View = grid_reminder;
        }

        /// <summary>
        /// Copies the cell's binding context to its root grid so the Time binding on TimeField
        /// resolves against the bound item.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            View.BindingContext = BindingContext;

            base.OnBindingContextChanged();
        }
    }
}
