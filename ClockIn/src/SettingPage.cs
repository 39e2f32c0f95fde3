/*
 * Shows a form for editing the login settings held in LoginItem: server URL, database name,
 * account, password and whether the password is kept. The fields are filled from LoginItem when
 * the page is built. Save copies the entries back into LoginItem, raises LoginSetting, writes a
 * ChangeClass copy through the platform FuncInterface service and then closes the modal page.
 * Cancel only closes it. Two static helpers convert text to and from a '#'-separated hexadecimal
 * code form.
 */
using System;
using ClockIn.Resx;
using Xamarin.Forms;

namespace ClockIn
{
	public class SettingPage : BasePage
	{
		/// <summary>
		/// Raised by Save once LoginItem has been updated; subscribers receive a newly constructed
		/// wbsLoginItem rather than LoginItem itself.
		/// </summary>
		public EventHandler<wbsLoginItem> LoginSetting;
		/// <summary>
		/// Encodes each UTF-16 char as '#' followed by its lowercase hex value with no padding, so
		/// "Ab" gives "#41#62"; null or empty input gives an empty string, and a character outside
		/// the BMP comes out as two surrogate codes.
		/// </summary>
		public static string StringToUnicode(string strSource)
		{
			string str = strSource;
			string result = "";
			if (!string.IsNullOrEmpty(str))
			{
				for (int i = 0; i < str.Length; i++)
				{
					result += "#" + ((int)str[i]).ToString("x");
				}
			}
			return result;
		}

		/// <summary>
		/// Reverses StringToUnicode: it splits on '#', ignores whatever comes before the first '#',
		/// and turns each remaining piece into one char, so "#41#62" gives "Ab"; null or empty
		/// input gives an empty string.
		/// </summary>
		public static string UnicodeToString(string strUnicode)
		{
			string str = strUnicode;
			string result = "";
			if (!string.IsNullOrEmpty(str))
			{
				string[] strlist = str.Split('#');
				try
				{
					for (int i = 1; i < strlist.Length; i++)
					{
						result += (char)int.Parse(strlist[i], System.Globalization.NumberStyles.HexNumber);
					}
				}
				catch (FormatException ex)
				{
					// An empty piece, as in "##41", or any non-hex piece makes int.Parse throw,
					// and the result becomes the exception message instead of the partly decoded
					// text.
					result = ex.Message;
				}
			}
			return result;
		}

		public SettingPage()
		{
			var UrlLabel = new Label { Text = AppResources.Url, VerticalTextAlignment = TextAlignment.Center, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), TextColor = Color.FromHex("#7B7B7B") };
            var UrlEntry = new Entry { Placeholder = AppResources.EnterUrl, Text = LoginItem.Url, TextColor = Color.FromHex("#7B7B7B"), BackgroundColor = Color.FromHex("#F0F0F0"), Keyboard = Keyboard.Create(KeyboardFlags.None) };

			var dbLabel = new Label { Text = AppResources.DbName, VerticalTextAlignment = TextAlignment.Center, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), TextColor = Color.FromHex("#7B7B7B") };
			var dbEntry = new Entry { Placeholder = AppResources.EnterDbName, Text = LoginItem.DBName, TextColor = Color.FromHex("#7B7B7B"), BackgroundColor = Color.FromHex("#F0F0F0"), Keyboard = Keyboard.Create(KeyboardFlags.None) };
			var idLabel = new Label { Text = AppResources.Account, VerticalTextAlignment = TextAlignment.Center, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), TextColor = Color.FromHex("#7B7B7B") };
            var idEntry = new Entry { Placeholder = AppResources.EnterAccount, Text = LoginItem.Account, TextColor = Color.FromHex("#7B7B7B"), BackgroundColor = Color.FromHex("#F0F0F0") };

			var passLabel = new Label { Text = AppResources.Password, VerticalTextAlignment = TextAlignment.Center, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), TextColor = Color.FromHex("#7B7B7B") };
            var passEntry = new Entry { Placeholder = AppResources.EnterPassword, IsPassword = true, TextColor = Color.FromHex("#7B7B7B"), BackgroundColor = Color.FromHex("#F0F0F0") };

			// The password is cleared here, before the field is filled, so with PassKeep off the
			// form opens empty and LoginItem has already lost its password even if the user then
			// cancels.
			if (!LoginItem.PassKeep)
			{
				LoginItem.Password = "";
			}
			passEntry.Text = LoginItem.Password;

			var PWAutoLabel = new Label { Text = AppResources.AutoPW, VerticalTextAlignment = TextAlignment.Center, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), TextColor = Color.FromHex("#7B7B7B") };
			var PWAutoSwitch = new Switch {IsToggled = LoginItem.PassKeep };

			var saveButton = new Button { Text = AppResources.Save, TextColor = Color.White, BackgroundColor = Color.FromHex("007B8B") };
			var cancelButton = new Button { Text = AppResources.Cancel, TextColor = Color.White, BackgroundColor = Color.FromHex("007B8B") };

            var LoginTitle = new Label { HorizontalOptions = LayoutOptions.Center, Text = AppResources.LoginData,TextColor = Color.Gray, FontSize = 20 };

            var ConnectionButton = new StackLayout
			{
				Padding = new Thickness(20, 0, 20, 0),
				Orientation = StackOrientation.Vertical,
				Children = { saveButton, cancelButton },
			};

			// Each child is given as view, column, row: labels sit in the auto-width column 0 and
			// entries in the star-sized column 1, on rows 0 to 3.
			var LoginForm = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
				},
				Children =
				{
					{ UrlLabel, 0, 0 },
					{ dbLabel, 0, 1 },
					{ idLabel, 0, 2 },
					{ passLabel, 0, 3 },
					{ UrlEntry, 1, 0 },
					{ dbEntry, 1, 1 },
					{ idEntry, 1, 2 },
					{ passEntry, 1, 3 }
				}
			};

			// The label and switch sit in row 1 of two auto-width columns, so row 0 has no
			// content.
			var PWAutoForm = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = GridLength.Auto }
				},
				Children =
				{
					{ PWAutoLabel, 0, 1 },
					{ PWAutoSwitch, 1, 1 }
				}
			};

			var innerLayout = new StackLayout
			{
				Padding = new Thickness(20),
				Orientation = StackOrientation.Vertical,
				Children = { LoginForm, PWAutoForm }
			};

			var outerLayout = new Frame
			{
				Content = innerLayout,
				Padding = new Thickness(10, 10, 10, 5),
				BackgroundColor = Color.White
			};

			var borderLayout = new StackLayout
			{
				Padding = new Thickness(10, 10, 10, 10),
				BackgroundColor = Color.FromHex("#cccccc"),
				Children = { outerLayout }
			};

			// Device.OnPlatform takes the iOS, Android and Windows Phone values in that order, so
			// only iOS gets 20 units of top padding.
			Content = new ScrollView
			{
				BackgroundColor = Color.White,
				Padding = new Thickness(10, Device.OnPlatform(20, 0, 0), 10, 5),
				Content = new StackLayout
				{
					Children = {
                        LoginTitle,
						borderLayout,
						ConnectionButton,
					}
				}
			};

			// LoginItem is updated from the entries before LoginSetting fires and before
			// ChangeClass builds the copy that gets written.
			saveButton.Clicked += async (sender, e) =>
			{
				LoginItem.Url = UrlEntry.Text;
				LoginItem.DBName = dbEntry.Text;
				LoginItem.Account = idEntry.Text;
				LoginItem.Password = passEntry.Text;
				LoginItem.PassKeep = PWAutoSwitch.IsToggled;
				LoginSetting?.Invoke(this, new wbsLoginItem());

				wbsLoginItem WriteLogin = ChangeClass();
				// With PassKeep off, only the copy handed to WriteParaLogin has its password
				// blanked here.
				if (!LoginItem.PassKeep)
				{
					WriteLogin.Password = "";
				}
				// Awaited, so the write finishes before the modal page is popped.
				await DependencyService.Get<FuncInterface>().WriteParaLogin(WriteLogin);

				Navigation.PopModalAsync();
			};

			cancelButton.Clicked += (sender, e) =>
			{
				Navigation.PopModalAsync();
			};
		}
	}
}
