/*
 * Hosts HomeMenuPage as the master drawer and shows each chosen page as the detail, inside a
 * NavigationPage with bar colour 007B8B. The drawer closes after every selection.
 */
using Xamarin.Forms;

namespace ClockIn
{
    public class HomePage : MasterDetailPage
    {
        public HomePage()
        {
            var menuPage = new HomeMenuPage();
            menuPage.OnMenuSelect = menuItem =>
            {
                Detail = new NavigationPage(menuItem) { BarBackgroundColor = Color.FromHex("007B8B") };
                IsPresented = false;
            };
            menuPage.OnMenuSelectNoTab = menuItem =>
            {
                Detail = new NavigationPage(menuItem) { BarBackgroundColor = Color.FromHex("007B8B") };
                IsPresented = false;
            };
            Master = menuPage;

            // HomeMenuPage sets sCurrentPage before rebuilding this page on platforms other than
            // Android. A null or empty value falls back to "ClockInPage".
            if (!string.IsNullOrEmpty(BasePage.sCurrentPage))
            {
                Detail = new NavigationPage(new TabPage(BasePage.sCurrentPage)) { BarBackgroundColor = Color.FromHex("007B8B") };
            }
            else
            {
                Detail = new NavigationPage(new TabPage("ClockInPage")) { BarBackgroundColor = Color.FromHex("007B8B") };
            }

            if (Device.RuntimePlatform == Device.UWP)
            {
                // On UWP, the menu stays split beside the detail in portrait orientation.
                MasterBehavior = MasterBehavior.SplitOnPortrait;
            }
        }
    }
}
