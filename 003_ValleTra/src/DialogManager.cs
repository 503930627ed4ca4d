/*
 * Shows and tracks the app's modal dialogs. These are ModernWpf ContentDialog message, question,
 * input, password, error, wait and progress dialogs, custom dialogs the caller supplies, and the
 * Win32 open, save and folder pickers. Every ContentDialog-based show method first calls
 * HideCurrentContentDialog, then builds a view around a dialog, sets IsDialogOpen and shows it.
 * The awaited kinds read their result from the view after it closes, and clear IsDialogOpen only
 * if _contentDialog still points at their dialog. Wait, progress and long-running dialogs stay
 * open until their Hide method runs.
 */
using System;
using ModernWpf.Controls;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ValleTra.Abstractions.Dialogs;
using ValleTra.Dialogs;
using Microsoft.Win32;
using System.Windows.Media;
using static ValleTra.Abstractions.Dialogs.IDialogManager;
using ValleTra.Utils;
using ValleTra.Abstractions;
using System.Linq;
using StyleableString = ValleTra.Abstractions.StyleableString;

namespace ValleTra
{
    public class DialogManager : IDialogManager
    {
        /// <summary>
        /// Most recent plain dialog from CreateDialog; the awaited show methods compare it with
        /// their own dialog to learn whether a newer dialog has replaced it.
        /// </summary>
        protected ContentDialog _contentDialog;
        /// <summary>
        /// These hold the dialogs that outlive their show call; each Hide method closes the stored
        /// one and resets it to null, so a second Hide call does nothing.
        /// </summary>
        protected WaitingContentDialog _waitDialog;
        protected ProgressContentDialog _progressDialog;
        protected ICustomLongRunningContentDialog _customLongRunningDialog;

        /// <summary>
        /// When true, opening a new dialog also hides a plain dialog that is still showing, unless
        /// the new one is a custom dialog.
        /// </summary>
        protected readonly bool _forceCurrentDialogCloseOnNewDialogOpen;
        /// <summary>
        /// When true, the error overloads that take no hideErrIcon argument are routed to the
        /// overload that hides the icon.
        /// </summary>
        protected readonly bool _autoHideErrorIconInErrorDialog;
        /// <summary>
        /// Set by the custom dialog methods before HideCurrentContentDialog runs, which keeps the
        /// plain dialog open even when the force-close flag is on.
        /// </summary>
        protected bool _openingCustomDialog;

        /// <summary>
        /// Leaves both option flags false.
        /// </summary>
        public DialogManager() { }

        // common use
        public DialogManager(
            bool forceCurrentDialogCloseOnNewDialogOpen = false, // in case it won't close itself
            bool autoHideErrorIconInErrorDialog = false) { _forceCurrentDialogCloseOnNewDialogOpen = forceCurrentDialogCloseOnNewDialogOpen; _autoHideErrorIconInErrorDialog = autoHideErrorIconInErrorDialog; }

        /// <summary>
        /// Storing the new dialog in _contentDialog is what makes the checks after each await work,
        /// so an override needs to keep that assignment.
        /// </summary>
        protected virtual ContentDialog CreateDialog()
        {
            var dialog = new ContentDialog { BorderBrush = Brushes.Transparent };
            return _contentDialog = dialog;
        }

        /// <summary>
        /// The wait, progress and long-running dialogs are always closed here; the plain dialog is
        /// closed only with the force-close flag on and no custom dialog opening.
        /// </summary>
        protected virtual void HideCurrentContentDialog()
        {
            HideWaitDialog();
            HideProgressDialog();
            HideCustomLongRunningDialog();
            if (_forceCurrentDialogCloseOnNewDialogOpen && !_openingCustomDialog)
                HideContentDialog();
        }

        /// <summary>
        /// Clears the field and the flag as well, so the awaiting show method of that dialog no
        /// longer matches it.
        /// </summary>
        private void HideContentDialog()
        {
            _contentDialog?.Hide();
            _contentDialog = null;
            IsDialogOpen = false;
        }

        /// <summary>
        /// A single flag shared by every dialog kind rather than a count, so whichever dialog is
        /// shown, closed or hidden last decides its value.
        /// </summary>
        public bool IsDialogOpen { get; private set; }

        /// <summary>
        /// Both buttons are disabled and no button is default, so the caller closes this with
        /// HideProgressDialog; the returned task completes when the dialog closes.
        /// </summary>
        public virtual Task ShowInfiniteProgressDialogAsync(string title, object icon, string message, Action onLoaded = null)
        {
            _openingCustomDialog = false;
            HideCurrentContentDialog();
            var cd = new ProgressContentDialog(title, (ImageSource)icon, message) { BorderBrush = Brushes.Transparent, DefaultButton = ContentDialogButton.None, IsPrimaryButtonEnabled = false, IsSecondaryButtonEnabled = false };
            _progressDialog = cd;
            if (onLoaded != null)
                cd.Loaded += (s, e) => onLoaded();
            IsDialogOpen = true;
            return cd.ShowAsync();
        }
        /// <summary>
        /// The updater is returned while the dialog stays open, as with the infinite progress
        /// dialog, so the caller can advance the bar until HideProgressDialog.
        /// </summary>
        public virtual Task<UpdateProgress> ShowProgressDialogAsync(string title, double minVal, double maxVal, object icon, string message, Action onLoaded = null)
        {
            _openingCustomDialog = false;
            HideCurrentContentDialog();
            var cd = new ProgressContentDialog(title, minVal, maxVal, (ImageSource)icon, message) { BorderBrush = Brushes.Transparent, DefaultButton = ContentDialogButton.None };
            _progressDialog = cd;
            if (onLoaded != null)
                cd.Loaded += (s, e) => onLoaded();
            IsDialogOpen = true;
            // Not awaited, because that task completes only when the dialog closes, and the
            // updater has to reach the caller before then.
            _ = cd.ShowAsync();
            // The delegate captures this dialog, so it keeps updating this bar even after
            // _progressDialog is reset or replaced.
            return Task.FromResult<UpdateProgress>(v => cd.UpdateProgress(v));
        }

        /// <summary>
        /// Also resets _contentDialog, so an awaited plain dialog no longer matches the field and
        /// leaves IsDialogOpen untouched when it closes.
        /// </summary>
        public virtual void HideProgressDialog()
        {
            if (_progressDialog is not null)
            {
                _progressDialog.Hide();
                _progressDialog = null;
                _contentDialog = null;
                IsDialogOpen = false;
            }
        }

        public virtual Task ShowWaitDialogAsync(string title, string message, Action onLoaded = null)
        {
            _openingCustomDialog = false;
            HideCurrentContentDialog();
            var wd = new WaitingContentDialog { BorderBrush = Brushes.Transparent };
            // The view receives both the dialog that hosts it and the texts to display.
            wd.Content = new WaitingDialogView(wd, title, message);
            _waitDialog = wd;
            if (onLoaded != null)
                wd.Loaded += (s, e) => onLoaded();
            IsDialogOpen = true;
            return wd.ShowAsync();
        }

        public virtual void HideWaitDialog()
        {
            if (_waitDialog is not null)
            {
                _waitDialog.Hide();
                SetDialogHidden();
            }
        }

        /// <summary>
        /// Shared reset for the explicit hide and for the Closed handler of the disposable wait
        /// dialog.
        /// </summary>
        private void SetDialogHidden()
        {
            _waitDialog = null;
            _contentDialog = null;
            IsDialogOpen = false;
        }

        /// <summary>
        /// Same setup as ShowWaitDialogAsync, plus a Closed handler, with the result taken from
        /// ShowDisposableAsync instead of ShowAsync.
        /// </summary>
        public Task<IDisposableDialog> ShowDisposableWaitDialogAsync(string title, string message, System.Action onLoaded = null)
        {
            _openingCustomDialog = false;
            HideCurrentContentDialog();
            var wd = new WaitingContentDialog { BorderBrush = Brushes.Transparent };
            wd.Content = new WaitingDialogView(wd, title, message);
            _waitDialog = wd;
            if (onLoaded != null)
                wd.Loaded += (s, e) => onLoaded();
            IsDialogOpen = true;
            // Closing by any route, including a click outside the dialog, resets the open state,
            // unless another dialog has replaced this one.
            wd.Closed += (s, e) => { if (_waitDialog == wd) SetDialogHidden(); }; // set win as not busy if user clicks outside dialog 
            return wd.ShowDisposableAsync();
        }

        /// <summary>
        /// The string overloads wrap the single message in a one-element array and move it to the
        /// params position, so the array form does all the work.
        /// </summary>
        public virtual Task<bool> ShowDialogWithCheckBoxAsync(string title, string message, string checkBoxMessage, string confirmButtonContent) => ShowDialogWithCheckBoxAsync(title, checkBoxMessage, confirmButtonContent, new[] { (StyleableString)message });

        public virtual async Task<bool> ShowDialogWithCheckBoxAsync(string title, string checkBoxMessage, string confirmButtonContent, params StyleableString[] message)
        {
            _openingCustomDialog = false;
            HideCurrentContentDialog();
            // CreateDialog records cd in _contentDialog; the comparison after the await depends on
            // that.
            var cd = CreateDialog();
            // ToStyleableStringArray converts the abstraction's strings into the styled type the
            // dialog views take.
            var dialog = new DialogWithCheckBox(cd, title, checkBoxMessage, confirmButtonContent, message.ToStyleableStringArray()) { };
            cd.Content = dialog;
            IsDialogOpen = true;
            await cd.ShowAsync();
            // Cleared only after the dialog closes, unless a newer dialog took its place; the
            // checkbox state is read after that, from the view that was shown.
            if (_contentDialog == cd) IsDialogOpen = false;
            return dialog.IsCheckBoxChecked;
        }

        public virtual Task ShowErrorDialogAsync(string title, string message, string confirmButtonContent) => ShowErrorDialogAsync(title, confirmButtonContent, new[] { (StyleableString)message });

        public virtual async Task ShowErrorDialogAsync(string title, string confirmButtonContent, params StyleableString[] message)
        {
            // The flag takes priority: the call is forwarded with hideErrIcon true and the rest is
            // skipped, so the icon-showing path below runs only when the flag is false.
            if (_autoHideErrorIconInErrorDialog)
            {
                await ShowErrorDialogAsync(title, confirmButtonContent, hideErrIcon: _autoHideErrorIconInErrorDialog, message);
                return;
            }
            _openingCustomDialog = false;
            HideCurrentContentDialog();
            var cd = CreateDialog();
            var dialog = new ErrorDialogView(cd, title, confirmButtonContent, message.ToStyleableStringArray());
            cd.Content = dialog;
            IsDialogOpen = true;
            await cd.ShowAsync();
            if (_contentDialog == cd) IsDialogOpen = false;
        }

        public virtual Task ShowErrorDialogAsync(string title, string message, string confirmButtonContent, bool hideErrIcon) => ShowErrorDialogAsync(title, confirmButtonContent, hideErrIcon, new[] { (StyleableString)message });

        /// <summary>
        /// Final overload for error dialogs; hideErrIcon is passed straight to ErrorDialogView.
        /// </summary>
        public virtual async Task ShowErrorDialogAsync(string title, string confirmButtonContent, bool hideErrIcon, params StyleableString[] message)
        {
            _openingCustomDialog = false;
            HideCurrentContentDialog();
            var cd = CreateDialog();
            var dialog = new ErrorDialogView(cd, title, confirmButtonContent, hideErrIcon, message.ToStyleableStringArray());
            cd.Content = dialog;
            IsDialogOpen = true;
            await cd.ShowAsync();
            if (_contentDialog == cd) IsDialogOpen = false;
        }

        public virtual Task ShowInfoDialogAsync(string title, string message, string confirmButtonContent) => ShowInfoDialogAsync(title, confirmButtonContent, new[] { (StyleableString)message });

        public virtual async Task ShowInfoDialogAsync(string title, string confirmButtonContent, params StyleableString[] message)
        {
            _openingCustomDialog = false;
            HideCurrentContentDialog();
            var cd = CreateDialog();
            var dialog = new InfoDialogView(cd, title, confirmButtonContent, message.ToStyleableStringArray());
            cd.Content = dialog;
            IsDialogOpen = true;
            await cd.ShowAsync();
            if (_contentDialog == cd) IsDialogOpen = false;
        }

        public virtual Task<string> ShowPasswordDialogAsync(string title, string message, string passwordBoxHeader, string passwordBoxPlaceholder, string confirmButtonText, string declineButtonText) => ShowPasswordDialogAsync(title, passwordBoxHeader, passwordBoxPlaceholder, confirmButtonText, declineButtonText, new[] { (StyleableString)message });

        public virtual async Task<string> ShowPasswordDialogAsync(string title, string passwordBoxHeader, string passwordBoxPlaceholder, string confirmButtonText, string declineButtonText, params StyleableString[] message)
        {
            _openingCustomDialog = false;
            HideCurrentContentDialog();
            var cd = CreateDialog();
            var dialogView = new PasswordDialogView(cd, title, passwordBoxHeader, passwordBoxPlaceholder, confirmButtonText, declineButtonText, message.ToStyleableStringArray());
            cd.Content = dialogView;
            IsDialogOpen = true;
            await cd.ShowAsync();
            if (_contentDialog == cd) IsDialogOpen = false;
            // Read from the view after the dialog has closed; what it holds after a decline is up
            // to PasswordDialogView.
            return dialogView.Password;
        }

        public virtual Task<bool> ShowQuestionDialogAsync(string title, string message, string acceptButtonContent, string declineButtonContent) => ShowQuestionDialogAsync(title, acceptButtonContent, declineButtonContent, new[] { (StyleableString)message });

        public virtual async Task<bool> ShowQuestionDialogAsync(string title, string acceptButtonContent, string declineButtonContent, params StyleableString[] message)
        {
            _openingCustomDialog = false;
            HideCurrentContentDialog();
            var cd = CreateDialog();
            var dialogView = new QuestionDialogView(cd, title, acceptButtonContent, declineButtonContent, message.ToStyleableStringArray());
            cd.Content = dialogView;
            IsDialogOpen = true;
            await cd.ShowAsync();
            if (_contentDialog == cd) IsDialogOpen = false;
            // Read only after the dialog closes, so it reflects the button the user finally chose.
            return dialogView.IsAccepted;
        }

        /// <summary>
        /// This six-string form passes a null text-changed callback.
        /// </summary>
        public virtual Task<string> ShowSimpleInputDialogAsync(string title, string message, string inputName, string inputPlaceholder, string confirmButtonText, string declineButtonText) => ShowSimpleInputDialogAsync(title, inputName, inputPlaceholder, confirmButtonText, declineButtonText, null, new[] { (StyleableString)message });

        public virtual Task<string> ShowSimpleInputDialogAsync(string title, string message, string inputName, string inputPlaceholder, string confirmButtonText, string declineButtonText, OnInputTextChanged onInputTextChanged = null) => ShowSimpleInputDialogAsync(title, inputName, inputPlaceholder, confirmButtonText, declineButtonText, onInputTextChanged, new[] { (StyleableString)message });

        public virtual Task<string> ShowSimpleInputDialogAsync(string title, string inputName, string inputPlaceholder, string confirmButtonText, string declineButtonText, params StyleableString[] message) => ShowSimpleInputDialogAsync(title, inputName, inputPlaceholder, confirmButtonText, declineButtonText, null, message);

        /// <summary>
        /// The callback goes to the view together with the message, which comes last as the params
        /// array.
        /// </summary>
        public virtual async Task<string> ShowSimpleInputDialogAsync(string title, string inputName, string inputPlaceholder, string confirmButtonText, string declineButtonText, OnInputTextChanged onInputTextChanged = null, params StyleableString[] message)
        {
            _openingCustomDialog = false;
            HideCurrentContentDialog();
            var cd = CreateDialog();
            var view = new SimpleInputDialog(cd, title, inputName, inputPlaceholder, confirmButtonText,
                declineButtonText, onInputTextChanged, message.ToStyleableStringArray());
            cd.Content = view;
            IsDialogOpen = true;
            await cd.ShowAsync();
            if (_contentDialog == cd) IsDialogOpen = false;
            return view.InputText;
        }

        /// <summary>
        /// The custom dialog shows itself; afterwards IsDialogOpen is cleared without the
        /// replacement check used for plain dialogs.
        /// </summary>
        public virtual async Task ShowCustomDialogAsync(ICustomContentDialog customContentDialog)
        {
            _openingCustomDialog = true;
            HideCurrentContentDialog();
            IsDialogOpen = true;
            await customContentDialog.ShowAsync();
            _openingCustomDialog = false;
            IsDialogOpen = false;
        }

        /// <summary>
        /// After the await only the custom flag is reset; IsDialogOpen and _customLongRunningDialog
        /// stay set until HideCustomLongRunningDialog runs.
        /// </summary>
        public virtual async Task ShowCustomLongRunningDialogAsync(ICustomLongRunningContentDialog customContentDialog)
        {
            _openingCustomDialog = true;
            HideCurrentContentDialog();
            IsDialogOpen = true;
            _customLongRunningDialog = customContentDialog;
            await customContentDialog.ShowAsync();
            _openingCustomDialog = false;
        }

        /// <summary>
        /// Called from HideCurrentContentDialog too, so opening any other dialog closes the
        /// long-running one.
        /// </summary>
        public virtual void HideCustomLongRunningDialog()
        {
            if (_customLongRunningDialog is not null)
            {
                _customLongRunningDialog.Hide();
                _customLongRunningDialog = null;
                _contentDialog = null;
                IsDialogOpen = false;
            }
        }

        /// <summary>
        /// Returns whatever the custom dialog's ShowAsync produces, unchanged.
        /// </summary>
        public virtual async Task<T> ShowCustomDialogWithOutputAsync<T>(ICustomContentDialogWithOutput<T> customContentDialog)
        {
            _openingCustomDialog = true;
            HideCurrentContentDialog();
            IsDialogOpen = true;
            var res = await customContentDialog.ShowAsync();
            _openingCustomDialog = false;
            IsDialogOpen = false;
            return res;
        }

        #region File dialogs
        /// <summary>
        /// ShowDialog blocks until the picker closes, so the returned task is already completed.
        /// </summary>
        public Task<string?> ShowOpenFileDialogAsync(OpenFileDialogOptions options)
        {
            OpenFileDialog dlg = new()
            {
                Filter = string.Join("|", options.Filter.Select(x => x.Name + "|" + x.FileType)),
                InitialDirectory = options.StartLocation,
                Multiselect = options.AllowMultiple,
                Title = options.Title
            };
            IsDialogOpen = true;
            var res = dlg.ShowDialog();
            IsDialogOpen = false;
            // Null or false (cancelled or closed) both give null: null negates to null and falls
            // back to true, and false negates to true. Only true continues.
            if (!res ?? true)
                return Task.FromResult<string?>(null);
            if (options.AllowMultiple)
                return Task.FromResult<string?>(string.Join(";", dlg.FileNames));
            return Task.FromResult<string?>(dlg.FileName);
        }

        /// <summary>
        /// configure fills in a fresh options object; if it throws, no picker is shown.
        /// </summary>
        public Task<string?> ShowOpenFileDialogAsync(Action<OpenFileDialogOptions> configure)
        {
            var options = new OpenFileDialogOptions();
            configure(options);
            return ShowOpenFileDialogAsync(options);
        }

        public Task<string?> ShowOpenFileDialogAsync() => ShowOpenFileDialogAsync(new OpenFileDialogOptions());

        public Task<string?> ShowSaveFileDialogAsync(SaveFileDialogOptions options)
        {
            // With AddExtension on, DefaultExt is appended when the typed name has no extension.
            SaveFileDialog dlg = new()
            {
                AddExtension = true,
                FileName = options.FileName,
                Title = options.Title,
                DefaultExt = options.DefaultExtension,
                Filter = string.Join("|", options.Filter.Select(x => x.Name + "|" + x.FileType)),
                OverwritePrompt = options.ShowOverwritePrompt,
                InitialDirectory = options.StartLocation
            };
            IsDialogOpen = true;
            var res = dlg.ShowDialog();
            IsDialogOpen = false;
            if (!res ?? true)
                return Task.FromResult<string?>(null);
            return Task.FromResult<string?>(dlg.FileName);
        }

        public Task<string?> ShowSaveFileDialogAsync(Action<SaveFileDialogOptions> configure)
        {
            var options = new SaveFileDialogOptions();
            configure(options);
            return ShowSaveFileDialogAsync(options);
        }

        public Task<string?> ShowSaveFileDialogAsync() => ShowSaveFileDialogAsync(new SaveFileDialogOptions());

        public Task<string?> ShowFolderPickerDialogAsync(OpenFolderDialogOptions options)
        {
            // Folder picking takes no filter; start location, multiselect and title are copied
            // over.
            OpenFolderDialog dlg = new()
            {
                DefaultDirectory = options.StartLocation,
                Multiselect = options.AllowMultiple,
                Title = options.Title
            };
            IsDialogOpen = true;
            var res = dlg.ShowDialog();
            IsDialogOpen = false;
            if (!res ?? true)
                return Task.FromResult<string?>(null);
            if (options.AllowMultiple)
                return Task.FromResult<string?>(string.Join(";", dlg.FolderNames));
            return Task.FromResult<string?>(dlg.FolderName);
        }

        public Task<string?> ShowFolderPickerDialogAsync(Action<OpenFolderDialogOptions> configure)
        {
            var options = new OpenFolderDialogOptions();
            configure(options);
            return ShowFolderPickerDialogAsync(options);
        }

        public Task<string?> ShowFolderPickerDialogAsync() => ShowFolderPickerDialogAsync(new OpenFolderDialogOptions());
        #endregion

        /// <summary>
        /// The generic custom dialog gets its result through the Close delegate that is set on the
        /// content.
        /// </summary>
        public async Task<object> ShowCustomDialogAsync<T>(T content) where T : IDialog
        {
            _openingCustomDialog = false;
            HideCurrentContentDialog();
            var cd = CreateDialog();
            cd.Content = content;
            object result = null;
            // Calling Close stores the value and hides the dialog; if the dialog closes any other
            // way, result stays null.
            content.Close = (res) =>
            {
                result = res;
                cd.Hide();
            };
            IsDialogOpen = true;
            await cd.ShowAsync();
            if (_contentDialog == cd) IsDialogOpen = false;
            return result;
        }
    }
}
