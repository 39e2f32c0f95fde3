// Stands in for Acr.UserDialogs on Android: the loading indicator. The phone's screen shows it:
// UserDialogs.LoadingText is the shown title (null while hidden) and LoadingChanged is raised on
// each show and hide, on the calling thread.
using System;

namespace Acr.UserDialogs
{
    public enum MaskType { Black, Gradient }

    public interface IUserDialogs
    {
        void ShowLoading(string title = null, MaskType? maskType = null);
        void HideLoading();
    }

    public static class UserDialogs
    {
        static readonly object gate = new object();
        static IUserDialogs instance;
        static string loadingText;

        public static void Init(Android.App.Activity activity)
        {
            if (activity == null) throw new ArgumentNullException(nameof(activity));
            instance = new Dialogs();
        }

        public static IUserDialogs Instance => instance ?? throw new InvalidOperationException("UserDialogs.Init not called");

        /// <summary>The loading title being shown, or null when no loading indicator shows.</summary>
        public static string LoadingText => loadingText;

        /// <summary>Raised whenever the loading indicator is shown (again) or hidden.</summary>
        public static event Action LoadingChanged;

        static void SetLoading(string text)
        {
            lock (gate) loadingText = text;
            LoadingChanged?.Invoke();
        }

        sealed class Dialogs : IUserDialogs
        {
            // The indicator shows its title, or nothing but the spinner: an empty line.
            public void ShowLoading(string title = null, MaskType? maskType = null) => SetLoading(title ?? "");

            public void HideLoading() { if (loadingText != null) SetLoading(null); }
        }
    }
}
