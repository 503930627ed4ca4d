using System.Threading.Tasks;
using System.Windows.Controls;
using ModernWpf.Controls;
using ValleTra.Abstractions.Dialogs;

namespace ValleTra.Dialogs
{
    /// <summary>
    /// A wait dialog that can be used as a disposable: disposing it hides it, and Closed is raised
    /// however it closes.
    /// </summary>
    public class WaitingContentDialog : ContentDialog, IDisposableDialog
    {
        public Task<IDisposableDialog> ShowDisposableAsync()
        {
            _ = ShowAsync();
            return Task.FromResult<IDisposableDialog>(this);
        }

        public void Dispose() => Hide();
    }

    public class WaitingDialogView : DialogView
    {
        public WaitingDialogView(ContentDialog dialog, string title, string message)
            : base(dialog, title, new[] { ProgressContentDialog.Text(message) })
        {
            AddContent(new ProgressBar { IsIndeterminate = true, Height = 8 });
        }
    }
}
