/*
 * Describes a menu entry by title, icon and tag. Its page factories, one for a tabbed page and one
 * for a content page, build a page only when invoked.
 */
using System;
using Xamarin.Forms;

namespace ClockIn
{
    public class MenuItem
    {
        public MenuItem() { }
        public string MenuTitle { get; set; }
        public FileImageSource MenuIcon { get; set; }

        public Func<TabbedPage> MenuPage { get; set; }
        public Func<ContentPage> MenuPageNoTab { get; set; }
        public string MenuTag { get; set; }
    }
}
