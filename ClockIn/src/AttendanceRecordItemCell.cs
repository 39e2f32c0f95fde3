/*
 * Defines one row of a grouped attendance list as a two-row, three-column grid of labels bound to
 * an item's properties. The top row shows the date, the on-duty time and a fixed state caption.
 * The bottom row shows the shift, the off-duty time and the state text, whose colour also comes
 * from the item. When the cell's binding context changes it is copied onto the grid so the
 * bindings resolve against the current item.
 */
namespace ClockIn
{
    using global::ClockIn.Resx;
    using Xamarin.Essentials;
    using Xamarin.Forms;

    public class AttendanceRecordItemCell : ViewCell
    {
        public AttendanceRecordItemCell()
        {
            // Bound by name to ChkDate. A missing property on the bound item leaves the label
            // empty instead of throwing.
            Label DateLabel = new Label()
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Gray,
            };
            DateLabel.SetBinding(Label.TextProperty, "ChkDate");

            Label OnDutyLabel = new Label()
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Gray,
            };
            OnDutyLabel.SetBinding(Label.TextProperty, "OnDutyTime");

            // Fixed caption from localized resources rather than a binding, serving as the heading
            // above the state value in the row below.
            Label ChkStateTitle = new Label()
            {
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End,
                TextColor = Color.Gray,
                Text=AppResources.ChkState,
            };

            
            Label ClassNameLabel = new Label()
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Gray,
            };
            ClassNameLabel.SetBinding(Label.TextProperty, "ClassName");

            Label OffDutyLabel = new Label()
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Gray,
            };
            OffDutyLabel.SetBinding(Label.TextProperty, "OffDutyTime");

            // No TextColor is set here because the colour is bound below, per item.
            Label ChkStateLabel = new Label()
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment=TextAlignment.End,
            };
            ChkStateLabel.SetBinding(Label.TextProperty, "ChkState");
            // The bound ChkStateColor must be a Color value, which the attendance page supplies
            // through Color.FromHex.
            ChkStateLabel.SetBinding(Label.TextColorProperty, "ChkStateColor");


            // Star widths 2:2:1 split the space left after padding, so 250 units give columns of
            // 100, 100 and 50.
            Grid grid = new Grid
            {
                BackgroundColor = Color.White,
                Padding = new Thickness(5, 5, 5, 5),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };


            // Children.Add takes the column first, then the row, so DateLabel sits in column 0,
            // row 0.
            grid.Children.Add(DateLabel, 0, 0);
            grid.Children.Add(OnDutyLabel, 1, 0);
            grid.Children.Add(ChkStateTitle, 2, 0);
            grid.Children.Add(ClassNameLabel, 0, 1);
            grid.Children.Add(OffDutyLabel, 1, 1);
            grid.Children.Add(ChkStateLabel, 2, 1);

            this.View = grid;
        }

        protected override void OnBindingContextChanged()
        {
            // Sets the grid's context before the base handler runs, so every label binding points
            // at the new item by the time the cell reacts to the change.
            this.View.BindingContext = BindingContext;
            base.OnBindingContextChanged();
        }
    }
}
