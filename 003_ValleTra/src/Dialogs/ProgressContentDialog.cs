using System;
using System.Windows.Controls;
using System.Windows.Media;
using ModernWpf.Controls;

namespace ValleTra.Dialogs
{
    /// <summary>
    /// A dialog with a progress bar: endless, or bounded and advanced by UpdateProgress.
    /// </summary>
    public class ProgressContentDialog : ContentDialog
    {
        private readonly ProgressBar _bar;

        public ProgressContentDialog(string title, ImageSource icon, string message)
            : this(title, icon, message, new ProgressBar { IsIndeterminate = true }) { }

        /// <summary>
        /// The bar starts at minVal.
        /// </summary>
        public ProgressContentDialog(string title, double minVal, double maxVal, ImageSource icon, string message)
            : this(title, icon, message, new ProgressBar { Minimum = minVal, Maximum = maxVal, Value = minVal }) { }

        private ProgressContentDialog(string title, ImageSource icon, string message, ProgressBar bar)
        {
            _bar = bar;
            _bar.Height = 8;
            var view = new DialogView(this, title, new[] { Text(message) }, DialogView.Icon(icon));
            view.AddContent(_bar);
            Content = view;
        }

        /// <summary>
        /// Callable from any thread; the bar stops at its maximum.
        /// </summary>
        public void UpdateProgress(int incrementBy) =>
            Dispatcher.Invoke(() => _bar.Value = Math.Min(_bar.Maximum, _bar.Value + incrementBy));

        /// <summary>
        /// Normal weight with an empty decoration collection, so the message shows unstyled.
        /// </summary>
        internal static StyleableString Text(string text) =>
            new(text, System.Windows.FontWeights.Normal, new System.Windows.TextDecorationCollection());
    }
}
