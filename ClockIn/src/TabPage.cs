/*
 * Builds the clock-in tabs and selects the one named by sTag. The WIFI tab is added only when
 * BasePage.iReSerVer, set during login, is at least iWIFIVer, so tab indexes shift with that
 * check.
 */
using System;
using ClockIn.Resx;
using Xamarin.Forms;

namespace ClockIn
{
	public class TabPage : TabbedPage
	{
		public TabPage(string sTag)
		{
			int iWIFIVer = 20191122;

			Title = AppResources.ClockInPage;
			Children.Add(new ClockInPage()
			{
				Icon = "GPS.png",
				Title = AppResources.ClockInPage
			});
			if (iWIFIVer <= BasePage.iReSerVer)
			{
				Children.Add(new ClockInWIFI()
				{
					Icon = "wifi.png",
					Title = AppResources.ClockInWIFI
				});
			}
			Children.Add(new ClockInHist()
			{
				Icon = "tab2.png",
				Title = AppResources.ClockInHist
			});

			// An sTag that matches no case leaves the first tab current.
			switch (sTag)
			{
				case "ClockInPage":
					CurrentPage = Children[0];
					break;
				case "ClockInWIFI":
					CurrentPage = Children[1];
					break;
				case "ClockInHist":
					if (iWIFIVer <= BasePage.iReSerVer)
					{
						CurrentPage = Children[2];
					}
					else
					{
						CurrentPage = Children[1];
					}
					break;
			}
		}
	}
}
