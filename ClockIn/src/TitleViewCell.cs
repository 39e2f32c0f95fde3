/*
 * Defines a list cell that shows the bound item's LongName centred in a single-cell grid on a
 * tinted background.
 */
using Xamarin.Forms;

namespace ClockIn
{
	public class TitleViewCell : ViewCell
	{
		public TitleViewCell()
		{
			Label LongName = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
			// The path is resolved against the cell's BindingContext, so an item without LongName
			// leaves the label empty.
			LongName.SetBinding(Label.TextProperty, "LongName");

			Grid grid = new Grid
			{
				ColumnDefinitions =
					{
						new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
					},
				RowDefinitions =
					{
						new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
					}
			};
			grid.Children.Add(LongName);

			View = grid;

			View.BackgroundColor = Color.FromHex("#a6ddda");
		}
	}
}
