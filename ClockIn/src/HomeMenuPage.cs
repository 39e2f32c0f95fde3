/*
 * Builds the slide-out menu page, chooses which entries it shows, and routes each selection. The
 * About page comes from the current culture, and the entry list is one of three arrays, chosen
 * from iReSerVer and iHaveHR. When an entry is tapped, its MenuTag decides what happens. The
 * entry's page is handed to the host through OnMenuSelect or OnMenuSelectNoTab, or the whole
 * HomePage is rebuilt around sCurrentPage, or the user is logged out. The host must assign both
 * callbacks before any entry is selected.
 */
using System;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace ClockIn
{
    public class HomeMenuPage : BasePage
    {
        /// <summary>
        /// Holds the object returned by ChangeClass during logout, which is then passed to
        /// WriteParaLogin.
        /// </summary>
        private wbsLoginItem oLogin;
        /// <summary>
        /// Called with the tab page for clock-in entries on Android. The handler calls it with no
        /// null check, so it must already be set.
        /// </summary>
        public Action<TabbedPage> OnMenuSelect { get; set; }
        public Action<ContentPage> OnMenuSelectNoTab { get; set; }
        public HomeMenuPage()
        {

            Title = "Menu";
            Icon = "menu.png";
            ContentPage AboutPage;
            Padding = new Thickness(10, 20);

            // "zh-TW" and any culture not listed get AboutPage_CHT. Only "zh-CN" gets
            // AboutPage_CHS.
            switch (DependencyService.Get<FuncInterface>().GetCurrentCultureInfo().ToString())
            {
                case "zh-TW":
                    AboutPage = new AboutPage_CHT();
                    break;
                case "zh-CN":
                    AboutPage = new AboutPage_CHS();
                    break;
                default:
                    AboutPage = new AboutPage_CHT();
                    break;
            }

            var menuItems = new MenuItem[] { };

            // When iReSerVer is below 20191122, the list has no ClockInWIFI entry. Otherwise
            // iHaveHR of 0 gives seven entries, and any other value adds ChangeAddr for eight.
            if (20191122 > iReSerVer)
            {
                // The AboutPage entry returns the single instance created above on every
                // selection, while the other entries build a new page each time. Logout has no
                // page factory and is handled by its tag alone.
                menuItems = new[]
                {
                new MenuItem { MenuTitle = Resx.AppResources.ClockInPage, MenuIcon = "tab1.png", MenuPage= () =>  new TabPage("ClockInPage"),MenuTag="ClockInPage" },
                new MenuItem { MenuTitle = Resx.AppResources.ClockInHist, MenuIcon = "tab2.png", MenuPage= () =>  new TabPage("ClockInHist"),MenuTag="ClockInHist" },
                new MenuItem { MenuTitle = Resx.AppResources.AttendanceRecord, MenuIcon = "tab3.png", MenuPageNoTab = () =>  new AttendanceRecordPage(),MenuTag="AttendanceRecordPage" },
                new MenuItem { MenuTitle = Resx.AppResources.PwdModify, MenuIcon = "PwdModify.png", MenuPageNoTab= () =>  new PwdModify(), MenuTag="PwdModify" },
                new MenuItem { MenuTitle = Resx.AppResources.AboutPage, MenuIcon = "about.png", MenuPageNoTab= () => AboutPage, MenuTag="AboutPage" },
                new MenuItem { MenuTitle = Resx.AppResources.Logout, MenuIcon = "logout.png", MenuTag ="Logout" }
                };
            }
            else if (iHaveHR == 0)
            {
                menuItems = new[]
                {
                new MenuItem { MenuTitle = Resx.AppResources.ClockInPage, MenuIcon = "tab1.png", MenuPage= () =>  new TabPage("ClockInPage"),MenuTag="ClockInPage" },
                new MenuItem { MenuTitle = Resx.AppResources.ClockInWIFI, MenuIcon = "tab1.png", MenuPage= () =>  new TabPage("ClockInWIFI"),MenuTag="ClockInWIFI" },
                new MenuItem { MenuTitle = Resx.AppResources.ClockInHist, MenuIcon = "tab2.png", MenuPage= () =>  new TabPage("ClockInHist"),MenuTag="ClockInHist" },
                new MenuItem { MenuTitle = Resx.AppResources.AttendanceRecord, MenuIcon = "tab3.png", MenuPageNoTab = () =>  new AttendanceRecordPage(),MenuTag="AttendanceRecordPage" },
                new MenuItem { MenuTitle = Resx.AppResources.PwdModify, MenuIcon = "PwdModify.png", MenuPageNoTab= () =>  new PwdModify(), MenuTag="PwdModify" },
                new MenuItem { MenuTitle = Resx.AppResources.AboutPage, MenuIcon = "about.png", MenuPageNoTab= () => AboutPage, MenuTag="AboutPage" },
                new MenuItem { MenuTitle = Resx.AppResources.Logout, MenuIcon = "logout.png", MenuTag ="Logout" }
                };
            }
            else
            {
                menuItems = new[]
                {
                new MenuItem { MenuTitle = Resx.AppResources.ClockInPage, MenuIcon = "tab1.png", MenuPage= () =>  new TabPage("ClockInPage"),MenuTag="ClockInPage" },
                new MenuItem { MenuTitle = Resx.AppResources.ClockInWIFI, MenuIcon = "tab1.png", MenuPage= () =>  new TabPage("ClockInWIFI"),MenuTag="ClockInWIFI" },
                new MenuItem { MenuTitle = Resx.AppResources.ClockInHist, MenuIcon = "tab2.png", MenuPage= () =>  new TabPage("ClockInHist"),MenuTag="ClockInHist" },
                new MenuItem { MenuTitle = Resx.AppResources.AttendanceRecord, MenuIcon = "tab3.png", MenuPageNoTab = () =>  new AttendanceRecordPage(),MenuTag="AttendanceRecordPage" },
                new MenuItem { MenuTitle = Resx.AppResources.ChangeAddr, MenuIcon = "SpotSetting.png", MenuPageNoTab= () =>  new ChangeAddr(),MenuTag="ChangeAddr" },
                new MenuItem { MenuTitle = Resx.AppResources.PwdModify, MenuIcon = "PwdModify.png", MenuPageNoTab= () =>  new PwdModify(), MenuTag="PwdModify" },
                new MenuItem { MenuTitle = Resx.AppResources.AboutPage, MenuIcon = "about.png", MenuPageNoTab= () => AboutPage, MenuTag="AboutPage" },
                new MenuItem { MenuTitle = Resx.AppResources.Logout, MenuIcon = "logout.png", MenuTag ="Logout" }
                };
            }

            // Each row is rendered by MenuItemCell, with uneven row heights allowed below.
            var itemTemplate = new DataTemplate(typeof(MenuItemCell));

            var listView = new ListView
            {
                ItemsSource = menuItems,
                ItemTemplate = itemTemplate,
                BackgroundColor = Color.White,
                HasUnevenRows = true
            }
            ;

            listView.ItemSelected += async (sender, e) =>
            {
                // Setting SelectedItem to null at the end raises ItemSelected again. Without this
                // return, the cast would give null and reading MenuTag would throw.
                if (listView.SelectedItem == null) return;
                var item = (MenuItem)e.SelectedItem;

                // Routing depends on the tag, not the title, so a new entry needs a tag matching
                // one of these cases. An unmatched tag only clears the selection.
                switch (item.MenuTag)
                {
                    case "ClockInPage":
                    case "ClockInWIFI":
                    case "ClockInHist":
                        // On Android, the tab page is built and handed to the host, which swaps it
                        // in as the detail page.
                        if (DeviceInfo.Platform == DevicePlatform.Android)
                        {
                            var page = item.MenuPage();
                            OnMenuSelect(page);
                        }
                        else
                        {
                            // On other platforms, the tag is stored and MainPage is replaced with
                            // a new HomePage, whose constructor reads sCurrentPage to pick the tab
                            // to open.
                            sCurrentPage = item.MenuTag;
                            Application.Current.MainPage = new HomePage();
                        }
                        break;
                    case "AttendanceRecordPage":
                    case "SpotSettingPage":
                    case "ChangeAddr":
                    case "PwdModify":
                    case "AboutPage":
                        // Pages without tabs go through OnMenuSelectNoTab, and the host wraps them
                        // in a NavigationPage.
                        var pageNoTab = item.MenuPageNoTab();
                        OnMenuSelectNoTab(pageNoTab);
                        break;
                    case "Logout":
                        // The password is blanked first, then the ChangeClass result is written.
                        // The write is awaited so it finishes before Logout(0) runs.
                        LoginItem.Password = "";
                        oLogin = ChangeClass();
                        await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
                        ClockIn.CurrClockIn.Logout(0);
                        break;
                }
                // Clearing the selection lets the same entry be chosen again, since ItemSelected
                // fires only when the selection changes.
                listView.SelectedItem = null;
            };

            var imgTitle = new Image();
            imgTitle.Source = "TitleMenu.png";
            // The title image sits above the list in a vertical stack.
            var MenuLayout = new StackLayout
            {
                Children = {
                imgTitle,
                listView
            }
            };
            Content = MenuLayout;
        }
    }
}
