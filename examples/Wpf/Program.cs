/*
 * Builds one WPF window for trying each dialog kind of DialogManager. Each button runs an async
 * job and appends the button name and the job's result to a read-only text box. Two managers are
 * shared static state: one is built with forceCurrentDialogCloseOnNewDialogOpen and the other with
 * autoHideErrorIconInErrorDialog. Wait, progress and long-running dialogs are started without
 * awaiting their show task, then hidden from code after a delay. The other dialogs are awaited for
 * their answer. Three small types show caller-supplied dialogs: a ContentDialog subclass, a dialog
 * that returns a string, and a view that ends through an IDialog close callback.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ModernWpf.Controls;
using ValleTra.Abstractions.Dialogs;
using StyleableString = ValleTra.Abstractions.StyleableString;

namespace ValleTra.Example
{
    /// <summary>
    /// One window with a button per dialog kind; each calls DialogManager and prints the result.
    /// </summary>
    public static class Program
    {
        private static readonly DialogManager Dialogs = new(forceCurrentDialogCloseOnNewDialogOpen: true);
        /// <summary>
        /// This separate manager means only the "Error, icon auto-hidden" button uses the auto-hide
        /// option.
        /// </summary>
        private static readonly DialogManager AutoHideIconDialogs = new(autoHideErrorIconInErrorDialog: true);
        /// <summary>
        /// Main sets this before any button exists, and every click handler from CreateButton
        /// appends to it.
        /// </summary>
        private static TextBox _output;

        /// <summary>
        /// WPF windows and the Application must run on a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var buttons = new WrapPanel { Margin = new Thickness(8) };
            _output = new TextBox { IsReadOnly = true, Height = 200, Margin = new Thickness(8), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Jobs return Task<object> so that strings, booleans, file paths or null can all be
            // printed the same way.
            void Add(string name, Func<Task<object>> job) =>
                buttons.Children.Add(CreateButton(name, job));

            // The show task is discarded instead of awaited, so the delay and HideWaitDialog run
            // while the dialog is open.
            Add("Wait", async () => { _ = Dialogs.ShowWaitDialogAsync("Please wait", "Working..."); await Task.Delay(2000); Dialogs.HideWaitDialog(); return "hidden"; });
            Add("Disposable wait", async () =>
            {
                var closed = false;
                // The dialog's life ends with the using block. The closed flag, set by the Closed
                // handler, reports whether disposal raised Closed before the job returned.
                using (var wait = await Dialogs.ShowDisposableWaitDialogAsync("Please wait", "Working..."))
                {
                    wait.Closed += (s, e) => closed = true;
                    await Task.Delay(2000);
                }
                return $"disposed, closed: {closed}";
            });
            Add("Endless progress", async () => { _ = Dialogs.ShowInfiniteProgressDialogAsync("Copying", null, "Copying files..."); await Task.Delay(2000); Dialogs.HideProgressDialog(); return "hidden"; });
            Add("Progress", async () =>
            {
                // The awaited call returns an update delegate. It is called with 1 ten times, 300
                // ms apart, against the 0 and 10 given at show time, so the dialog stays open for
                // about 3 s before it is hidden.
                var update = await Dialogs.ShowProgressDialogAsync("Copying", 0, 10, null, "Copying 10 files...");
                for (var i = 0; i < 10; i++) { await Task.Delay(300); update(1); }
                Dialogs.HideProgressDialog();
                return "done";
            });
            // The tuple passes a styled fragment, so "report.pdf" follows the plain text in bold.
            Add("Info", async () => { await Dialogs.ShowInfoDialogAsync("Info", "OK", "Saved to ", ("report.pdf", StyleableString.FontWeight.Bold)); return "closed"; });
            Add("Error", async () => { await Dialogs.ShowErrorDialogAsync("Error", "The card was removed.", "OK"); return "closed"; });
            // Here the icon is hidden for this call alone. The next button leaves it to the second
            // manager's option with no per-call argument.
            Add("Error, no icon", async () => { await Dialogs.ShowErrorDialogAsync("Error", "The card was removed.", "OK", hideErrIcon: true); return "closed"; });
            Add("Error, icon auto-hidden", async () => { await AutoHideIconDialogs.ShowErrorDialogAsync("Error", "The card was removed.", "OK"); return "closed"; });
            Add("Question", async () => await Dialogs.ShowQuestionDialogAsync("Question", "Delete the key?", "Yes", "No"));
            Add("Check box", async () => await Dialogs.ShowDialogWithCheckBoxAsync("Notice", "Updates are ready.", "Do not show again", "OK"));
            Add("Password", async () => await Dialogs.ShowPasswordDialogAsync("PIN", "Enter the card PIN.", "PIN", "6 digits", "OK", "Cancel"));
            // The callback gets the current and previous text. It sets handled to true whenever
            // the text ends with "!", and to false otherwise.
            Add("Simple input", async () => await Dialogs.ShowSimpleInputDialogAsync("Folder", "Type a name; '!' ends at once.", "Name", "folder name", "OK", "Cancel",
                (string text, string before, out bool handled) => handled = text.EndsWith("!")));
            Add("Custom", async () => { await Dialogs.ShowCustomDialogAsync(new ExampleDialog("A custom dialog.")); return "closed"; });
            Add("Custom with output", async () => await Dialogs.ShowCustomDialogWithOutputAsync(new ChoiceDialog()));
            // The same ExampleDialog class is used here as a long-running dialog, hidden by
            // HideCustomLongRunningDialog after 2 s.
            Add("Custom long-running", async () => { _ = Dialogs.ShowCustomLongRunningDialogAsync(new ExampleDialog("Closes in 2 s.")); await Task.Delay(2000); Dialogs.HideCustomLongRunningDialog(); return "hidden"; });
            // The printed result is whatever the view passes to its Close callback, which is 1 to
            // 5 here.
            Add("IDialog content", async () => await Dialogs.ShowCustomDialogAsync(new RatingView()));
            // Each options callback sets one field: the title, multiple selection, or a default
            // file name below.
            Add("Open file", async () => await Dialogs.ShowOpenFileDialogAsync(o => o.Title = "Open"));
            Add("Open files", async () => await Dialogs.ShowOpenFileDialogAsync(o => o.AllowMultiple = true));
            Add("Save file", async () => await Dialogs.ShowSaveFileDialogAsync(o => o.FileName = "report.pdf"));
            Add("Folder", async () => await Dialogs.ShowFolderPickerDialogAsync());

            var window = new Window { Title = "ValleTra dialogs", Width = 720, SizeToContent = SizeToContent.Height, Content = new StackPanel { Children = { buttons, _output } } };
            // Run blocks until the window closes and makes it the application's main window, so
            // dialogs can centre over it.
            new Application().Run(window);
        }

        private static Button CreateButton(string name, Func<Task<object>> job)
        {
            var button = new Button { Content = name, Margin = new Thickness(4), Padding = new Thickness(8, 4, 8, 4) };
            // The awaited result is null-coalesced so that a null answer, such as a cancelled
            // dialog, prints "(null)".
            button.Click += async (s, e) => _output.AppendText($"{name}: {await job() ?? "(null)"}{Environment.NewLine}");
            return button;
        }
    }

    /// <summary>
    /// The caller's own dialog: plain, and long-running when hidden from code.
    /// </summary>
    internal class ExampleDialog : ContentDialog, ICustomContentDialog, ICustomLongRunningContentDialog
    {
        /// <summary>
        /// Only the content is set. The two interfaces let the same class be passed both as a plain
        /// custom dialog and as a long-running one.
        /// </summary>
        public ExampleDialog(string text) => Content = new TextBlock { Text = text, Margin = new Thickness(24) };
    }

    internal class ChoiceDialog : ICustomContentDialogWithOutput<string>
    {
        /// <summary>
        /// Each color button records its color and hides the dialog. Hide closes the window, which
        /// ends the awaited ShowAsync. If the window is closed without a click, choice stays null
        /// and null is returned.
        /// </summary>
        public async Task<string> ShowAsync()
        {
            var dialog = new ContentDialog();
            string choice = null;
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24) };
            // A foreach variable is fresh on each iteration, so each handler captures its own
            // color.
            foreach (var color in new[] { "red", "green", "blue" })
            {
                var b = new Button { Content = color, Margin = new Thickness(4) };
                b.Click += (s, e) => { choice = color; dialog.Hide(); };
                panel.Children.Add(b);
            }
            dialog.Content = panel;
            await dialog.ShowAsync();
            return choice;
        }
    }

    internal class RatingView : UserControl, IDialog
    {
        public RatingView()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24) };
            for (var i = 1; i <= 5; i++)
            {
                // The value is copied because the for variable i is shared by every closure.
                // Without the copy, each button would pass 6, the value i has after the loop.
                var rating = i;
                var b = new Button { Content = $"{rating}", Margin = new Thickness(4) };
                b.Click += (s, e) => Close(rating);
                panel.Children.Add(b);
            }
            Content = panel;
        }

        /// <summary>
        /// This must be set before a button is clicked, because the click handlers call it without
        /// a null check.
        /// </summary>
        public CloseDialogCallback Close { get; set; }
    }
}
