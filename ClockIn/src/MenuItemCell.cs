/*
 * List cell for a menu entry: an icon bound to MenuIcon, a title bound to MenuTitle and a fixed
 * right arrow, all in one horizontal white row.
 */
using Xamarin.Forms;

namespace ClockIn
{
    public class MenuItemCell : ViewCell
    {
        public MenuItemCell()
        {
            Image image = new Image
            {
                HorizontalOptions = LayoutOptions.Start
            };
            image.SetBinding(Image.SourceProperty, "MenuIcon");


            Label label = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black
            };

            label.SetBinding(Label.TextProperty, "MenuTitle");

            // EndAndExpand takes the spare width, which pushes the arrow to the right edge of the
            // row.
            Image gotoImg = new Image
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Source = "RightArrow.png"
            };

            StackLayout stack = new StackLayout
            {
                BackgroundColor = Color.White,
                Padding = new Thickness(10, 0, 0, 0),
                Orientation = StackOrientation.Horizontal,
                Children = { image, label, gotoImg }
            };

            View = stack;
        }

        protected override void OnBindingContextChanged()
        {
            // Hands the cell's binding context to the row so the MenuIcon and MenuTitle bindings
            // resolve against the current item.
            View.BindingContext = BindingContext;
            base.OnBindingContextChanged();
        }
    }
}
