/*
 * Builds a fixed, read-only About page entirely in the constructor. The title carries the app
 * version from the registered DeviceInterFace service, and the content stacks a header image above
 * a form-style TableView. The table holds a company description section followed by one section
 * per office, each with a single cell giving a phone number and an address. No state is kept and
 * no events are handled, so changing the page means editing the literal tree.
 */
namespace ClockIn
{
    using global::ClockIn.Resx;
    using Xamarin.Essentials;
    using Xamarin.Forms;

    public class AboutPage_CHT : BasePage
    {
        /// <summary>
        /// Needs a DeviceInterFace implementation registered with the DependencyService before the
        /// page is created; otherwise Get returns null and building the title throws.
        /// </summary>
        public AboutPage_CHT()
        {
            

            // The page title shows the app version reported by the DeviceInterFace service.
            Title = "Version: " + DependencyService.Get<DeviceInterFace>().GetAppVersion();


            // Start alignment keeps the image at its own width against the left margin instead of
            // stretching it across the padded column.
            Image imgTitle = new Image
            {
                HorizontalOptions = LayoutOptions.Start,
                Source = ImageSource.FromFile("ChiTitle_CHT.png"),
            };

            TableView tv = new TableView
            {
                BackgroundColor = Color.White,
                Intent = TableIntent.Form,
                Root = new TableRoot("About")
                {
                    new TableSection("示例軟件科技有限公司")
                    {
                        // A ViewCell wraps the description because a TextCell offers only a Text
                        // and Detail pair, not a free-flowing label.
                        new ViewCell
                        {
                            View = new StackLayout
                            {
                                Padding = new Thickness(10, 0, 10, 0),
                                Children =
                                {
                                    new Label
                                    {
                                        // One point below the platform's Medium size; on the
                                        // headless platform GetNamedSize returns 15 for Medium, so
                                        // the label uses 14.
                                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof (Label)) - 1,
                                        Text = "秉持產品標準化、套裝化、服務化之理念，兩岸三地企業計算機化領導供貨商"
                                    },
                                }
                            }
                        }
                    },
                    new TableSection("示例大陸總部")
                    {
                        new TextCell
                        {
                            // Each office section holds one TextCell: the phone number as the main
                            // line and the address as the Detail line beneath it.
                            Text = "電話：000-00000001",
                            Detail = "地址：示例市示例路1號"
                        }
                    },
                    new TableSection("示例上海公司")
                    {
                        new TextCell
                        {
                            Text = "電話：000-00000002",
                            Detail = "地址：示例市示例路2號"
                        }
                    },
                    new TableSection("示例廣州公司")
                    {
                        new TextCell
                        {
                            Text = "電話：000-00000003",
                            Detail = "地址：示例市示例路3號"
                        }
                    },
                    new TableSection("示例北京公司")
                    {
                        new TextCell
                        {
                            Text = "電話：000-00000004",
                            Detail = "地址：示例市示例路4號"
                        }
                    },
                    new TableSection("示例福建公司")
                    {
                        new TextCell
                        {
                            Text = "電話：000-00000001",
                            Detail = "地址：示例市示例路5號"
                        }
                    },
                    new TableSection("示例深圳公司")
                    {
                        new TextCell
                        {
                            Text = "電話：000-00000005",
                            Detail = "地址：示例市示例路6號"
                        }
                    },
                    new TableSection("示例瀋陽公司")
                    {
                        new TextCell
                        {
                            Text = "電話：000-00000006",
                            Detail = "地址：示例市示例路7號"
                        }
                    },
                    new TableSection("示例東莞公司")
                    {
                        new TextCell
                        {
                            Text = "電話：000-00000007",
                            Detail = "地址：示例市示例路8號"
                        }
                    }
                }
            };
           
        
            // Pads 10 on the left and right so the image and the table share the same margins as
            // the description cell inside the table.
            StackLayout sl = new StackLayout
            {
                Padding=new Thickness(10,0, 10, 0),
                Children =
                {
                    imgTitle,
                    tv
                }
            };

            // The outer layout supplies the white background behind the padded column, matching
            // the table's own BackgroundColor.
            this.Content = new StackLayout
            {
                BackgroundColor=Color.White,
                Children = 
                {
                    sl
                }
            };
        }
    }
}
