// Stands in for the phone's display and touch screen (what Xamarin.Forms' Android renderers draw
// and forward): the shown page printed as text, and commands on stdin that tap, type and pick.
// A screen is printed after each command and whenever it changes: a block of lines ending with
// Separator (40 '='), flushed at once:
//   ! <note>                           why a command could not be done, or an app error (first)
//   == <title>                         the title of the innermost NavigationPage's page
//   (in background)                    after `home`, until `resume`
//   toolbar: [n] <item> ...            tabs: [n] *<current>* [n] <other> ...
//   one line per shown element in layout order (grids by row, then column); [n] numbers, from 1,
//   what takes a tap or text; " (disabled)" ends a disabled one:
//     <label text>    image: <source>    [n] button: <text>    [n] entry (<placeholder>): <text, * if password>
//     [n] switch: on|off    [n] checkbox: [x]|[ ]
//     [n] picker (<title>): a | *selected* | c                 (spinner)
//     # <group header or table section>  [n] > <row: its labels and images joined by " | ">
//     the controls inside a row or header follow it, indented by two spaces
//   menu: <title>, then the side menu's elements in place of the page's, while it is open
//   *** <dialog title>  *** <message line>  [n] (<button>)
//   .. <loading text>                  while the loading indicator shows
// Commands: tap T, type T=TEXT, pick T=K (item text, else 0-based index), back, menu, home,
// resume, show, quit. T is a number [n] or text: the first element whose text equals it, else
// the first whose line contains it, among those that take the command (only the dialog's, while
// one is open). While the loading indicator shows (its mask takes the touches) they are refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Xamarin.Forms.Platform.Android
{
    public static class Screen
    {
        public const string Separator = "========================================";
        static TextWriter output;
        public static bool Started => output != null;
        static string last;
        static bool printNext;
        static readonly List<string> notes = new List<string>();

        sealed class Item
        {
            public int Num;
            public string Line;
            public string[] Keys;
            public Action Tap;
            public Action<string> Type, Pick;
            public bool Enabled = true, InDialog;
        }

        /// <summary>Prints the screen to the writer from now on: after each command, and whenever it changes.</summary>
        public static void Start(TextWriter writer)
        {
            output = writer;
            Looper.Main.Idle += OnIdle;
            Looper.Main.Crash += e => { Note("error: " + e.GetType().FullName + ": " + e.Message); Console.Error.WriteLine(e); };
            Acr.UserDialogs.UserDialogs.LoadingChanged += () => Looper.Main.Post(() => { });
            printNext = true;
        }

        /// <summary>A line for the next screen (shown once, at its top).</summary>
        public static void Note(string text)
        {
            if (Looper.Main != null && !Looper.Main.IsMainThread) { Looper.Main.Post(() => Note(text)); return; }
            notes.Add("! " + OneLine(text));
        }

        public static void Quit(int code)
        {
            if (output != null) { OnIdle(); output.Flush(); }
            Environment.Exit(code);
        }

        static void OnIdle()
        {
            if (output == null) return;
            HeadlessPlatform.Current?.Sync();
            Print(false);
        }

        static void Print(bool always)
        {
            string text = Render(out _);
            if (!always && !printNext && notes.Count == 0 && text == last) return;
            var block = new StringBuilder();
            foreach (var n in notes) block.Append(n).Append('\n');
            notes.Clear();
            block.Append(text).Append(Separator).Append('\n');
            output.Write(block.ToString());
            output.Flush();
            last = text;
            printNext = false;
        }

        // ---- rendering ----

        sealed class Builder
        {
            public readonly StringBuilder Text = new StringBuilder();
            public readonly List<Item> Items = new List<Item>();
            public bool Plain = true;   // show labels and images (false inside a row: they are in its line)

            public void Line(string s) => Text.Append(s).Append('\n');

            public Item Add(string indent, string text, Action tap = null, Action<string> type = null, Action<string> pick = null,
                bool enabled = true, params string[] keys)
            {
                var it = new Item { Tap = tap, Type = type, Pick = pick, Enabled = enabled, Keys = keys.Where(k => !string.IsNullOrEmpty(k)).ToArray() };
                it.Line = OneLine(text) + (enabled ? "" : " (disabled)");
                if (tap != null || type != null || pick != null) { it.Num = Items.Count + 1; Items.Add(it); Line("[" + it.Num + "] " + indent + it.Line); }
                else Line(indent + it.Line);
                return it;
            }

            // Several numbered items on one line (toolbar, tabs).
            public void Row(string head, IEnumerable<(string text, Action tap, bool enabled)> parts)
            {
                var sb = new StringBuilder(head);
                foreach (var (text, tap, enabled) in parts)
                {
                    var it = new Item { Num = Items.Count + 1, Line = OneLine(text), Tap = tap, Enabled = enabled, Keys = new[] { text.Trim('*') } };
                    Items.Add(it);
                    sb.Append(" [").Append(it.Num).Append("] ").Append(it.Line).Append(enabled ? "" : " (disabled)");
                }
                Line(sb.ToString());
            }
        }

        static string[] Lines(string s) => (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        static string OneLine(string s) => string.Join(" / ", Lines(s));

        static string Render(out List<Item> items)
        {
            var b = new Builder();
            try { RenderInto(b); }
            catch (Exception e) { b.Line("! render error: " + e.GetType().Name + ": " + OneLine(e.Message)); }
            items = b.Items;
            return b.Text.ToString();
        }

        // The shown pages, outermost first, leaving out side menus.
        static List<Page> MainChain(Page p)
        {
            var chain = new List<Page>();
            for (; p != null; p = p is NavigationPage n ? n.CurrentPage : p is MultiPage<Page> m ? m.CurrentPage : (p as FlyoutPage)?.Detail)
                chain.Add(p);
            return chain;
        }

        static void RenderInto(Builder b)
        {
            var platform = HeadlessPlatform.Current;
            var top = platform?.Top;
            if (top == null) { b.Line("== (no application)"); return; }
            var chain = MainChain(top);
            var nav = chain.OfType<NavigationPage>().LastOrDefault();
            b.Line("== " + OneLine((nav?.CurrentPage ?? chain.Last()).Title));
            if (platform.Sleeping) b.Line("(in background)");

            var tools = chain.SelectMany(p => p.ToolbarItems).ToList();
            if (tools.Count > 0)
                b.Row("toolbar:", tools.Select(t => (string.IsNullOrEmpty(t.Text) ? Source(t.IconImageSource) : t.Text,
                    (Action)(() => ((IMenuItemController)t).Activate()), t.IsEnabled)));
            var flyout = chain.OfType<FlyoutPage>().LastOrDefault();
            bool menu = flyout != null && flyout.IsPresented && flyout.Flyout != null;
            var tabbed = chain.OfType<TabbedPage>().LastOrDefault();
            if (tabbed != null && !menu)
                b.Row("tabs:", tabbed.Children.Select(c => (c == tabbed.CurrentPage ? "*" + TabText(c) + "*" : TabText(c),
                    (Action)(() => tabbed.CurrentPage = c), true)));

            if (menu)
            {
                b.Line("menu: " + OneLine(flyout.Flyout.Title));
                PageContent(b, flyout.Flyout);
            }
            else PageContent(b, chain.Last());

            var d = platform.TopDialog;
            if (d != null)
            {
                if (!string.IsNullOrEmpty(d.Title)) b.Line("*** " + OneLine(d.Title));
                if (d.Message != null) foreach (var l in Lines(d.Message)) b.Line("*** " + l);
                for (int i = 0; i < d.Buttons.Count; i++)
                {
                    int k = i;
                    b.Add("", "(" + d.Buttons[i] + ")", () => platform.AnswerDialog(d, k), keys: d.Buttons[i]).InDialog = true;
                }
            }
            var loading = Acr.UserDialogs.UserDialogs.LoadingText;
            if (loading != null) b.Line((".. " + OneLine(loading)).TrimEnd());
        }

        static string TabText(Page p) => !string.IsNullOrEmpty(p.Title) ? p.Title : Source(p.IconImageSource);

        static void PageContent(Builder b, Page page)
        {
            if (page is ContentPage cp) View(b, cp.Content, "");
        }

        static string Source(ImageSource s)
        {
            switch (s)
            {
                case null: return "(none)";
                case FileImageSource f: return f.File ?? "(none)";
                case UriImageSource u: return u.Uri?.ToString() ?? "(none)";
                default: return "(" + s.GetType().Name.Replace("ImageSource", "").ToLowerInvariant() + " image)";
            }
        }

        static string LabelText(Label l) =>
            l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text ?? "";

        static bool Interactive(View v) => v is Entry || v is Button || v is Switch || v is CheckBox || v is Picker;

        static IEnumerable<View> Children(View v)
        {
            var kids = ((IElementController)v).LogicalChildren.OfType<View>();
            return v is Grid ? kids.OrderBy(Grid.GetRow).ThenBy(Grid.GetColumn).ToList() : kids.ToList();
        }

        static string Masked(string text, bool password) => password ? new string('*', (text ?? "").Length) : text ?? "";

        /// <summary>
        /// On a device, typing changes the text character by character and raises Completed only on
        /// the return key. Here the whole text is set in one step and Completed is always sent.
        /// </summary>
        static void Type(Entry e, string text)
        {
            e.Text = text;
            ((IEntryController)e).SendCompleted();
        }

        static void Click(IButtonController c) { c.SendPressed(); c.SendReleased(); c.SendClicked(); }

        static void View(Builder b, View v, string ind)
        {
            if (v == null || !v.IsVisible) return;
            bool on = v.IsEnabled;
            switch (v)
            {
                case Label l:
                    var lt = LabelText(l);
                    if (b.Plain && lt.Length > 0) b.Add(ind, lt, enabled: on);
                    return;
                case Image i:
                    if (b.Plain) b.Add(ind, "image: " + Source(i.Source), enabled: on);
                    return;
                case Entry e:
                    b.Add(ind, "entry (" + e.Placeholder + "): " + Masked(e.Text, e.IsPassword), type: s => Type(e, s), enabled: on && !e.IsReadOnly, keys: new[] { e.Placeholder, e.IsPassword ? null : e.Text });
                    return;
                case Button bt:
                    var bl = string.IsNullOrEmpty(bt.Text) ? Source(bt.ImageSource) : bt.Text;
                    b.Add(ind, "button: " + bl, () => Click(bt), enabled: on, keys: bl);
                    return;
                case Switch sw:
                    b.Add(ind, "switch: " + (sw.IsToggled ? "on" : "off"), () => sw.IsToggled = !sw.IsToggled, enabled: on);
                    return;
                case CheckBox cb:
                    b.Add(ind, "checkbox: " + (cb.IsChecked ? "[x]" : "[ ]"), () => cb.IsChecked = !cb.IsChecked, enabled: on);
                    return;
                case Picker p:
                    var names = Enumerable.Range(0, p.Items.Count).Select(k => k == p.SelectedIndex ? "*" + p.Items[k] + "*" : p.Items[k]);
                    b.Add(ind, "picker (" + p.Title + "): " + (p.Items.Count == 0 ? "(empty)" : string.Join(" | ", names)),
                        pick: s => PickItem(p, s), enabled: on, keys: new[] { p.Title, p.SelectedItem?.ToString() ?? (p.SelectedIndex >= 0 ? p.Items[p.SelectedIndex] : null) });
                    return;
                case ActivityIndicator ai:
                    if (ai.IsRunning && b.Plain) b.Line(ind + "(spinner)");
                    return;
                case ListView lv: List(b, lv, ind); return;
                case TableView tv: Table(b, tv, ind); return;
            }
            // Views not matched above are drawn only through their child views. Controls such as
            // Editor, DatePicker, TimePicker, Slider, Stepper and SearchBar, which a device shows
            // and lets the user operate, therefore appear nowhere here and take no command.
            foreach (var c in Children(v)) View(b, c, ind);
        }

        // The labels and images of a row (not those in its controls), in layout order.
        static IEnumerable<string> Texts(View v, bool self = false)
        {
            if (v == null || !v.IsVisible || (!self && Interactive(v)) || v is ListView || v is TableView) yield break;
            if (v is Label l) { var t = LabelText(l); if (t.Length > 0) yield return OneLine(t); yield break; }
            if (v is Image i) { yield return Source(i.Source); yield break; }
            foreach (var c in Children(v))
                foreach (var t in Texts(c)) yield return t;
        }

        static void PickItem(Picker p, string k)
        {
            int idx = -1;
            for (int i = 0; i < p.Items.Count && idx < 0; i++) if (p.Items[i] == k) idx = i;
            if (idx < 0 && int.TryParse(k, out int n) && n >= 0 && n < p.Items.Count) idx = n;
            for (int i = 0; i < p.Items.Count && idx < 0; i++) if (p.Items[i].Contains(k)) idx = i;
            if (idx < 0) { Note("picker has no item " + k); return; }
            p.SelectedIndex = idx;
        }

        /// <summary>
        /// A cell's ContextActions, which a device offers on a long press, are never shown or
        /// reachable in this stub.
        /// </summary>
        static void Cell(Builder b, Cell cell, string ind, string mark, Action tap)
        {
            if (cell == null) return;
            bool on = cell.IsEnabled;
            switch (cell)
            {
                case TextCell tc:
                    var parts = new[] { tc.Text, tc.Detail }.Where(s => !string.IsNullOrEmpty(s)).ToArray();
                    b.Add(ind, mark + string.Join(" | ", parts), tap, enabled: on, keys: parts);
                    return;
                case ViewCell vc:
                    var texts = vc.View == null ? new string[0] : Texts(vc.View, true).ToArray();
                    b.Add(ind, mark + string.Join(" | ", texts), tap, enabled: on, keys: texts);
                    bool plain = b.Plain;
                    b.Plain = false;
                    if (vc.View != null && Interactive(vc.View)) View(b, vc.View, ind + "  ");
                    else if (vc.View != null && vc.View.IsVisible) foreach (var c in Children(vc.View)) View(b, c, ind + "  ");
                    b.Plain = plain;
                    return;
                default:
                    b.Add(ind, mark + cell.GetType().Name, tap, enabled: on);
                    return;
            }
        }

        /// <summary>
        /// Every row is listed and can be tapped, including rows that a device would show only
        /// after scrolling.
        /// </summary>
        static void List(Builder b, ListView lv, string ind)
        {
            var items = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
            if (lv.IsGroupingEnabled)
            {
                for (int g = 0; g < items.Count; g++)
                {
                    var group = items.GetGroup(g);
                    Cell(b, group.HeaderContent, ind, "# ", null);
                    for (int i = 0; i < group.Count; i++)
                    {
                        int gi = g, ii = i;
                        var cell = group[i];
                        Cell(b, cell, ind, "> ", () => lv.NotifyRowTapped(gi, ii, cell));
                    }
                }
            }
            else
            {
                for (int i = 0; i < items.Count; i++)
                {
                    int ii = i;
                    var cell = items[i];
                    Cell(b, cell, ind, "> ", () => lv.NotifyRowTapped(ii, cell));
                }
            }
            // Only the footer is drawn. A ListView's Header, which a device shows above the rows,
            // never appears on this screen.
            if (((IListViewController)lv).FooterElement is View fv) View(b, fv, ind);
        }

        static void Table(Builder b, TableView tv, string ind)
        {
            var model = ((ITableViewController)tv).Model;
            for (int s = 0; s < model.GetSectionCount(); s++)
            {
                var title = model.GetSectionTitle(s);
                if (!string.IsNullOrEmpty(title)) b.Line(ind + "# " + OneLine(title));
                for (int r = 0; r < model.GetRowCount(s); r++)
                {
                    int ss = s, rr = r;
                    Cell(b, model.GetCell(s, r), ind, "> ", () => model.RowSelected(ss, rr));
                }
            }
        }

        // ---- commands ----

        /// <summary>Runs one command line (on the main thread); the screen prints afterwards.</summary>
        public static void Execute(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0) return;
            if (printNext && output != null) Print(true);   // the previous command's screen, if still owed
            printNext = true;
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            var platform = HeadlessPlatform.Current;
            if (verb == "quit") { Quit(0); return; }
            if (verb == "show") return;
            if (platform == null) { Note("no application is loaded"); return; }
            platform.Sync();
            if (verb == "home") { platform.Sleep(); return; }
            if (verb == "resume") { platform.Resume(); return; }
            if (platform.Sleeping && (verb == "tap" || verb == "type" || verb == "pick" || verb == "back" || verb == "menu"))
            {
                Note("the app is in the background: resume first");
                return;
            }
            var dialog = platform.TopDialog;
            bool loading = Acr.UserDialogs.UserDialogs.LoadingText != null;
            switch (verb)
            {
                case "back":
                    if (dialog != null) platform.AnswerDialog(dialog, -1);
                    else if (loading) Note("loading: back does nothing");
                    else if (!platform.SendBackButtonPressed())
                    {
                        Note("back at the first page leaves the app: it goes to the background");
                        platform.Sleep();
                    }
                    return;
                case "menu":
                    var flyout = MainChain(platform.Top).OfType<FlyoutPage>().LastOrDefault();
                    if (dialog != null || loading) Note(dialog != null ? "a dialog is open" : "loading: wait");
                    else if (flyout == null) Note("this page has no side menu");
                    else flyout.IsPresented = !flyout.IsPresented;
                    return;
                case "tap":
                case "type":
                case "pick":
                    string target = arg, value = null;
                    if (verb != "tap")
                    {
                        int eq = arg.IndexOf('=');
                        if (eq < 0) { Note("usage: " + verb + " T=" + (verb == "type" ? "TEXT" : "K")); return; }
                        target = arg.Substring(0, eq).Trim();
                        value = arg.Substring(eq + 1);
                    }
                    if (dialog == null && loading) { Note("loading: wait"); return; }
                    Render(out var items);
                    var pool = items.Where(i => i.InDialog == (dialog != null)).ToList();
                    Func<Item, bool> can = verb == "tap" ? (Func<Item, bool>)(i => i.Tap != null) : verb == "type" ? (i => i.Type != null) : (i => i.Pick != null);
                    Item it;
                    if (target.Length > 0 && target.All(char.IsDigit) && int.TryParse(target, out int num))
                    {
                        it = items.FirstOrDefault(i => i.Num == num);
                        if (it == null) { Note("no [" + target + "]"); return; }
                        if (!pool.Contains(it)) { Note("a dialog is open: answer it first"); return; }
                        if (!can(it)) { Note("[" + num + "] does not take " + verb); return; }
                    }
                    else
                    {
                        var able = pool.Where(can).ToList();
                        it = able.FirstOrDefault(i => i.Keys.Contains(target)) ?? able.FirstOrDefault(i => i.Line.Contains(target));
                        if (it == null) { Note("nothing to " + verb + " shows \"" + target + "\""); return; }
                    }
                    if (!it.Enabled) { Note("[" + it.Num + "] is disabled"); return; }
                    if (verb == "tap") it.Tap(); else if (verb == "type") it.Type(value); else it.Pick(value);
                    return;
                default:
                    Note("unknown command: " + line + " (tap T, type T=TEXT, pick T=K, back, menu, home, resume, show, quit)");
                    return;
            }
        }
    }
}
