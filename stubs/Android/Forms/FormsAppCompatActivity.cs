// Stands in for Xamarin.Forms.Platform.Android's FormsAppCompatActivity and its Platform, headless:
// LoadApplication hands the Application to a platform that keeps the modal stack (the global
// INavigation behind Application.NavigationProxy), marks the pages it holds IsPlatformEnabled,
// sends Appearing/Disappearing as the shown pages change (MainPage, modals, NavigationPage,
// TabbedPage tabs, FlyoutPage/MasterDetailPage detail), turns DisplayAlert and DisplayActionSheet
// into dialogs that wait for an answer, and runs OnStart, OnSleep and OnResume.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        protected override void OnCreate(global::Android.OS.Bundle savedInstanceState) => base.OnCreate(savedInstanceState);

        /// <summary>Shows the application's MainPage; OnStart follows once OnCreate has returned.</summary>
        protected void LoadApplication(Application application)
        {
            if (application == null) throw new ArgumentNullException(nameof(application));
            if (!Forms.IsInitialized) throw new InvalidOperationException("call Forms.Init() before LoadApplication()");
            HeadlessPlatform.Current?.Detach();
            var platform = new HeadlessPlatform(application);
            Looper.Main.Post(() => { application.SendStart(); platform.Sync(); });
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
            => base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
    }

    /// <summary>A dialog on the screen: an alert or an action sheet, answered by one of its buttons.</summary>
    public sealed class Dialog
    {
        public string Title, Message;
        public List<string> Buttons = new List<string>();
        internal Action<int> Answer;    // button index, -1 for back (cancel)
    }

    public sealed class HeadlessPlatform : INavigation
    {
        public static HeadlessPlatform Current { get; private set; }
        public Application Application { get; }
        readonly List<Page> modals = new List<Page>();
        readonly List<Dialog> dialogs = new List<Dialog>();
        List<Page> shown = new List<Page>();
        public bool Sleeping { get; private set; }

        internal HeadlessPlatform(Application app)
        {
            Application = app;
            Current = this;
            app.NavigationProxy.Inner = this;
            app.PropertyChanging += OnAppChanging;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (p, a) => Show(new Dialog
            {
                Title = a.Title, Message = a.Message,
                Buttons = new[] { a.Accept, a.Cancel }.Where(b => b != null).ToList(),
                Answer = i => a.SetResult(i == 0 && a.Accept != null),
            }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (p, a) =>
            {
                var items = new List<string>();
                if (a.Destruction != null) items.Add(a.Destruction);
                items.AddRange(a.Buttons ?? Enumerable.Empty<string>());
                if (a.Cancel != null) items.Add(a.Cancel);
                Show(new Dialog { Title = a.Title, Buttons = items, Answer = i => a.SetResult(i < 0 ? a.Cancel : items[i]) });
            });
            Looper.Main.Idle += Sync;
        }

        internal void Detach()
        {
            Looper.Main.Idle -= Sync;
            Application.PropertyChanging -= OnAppChanging;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
        }

        // As Android builds a new platform for a new MainPage, the modal stack goes with the old one.
        void OnAppChanging(object sender, PropertyChangingEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage)) modals.Clear();
        }

        static void OnMain(Action a) { if (Looper.Main.IsMainThread) a(); else Looper.Main.Post(a); }

        void Show(Dialog d) => OnMain(() => dialogs.Add(d));

        /// <summary>The dialog on top, or null.</summary>
        public Dialog TopDialog => dialogs.LastOrDefault();

        public void AnswerDialog(Dialog d, int button)
        {
            dialogs.Remove(d);
            d.Answer(button);
        }

        /// <summary>The page on top: the last modal page, else MainPage.</summary>
        public Page Top => modals.Count > 0 ? modals[modals.Count - 1] : Application.MainPage;

        /// <summary>The pages shown, outermost first: the top page and the current page of each container in it.</summary>
        public static IEnumerable<Page> Chain(Page p)
        {
            while (p != null)
            {
                yield return p;
                switch (p)
                {
                    case NavigationPage n: p = n.CurrentPage; break;
                    case MultiPage<Page> m: p = m.CurrentPage; break;
                    case FlyoutPage f:
                        if (f.Flyout != null) yield return f.Flyout;
                        p = f.Detail; break;
                    default: p = null; break;
                }
            }
        }

        static IEnumerable<Page> All(Page p)
        {
            if (p == null) yield break;
            yield return p;
            IEnumerable<Page> inner =
                p is NavigationPage n ? n.Pages :
                p is MultiPage<Page> m ? m.Children :
                p is FlyoutPage f ? new[] { f.Flyout, f.Detail } : Enumerable.Empty<Page>();
            foreach (var c in inner.ToList())
                foreach (var q in All(c)) yield return q;
        }

        /// <summary>Brings the pages in line with what shows: platform-enabled, and Appearing/Disappearing
        /// for the pages that came and went. Runs whenever the main thread goes idle.</summary>
        public void Sync()
        {
            for (int round = 0; round < 20; round++)
            {
                foreach (var p in new[] { Application.MainPage }.Concat(modals).SelectMany(All).ToList())
                    if (!((IVisualElementController)p).IsPlatformEnabled) Try(() => ((IVisualElementController)p).IsPlatformEnabled = true);
                var now = Chain(Top).ToList();
                var gone = shown.Where(p => !now.Contains(p)).Reverse().ToList();
                var come = now.Where(p => !shown.Contains(p)).ToList();
                if (gone.Count == 0 && come.Count == 0) return;
                shown = now;
                foreach (var p in gone) Try(((IPageController)p).SendDisappearing);
                foreach (var p in come) Try(((IPageController)p).SendAppearing);
            }
        }

        static void Try(Action a)
        {
            try { a(); } catch (Exception e) { Looper.Main.Report(e); }
        }

        /// <summary>Android's back key: the top page first, then a modal page is popped;
        /// false when the app itself would be left.</summary>
        public bool SendBackButtonPressed()
        {
            var top = Top;
            if (top != null && top.SendBackButtonPressed()) return true;
            if (modals.Count > 0) { PopModalAsync(false); return true; }
            return false;
        }

        public void Sleep() { if (!Sleeping) { Sleeping = true; Application.SendSleep(); } }
        public void Resume() { if (Sleeping) { Sleeping = false; Application.SendResume(); } }

        // INavigation: the global navigation is the modal stack; push/pop need a NavigationPage.
        public IReadOnlyList<Page> ModalStack => modals.ToList();
        public IReadOnlyList<Page> NavigationStack => new List<Page>();

        static Exception NoGlobal(string what) => new InvalidOperationException(what + ": no NavigationPage");

        public void InsertPageBefore(Page page, Page before) => throw NoGlobal("InsertPageBefore");
        public Task<Page> PopAsync() => throw NoGlobal("PopAsync");
        public Task<Page> PopAsync(bool animated) => throw NoGlobal("PopAsync");
        public Task PopToRootAsync() => throw NoGlobal("PopToRootAsync");
        public Task PopToRootAsync(bool animated) => throw NoGlobal("PopToRootAsync");
        public Task PushAsync(Page page) => throw NoGlobal("PushAsync");
        public Task PushAsync(Page page, bool animated) => throw NoGlobal("PushAsync");
        public void RemovePage(Page page) => throw NoGlobal("RemovePage");

        public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);
        public Task PushModalAsync(Page modal, bool animated)
        {
            if (modals.Contains(modal)) throw new InvalidOperationException("page already shown");
            modals.Add(modal);
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);
        public Task<Page> PopModalAsync(bool animated)
        {
            if (modals.Count == 0) throw new InvalidOperationException("no modal page");
            var page = modals[modals.Count - 1];
            modals.RemoveAt(modals.Count - 1);
            return Task.FromResult(page);
        }
    }
}
