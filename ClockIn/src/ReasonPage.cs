/*
 * Lets the user pick a reason from a list and then sends an automatic punch record that includes
 * the chosen reason's key. Each time the page appears, OnAppearing parses two XML strings held by
 * Reason into lists of TbD1 key/value rows. It fills a picker from the second list's values in
 * list order and rebuilds the whole page content. The confirm handler maps the picker index back
 * into that same list to get the key. It shows the returned date and time only when three values
 * come back, and then returns to the root page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Xamarin.Forms;

namespace ClockIn
{
    public class ReasonPage : BasePage
    {
        /// <summary>
        /// Rows parsed from Reason.sTbD1, scanned only for the row keyed WorkAtt.
        /// </summary>
        List<TbD1> oTbD1;
        /// <summary>
        /// Rows parsed from Reason.sTbD2. Their order fixes the picker indexes, which the confirm
        /// handler uses to index back into this list.
        /// </summary>
        List<TbD1> oTbD2;
        public EventHandler<wbsLoginItem> LoginSetting;
        /// <summary>
        /// Replaced in the constructor by ChangeClass and passed with each punch request.
        /// </summary>
        wbsLoginItem oLogin = new wbsLoginItem();

        public ReasonPage()
        {
            Title = Resx.AppResources.ReasonP;

            oLogin = ChangeClass();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            
            string sTbD1_Message = string.Empty;
            string sTbD1 = Reason.sTbD1;
            // When the XML conversion returns empty, oTbD1 keeps its earlier value; on the first
            // appearance it is null and there is nothing to read.
            sTbD1 = XmlForClass(sTbD1, "TbD1", true, "Table1");
            if (sTbD1 != string.Empty)
            {
                XmlSerializer serializer;
                StringReader reader = new StringReader(sTbD1);
                serializer = new XmlSerializer(typeof(List<TbD1>));
                oTbD1 = (List<TbD1>)serializer.Deserialize(reader);
            }
            foreach (TbD1 oRow in oTbD1 ?? new List<TbD1>())
            {
                if (oRow.sKey == "WorkAtt")
                {
                    sTbD1_Message = oRow.sValue;
                }
            }


            string sTbD2 = Reason.sTbD2;
            sTbD2 = XmlForClass(sTbD2, "TbD1", true, "Table1");
            if (sTbD2 != string.Empty)
            {
                XmlSerializer serializer;
                StringReader reader = new StringReader(sTbD2);
                serializer = new XmlSerializer(typeof(List<TbD1>));
                oTbD2 = (List<TbD1>)serializer.Deserialize(reader);
            }

            // Keys run 0, 1, 2 and so on in list order, so picker index i matches oTbD2[i]. For
            // rows with values A and B, the picker lists A then B.
            Dictionary<int, string> oTbD = new Dictionary<int, string>();
            int i = 0;
            foreach (TbD1 oRow in oTbD2)
            {
                oTbD.Add(i, oRow.sValue);
                i++;
            }




            // A new picker and new content are built on every appearance, so the selection resets
            // to the first reason each time the page shows.
            var ReasonPicker = new Picker
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };
            foreach (string oStr in oTbD.Values)
            {
                ReasonPicker.Items.Add(oStr);
            }
            // The first reason is preselected, so confirming without touching the picker sends row
            // 0's key.
            ReasonPicker.SelectedIndex = 0;
            ReasonPicker.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));

            
            var lbOnReason = new Label                   // 備註說明
            {
                Text = Resx.AppResources.Reason,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };
            lbOnReason.TextColor = Color.FromHex("#7B7B7B");


            Button btnConfirm = new Button
            {
                Text = Resx.AppResources.Confirm,
                TextColor = Color.White,
                BackgroundColor = Color.FromHex("007B8B")
            };


            StackLayout oLayoutButton = new StackLayout
            {
                Padding = new Thickness(20, 10, 20, 0),
                Orientation = StackOrientation.Vertical,
                Children = { btnConfirm }
            };

            Grid dataGridOnline = new Grid
            {
                ColumnDefinitions = {
                        new ColumnDefinition { Width = GridLength.Auto },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                    },
            };
            dataGridOnline.Children.Add(lbOnReason, 0, 0);
            dataGridOnline.Children.Add(ReasonPicker, 1, 0);       //原因選單

            var insScrollView = new ScrollView                                      // 最外層layout-ScrollView
            {
                Padding = new Thickness(20, 0, 20, 30),
                Content = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Children = {
                            dataGridOnline,
                            oLayoutButton
                        }
                }
            };
            //正常打卡
            Content = insScrollView;





            // The handler captures this appearance's picker and reads the oTbD2 field at click
            // time. The punch request is a synchronous call.
            btnConfirm.Clicked += async (sender, e) =>
            {
                int iPicker = ReasonPicker.SelectedIndex;
                // Argument order as sent: address, the raw unparsed first XML string, the chosen
                // row's key, latitude, longitude.
                object[] oKeyData = new object[] { Reason.sAddr, Reason.sTbD1, oTbD2[iPicker].sKey, Reason.sLatitude, Reason.sLongitude };
                object oReturn_Key = DependencyService.Get<FuncInterface>().GetXmlData2(oLogin, "DoAutoPunchRec_APP", oKeyData, true, "hrmPunchOnLine");

                // A three-element reply is treated as success, with a digit date in element 1 and
                // a digit time in element 2. Any other length skips the alert.
                if (((Object[])oReturn_Key).Length == 3)
                {
                    object sRecDate = ((Object[])oReturn_Key)[1];
                    object sRecTime = ((Object[])oReturn_Key)[2];

                    // The date digits are split 4, 2 and 2 and joined with dashes.
                    string sRec = sRecDate.ToString().Substring(0, 4) + "-" + sRecDate.ToString().Substring(4, 2) + "-" + sRecDate.ToString().Substring(6, 2);
                    // The time is left-padded to 6 digits, so 93005 becomes "093005" and shows as
                    // 09:30:05.
                    sRec = sRec + "  " + sRecTime.ToString().PadLeft(6, '0').Substring(0, 2) + ":" + sRecTime.ToString().PadLeft(6, '0').Substring(2, 2) + ":" + sRecTime.ToString().PadLeft(6, '0').Substring(4, 2);

                    await DisplayAlert(Resx.AppResources.ClockInSuccess, sRec, "OK");
                }

                // Runs after either outcome, so the page returns to the root whether or not a
                // record time was shown.
                await this.Navigation.PopToRootAsync();
            };
        }
    }
}
