/*
 * Runs the sign-in check when the page appears and then opens HomePage according to the type code
 * the server's GetPlace method returns. OnAppearing calls CheckLogin only when a password is
 * stored. CheckLogin signs in on a background task and then checks the server's app version and
 * two account flags. On failure it shows an alert and either returns to the login page or logs
 * out. When bIsLogin is set, OnAppearing stores the GetPlace code in iClockInType and, for codes 3
 * and 5, loads oGetPlace and sets iPlaceIndex. oLogin is the login object passed to every server
 * call and save.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;
using ClockIn.Resx;
using Xamarin.Forms;

namespace ClockIn
{
	public class SpotSettingPage : BasePage
	{
		public EventHandler<wbsLoginItem> LoginSetting;
		wbsLoginItem oLogin = new wbsLoginItem();

		public SpotSettingPage()
		{
			// oLogin is taken from ChangeClass once, when the page is built.
			oLogin = ChangeClass();
		}

		protected override async void OnAppearing()
		{
			// When CheckNotLink reports true, the method returns before base.OnAppearing and
			// before any login or server call.
			if (CheckNotLink()) { return; }

			base.OnAppearing();

			// With no stored password, no sign-in is tried: IsPass is cleared and the login page
			// is shown.
			if (!string.IsNullOrEmpty(LoginItem.Password))
			{
				await CheckLogin();
			}
			else
			{
				LoginItem.IsPass = false;
				ClockIn.CurrClockIn.ShowLoginPage();
			}

			// This depends only on bIsLogin, so a login set before this page appeared also reaches
			// here, because CheckLogin does nothing once the flag is set.
			if (bIsLogin)
			{
				Acr.UserDialogs.UserDialogs.Instance.ShowLoading("Loading", Acr.UserDialogs.MaskType.Black);
				// The GetPlace request runs on a worker task so the UI thread is not blocked while
				// the loading dialog shows.
				var PlaceInfo = await Task.Run(() =>
				{
					return DependencyService.Get<FuncInterface>().GetXmlData2(oLogin, "GetPlace", new object[] { }, false, "hrmPunchTime");
				});
				Acr.UserDialogs.UserDialogs.Instance.HideLoading();
				// A failed call returns its error text instead of the array.
				if (PlaceInfo is string)
				{
					await DisplayAlert(AppResources.Warning, (string)PlaceInfo, AppResources.Confirm);
					return;
				}

				// Element 0 is the type code. Codes 0, 1, 2 and 4 only set iClockInType and open
				// HomePage. Codes 3 and 5 also read the place list from element 1. Any other code
				// opens nothing.
				switch ((int)((object[])PlaceInfo)[0])
				{
					//not 出勤
					case 0:
						iClockInType = 0;
						await Navigation.PushModalAsync(new HomePage());
						break;
					//能換，v1.0用
					case 1: //不能換(lock)
					case 4:
						iClockInType = (int)((object[])PlaceInfo)[0];
						await Navigation.PushModalAsync(new HomePage());
						break;
					//不用換(nolock)
					case 2:
						iClockInType = 2;
						await Navigation.PushModalAsync(new HomePage());
						break;
					//能換(no lock)
					case 3:
					//不能換，v1.1用
					case 5:
						iClockInType = (int)((object[])PlaceInfo)[0];

						// The XML text in element 1 is passed through BasePage.XmlForClass, and
						// the result is deserialized as a List<GetPlace> that replaces oGetPlace.
						var stringReader = new System.IO.StringReader(BasePage.XmlForClass((string)((object[])PlaceInfo)[1], "GetPlace", true, "GetPlace"));
						var serializer = new XmlSerializer(typeof(List<GetPlace>));
						oGetPlace = (List<GetPlace>)serializer.Deserialize(stringReader);

						Dictionary<int, string> PlaceDict = new Dictionary<int, string>();
						int GetPlaceCount = 0;
						foreach (var list in oGetPlace)
						{
							// A place matches when ClockInSpot equals the account, latitude and
							// longitude joined with no separator. If several places match,
							// iPlaceIndex keeps the last one. If none matches, iPlaceIndex is left
							// unchanged.
							if (oLogin.ClockInSpot == oLogin.Account + oGetPlace[GetPlaceCount].Latitude + oGetPlace[GetPlaceCount].Longitude)
							{
								iPlaceIndex = GetPlaceCount;

								if (!Flag.SpotSettingPage)
								{
									Flag.SpotSettingPage = true;
								}
							}

							// Each index maps to AddrName, or to "(latitude,longitude)" when the
							// name is empty, for example "(25.03,121.56)".
							if (oGetPlace[GetPlaceCount].AddrName == string.Empty)
							{
								PlaceDict.Add(GetPlaceCount, "(" + oGetPlace[GetPlaceCount].Latitude + "," + oGetPlace[GetPlaceCount].Longitude + ")");
							}
							else
							{
								PlaceDict.Add(GetPlaceCount, oGetPlace[GetPlaceCount].AddrName);
							}

							GetPlaceCount++;
						}

						await Navigation.PushModalAsync(new HomePage());
						break;
				}
			}
		}

		private async Task CheckLogin()
		{
			// Does nothing once bIsLogin is set. Login's reply is read as element 0 for success
			// and element 2 for the error message.
			if (!bIsLogin)
			{
				object[] result = (object[])(await Task.Run(() => { return Login(oLogin); }));
				bool checkLogin = Convert.ToBoolean(result[0]);
				string msg = Convert.ToString(result[2]);

				if (checkLogin)
				{
					bIsLogin = true;

					object[] args = { 1003 };
					// A string reply is an error text. Otherwise elements 0 to 4 hold the version
					// code, the version string, two flags and a message.
					object AppVersionInfo = await Task.Run(() => DependencyService.Get<FuncInterface>().GetXmlData2(oLogin, "CheckAppVersion", args, false, "EipAppInfo"));

					if (AppVersionInfo.GetType() != typeof(string))
					{
						// Every "CI" is removed before parsing, so "CI20191122" gives 20191122;
						// TabPage later compares iReSerVer with its WIFI threshold.
						iReSerVer = Convert.ToInt32(Convert.ToString(((object[])AppVersionInfo)[0]).Replace("CI", ""));
						//20160810為20160801的特殊列外回復
						//20190722為20190720的特殊列外回復
                        //20191122為20190920的特殊列外回復
						if (iServerVer == iReSerVer || iReSerVer == 20160810 || iReSerVer == 20190722 || iReSerVer == 20191122)
						{
							// Reached when the reported version equals iServerVer or is one of the
							// three listed values.
							Parameter.Version = (string)((object[])AppVersionInfo)[1];

							// Both element 2 and element 3 must be true to stay logged in. If
							// element 2 is false, the server's message in element 4 is shown; if
							// element 3 is false, LoginError_1 is shown.
							if ((bool)((object[])AppVersionInfo)[2])
							{
								if ((bool)((object[])AppVersionInfo)[3])
								{
									bIsLogin = true;

									iHaveHR = 0;
									// The extra parameter query runs only on an exact version
									// match. iHaveHR becomes 1 only if the returned text contains
									// the X_IsChangeAddr true element, and stays 0 on a null
									// reply.
									if (iServerVer == iReSerVer)
									{
										object[] args1 = { "EipAppParam", 0, "*", "", "", "", false, 1 };
										var XmlData = await Task.Run(() => DependencyService.Get<FuncInterface>().GetXmlData2(oLogin, "GetXmlDataEx", args1, false, "EipAppInfo"));
										if (XmlData != null)
										{
											if (XmlData.ToString().Contains("<X_IsChangeAddr>true</X_IsChangeAddr>"))
											{
												iHaveHR = 1;
											}
										}
									}
								}
								else
								{
									await DisplayAlert(AppResources.Warning, AppResources.LoginError_1, AppResources.Confirm);

									//Label user & devices_app
									bIsLogin = false;
									// Every version or flag failure follows the same steps: clear
									// IsPass on oLogin and LoginItem only when the password is
									// kept, save oLogin, then show the login page.
									if (oLogin.PassKeep)
									{
										oLogin.IsPass = false;
										LoginItem.IsPass = false;
									}
									await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
									ClockIn.CurrClockIn.ShowLoginPage();
									return;
								}
							}
							else
							{
								await DisplayAlert(AppResources.Warning, (string)((object[])AppVersionInfo)[4], AppResources.Confirm);

								//Label user & devices_app
								bIsLogin = false;
								if (oLogin.PassKeep)
								{
									oLogin.IsPass = false;
									LoginItem.IsPass = false;
								}
								await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
								ClockIn.CurrClockIn.ShowLoginPage();
								return;
							}
						}
						else
						{
							//Label user & devices_app
							bIsLogin = false;

							// Equality was handled above, so exactly one of these alerts shows:
							// CheckVer1 with both numbers when the reported version is lower than
							// iServerVer, CheckVer when it is higher.
							if (iServerVer > iReSerVer)
							{
								Acr.UserDialogs.UserDialogs.Instance.HideLoading();
								await DisplayAlert(AppResources.Warning, string.Format(AppResources.CheckVer1, iReSerVer.ToString(), iServerVer.ToString()), AppResources.Confirm);
							}
							else if (iServerVer < iReSerVer)
							{
								Acr.UserDialogs.UserDialogs.Instance.HideLoading();
								await DisplayAlert(AppResources.Warning, AppResources.CheckVer, AppResources.Confirm);
							}

							if (oLogin.PassKeep)
							{
								oLogin.IsPass = false;
								LoginItem.IsPass = false;
							}
							await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
							ClockIn.CurrClockIn.ShowLoginPage();
							return;
						}
					}
					else
					{
						// The error text is cut just before "Stack trace:" only when that marker
						// appears after the first character, so "Timeout Stack trace: ..." becomes
						// "Timeout ".
						if (AppVersionInfo.ToString().IndexOf("Stack trace:", StringComparison.Ordinal) > 0)
						{
							AppVersionInfo = AppVersionInfo.ToString().Substring(0, AppVersionInfo.ToString().IndexOf("Stack trace:", StringComparison.Ordinal));
						}
						await DisplayAlert(AppResources.Warning, (string)AppVersionInfo, AppResources.Confirm);

						//Label user & devices_app
						bIsLogin = false;

						if (oLogin.PassKeep)
						{
							oLogin.IsPass = false;
							LoginItem.IsPass = false;
						}
						await DependencyService.Get<FuncInterface>().WriteParaLogin(oLogin);
						ClockIn.CurrClockIn.ShowLoginPage();
					}
				}
				else
				{
					// Messages are matched by substring in this order. The first two cases end in
					// Logout(4); the others clear LoginItem.IsPass and show the login page.
					if (msg.Contains("PasswordRemindChangeException"))
					{
						await DisplayAlert(AppResources.Warning, AppResources.LoginError_2, AppResources.Confirm);
						ClockIn.CurrClockIn.Logout(4);
					}
					else if (msg.Contains("InitialPasswordException"))
					{
						await DisplayAlert(AppResources.Warning, AppResources.LoginError_3, AppResources.Confirm);
						ClockIn.CurrClockIn.Logout(4);
					}
					else if (msg.Contains("ErrorCode:10061"))
					{
						await DisplayAlert(AppResources.Warning, AppResources.Err_Connection2, AppResources.Confirm);
						LoginItem.IsPass = false;
						ClockIn.CurrClockIn.ShowLoginPage();
					}
					else if (msg.Contains("System.Net.WebException"))
					{
						await DisplayAlert(AppResources.Warning, AppResources.NetNoLink, AppResources.Confirm);
						LoginItem.IsPass = false;
						ClockIn.CurrClockIn.ShowLoginPage();
					}
					else
					{
						// Splitting on the characters of Environment.NewLine keeps the text before
						// the first of them, so "Bad account\nat ..." shows "Bad account".
						string[] array = msg.Split(Environment.NewLine.ToCharArray());
						await DisplayAlert(AppResources.Warning, array[0], AppResources.Confirm);
						LoginItem.IsPass = false;
						ClockIn.CurrClockIn.ShowLoginPage();
					}
				}
			}
		}
	}
}
