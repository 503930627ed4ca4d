// Stand-in for ModernWpf.Controls.ContentDialog, with only the members ValleTra and its views call.
// It shows its Content in a modal window; ShowAsync's task ends when that window closes.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ModernWpf.Controls
{
    public enum ContentDialogButton
    {
        None,
        Primary,
        Secondary,
        Close
    }

    public class ContentDialog : ContentControl
    {
        private Window? _window;

        public ContentDialogButton DefaultButton { get; set; }

        public bool IsPrimaryButtonEnabled { get; set; } = true;

        public bool IsSecondaryButtonEnabled { get; set; } = true;

        public event EventHandler? Closed;

        /// <summary>
        /// Opens the dialog window over the application's main window, which stays disabled until
        /// the dialog closes.
        /// </summary>
        public Task ShowAsync()
        {
            var closed = new TaskCompletionSource();
            var owner = Application.Current?.MainWindow;
            _window = new Window
            {
                Content = this,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Owner = owner,
            };
            if (owner != null) owner.IsEnabled = false;
            _window.Closed += (s, e) =>
            {
                if (owner != null) owner.IsEnabled = true;
                ((Window)s!).Content = null;
                _window = null;
                Closed?.Invoke(this, EventArgs.Empty);
                closed.TrySetResult();
            };
            _window.Show();
            return closed.Task;
        }

        public void Hide() => _window?.Close();
    }
}
