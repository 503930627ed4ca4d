using System;
using System.Threading.Tasks;
using ValleTra.Abstractions.Navigation;

namespace ValleTra.Abstractions.Dialogs
{
    /// <summary>
    /// The delegate for close dialog callback
    /// </summary>
    public delegate void CloseDialogCallback(object result = null);

    /// <summary>
    /// Just an interface that has the Close delegate to allow a dialog to call close on itself
    /// </summary>
    public interface IDialog
    {
        /// <summary>
        /// close delegate
        /// </summary>
        public CloseDialogCallback Close { get; set; }
    }

    /// <summary>
    /// Describes the dialog manager
    /// </summary>
    public interface IDialogManager
    {
        /// <summary>
        /// The delegate for the progress update action
        /// </summary>
        /// <param name="incrementBy"></param>
        public delegate void UpdateProgress(int incrementBy);
        /// <summary>
        /// The delegate for <see cref="IDialogManager.ShowSimpleInputDialogAsync(string, string, string, string, string, string, OnInputTextChanged)"/> to call every time the input is updated
        /// </summary>
        /// <param name="inputText">Current Input in input textbox </param>
        /// <param name="currentValueWithoutInputText">Current value without the input</param>
        /// <param name="handled">Result of the ShowSimpleInputDialogAsync. Set to true to stop the dialog</param>
        /// <returns>If it should close</returns>
        public delegate bool OnInputTextChanged(string inputText, string currentValueWithoutInputText, out bool handled);

        /// <summary>
        /// Gets a value indicating whether this instance is dialog open.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is dialog open; otherwise, <c>false</c>.
        /// </value>
        public bool IsDialogOpen { get; }

#region Wait Dialog

        /// <summary>
        /// Shows a wait dialog
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <returns>A <see cref="Task"/></returns>
        public Task ShowWaitDialogAsync(string title, string message, Action onLoaded = null);

        /// <summary>
        /// Hides the wait dialog
        /// </summary>
        void HideWaitDialog();

        /// <summary>
        /// Shows a wait dialog
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <returns>A <see cref="Task"/></returns>
        Task<IDisposableDialog> ShowDisposableWaitDialogAsync(string title, string message, Action onLoaded = null);

        /// <summary>
        /// Show Dialog with infinite progress bar
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <returns>Task</returns>
        Task ShowInfiniteProgressDialogAsync(string title, object icon, string message, Action onLoaded = null);

        /// <summary>
        /// Shows a progress dialog
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="minVal">Minimum progress value</param>
        /// <param name="maxVal">Maximum progress value</param>
        /// <param name="message">A message</param>
        /// <returns>A <see cref="Task"/> containing the <see cref="UpdateProgress"/> delegate</returns>
        Task<UpdateProgress> ShowProgressDialogAsync(string title, double minVal, double maxVal, object icon, string message, Action onLoaded = null);

        /// <summary>
        /// Hides the progress dialog.
        /// </summary>
        void HideProgressDialog();

        #endregion

        #region Dialogs

        /// <summary>
        /// Shows a dialog with a simple checkbox
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <param name="checkBoxMessage">Checkbox Content</param>
        /// <param name="confirmButtonContent">Confirm Button content</param>
        /// <returns>A <see cref="Task"/> containing a <see cref="bool"/> that indicates whether the checkbox was checked or not</returns>
        Task<bool> ShowDialogWithCheckBoxAsync(string title, string message, string checkBoxMessage, string confirmButtonContent);

        /// <summary>
        /// Shows a dialog with a simple checkbox
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <param name="checkBoxMessage">Checkbox Content</param>
        /// <param name="confirmButtonContent">Confirm Button content</param>
        /// <returns>A <see cref="Task"/> containing a <see cref="bool"/> that indicates whether the checkbox was checked or not</returns>
        Task<bool> ShowDialogWithCheckBoxAsync(string title, string checkBoxMessage, string confirmButtonContent, params StyleableString[] message);

        /// <summary>
        /// Shows an info dialog
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <param name="confirmButtonContent">Confirm Button content</param>
        /// <returns>A <see cref="Task"/></returns>
        Task ShowInfoDialogAsync(string title, string message, string confirmButtonContent);

        /// <summary>
        /// Shows an info dialog
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <param name="confirmButtonContent">Confirm Button content</param>
        /// <returns>A <see cref="Task"/></returns>
        Task ShowInfoDialogAsync(string title, string confirmButtonContent, params StyleableString[] message);

        /// <summary>
        /// Shows an error dialog
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <param name="confirmButtonContent">Confirm Button content</param>
        /// <returns>A <see cref="Task"/></returns>
        Task ShowErrorDialogAsync(string title, string message, string confirmButtonContent);

        /// <summary>
        /// Shows an error dialog
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <param name="confirmButtonContent">Confirm Button content</param>
        /// <returns>A <see cref="Task"/></returns>
        Task ShowErrorDialogAsync(string title, string message, string confirmButtonContent, bool hideErrIcon);

        /// <summary>
        /// Shows an error dialog
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <param name="confirmButtonContent">Confirm Button content</param>
        /// <returns>A <see cref="Task"/></returns>
        Task ShowErrorDialogAsync(string title, string confirmButtonContent, params StyleableString[] message);

        /// <summary>
        /// Shows an error dialog
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <param name="confirmButtonContent">Confirm Button content</param>
        /// <returns>A <see cref="Task"/></returns>
        Task ShowErrorDialogAsync(string title, string confirmButtonContent, bool hideErrIcon, params StyleableString[] message);

        /// <summary>
        /// Shows a yes no question dialog
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <param name="acceptButtonContent">Yes button content</param>
        /// <param name="declineButtonContent">No button content</param>
        /// <returns>A <see cref="Task"/> containing a <see cref="bool"/> that indicates whether the user clicked yes or not</returns>
        Task<bool> ShowQuestionDialogAsync(string title, string message, string acceptButtonContent, string declineButtonContent);

        /// <summary>
        /// This overload takes the message last, as styled pieces after the button texts. Each
        /// piece can be a string or a tuple through StyleableString's implicit conversions, so
        /// passing "Delete ", ("all", StyleableString.FontWeight.Bold), " files?" after the buttons
        /// gives three pieces. Four plain strings still bind to the overload above, because
        /// identity matches in normal form beat an expanded params call. A fifth string is not an
        /// error: it becomes a second message piece here.
        /// </summary>
        Task<bool> ShowQuestionDialogAsync(string title, string acceptButtonContent, string declineButtonContent, params StyleableString[] message);

        /// <summary>
        /// Shows a dialog where the user can enter a password
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <param name="passwordBoxHeader">Text above password box</param>
        /// <param name="passwordBoxPlaceholder">Text inside password box when empty</param>
        /// <param name="confirmButtonText">Confirm Button content</param>
        /// <param name="declineButtonText">Cancel Button content</param>
        /// <returns>A <see cref="Task"/> containing the password</returns>
        Task<string?> ShowPasswordDialogAsync(string title, string message, string passwordBoxHeader, string passwordBoxPlaceholder, string confirmButtonText, string declineButtonText);

        /// <summary>
        /// The message moves from second place to the end, so the same strings bind differently.
        /// Six strings pick the overload above, with the second string as the message. Five strings
        /// pick this one, with an empty message array. Adding or dropping the message string
        /// therefore moves every later argument into another role instead of failing to compile.
        /// </summary>
        Task<string?> ShowPasswordDialogAsync(string title, string passwordBoxHeader, string passwordBoxPlaceholder, string confirmButtonText, string declineButtonText, params StyleableString[] message);

        /// <summary>
        /// Shows a dialog where the user can enter a string (usually used to file a folder or a file)
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <param name="inputName">Text above input box</param>
        /// <param name="inputPlaceholder">Text inside input box when empty</param>
        /// <param name="confirmButtonText">Confirm Button content</param>
        /// <param name="declineButtonText">Cancel Button content</param>
        /// <returns>A <see cref="Task"/> containing the input</returns>
        Task<string?> ShowSimpleInputDialogAsync(string title, string message, string inputName, string inputPlaceholder, string confirmButtonText, string declineButtonText);

        /// <summary>
        /// Shows a dialog where the user can enter a string (usually used to file a folder or a file)
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        /// <param name="inputName">Text above input box</param>
        /// <param name="inputPlaceholder">Text inside input box when empty</param>
        /// <param name="confirmButtonText">Confirm Button content</param>
        /// <param name="declineButtonText">Cancel Button content</param>
        /// <returns>A <see cref="Task"/> containing the input</returns>
        Task<string?> ShowSimpleInputDialogAsync(string title, string message, string inputName, string inputPlaceholder, string confirmButtonText, string declineButtonText, OnInputTextChanged? onInputTextChanged = null);

        /// <summary>
        /// Five strings followed by styled pieces resolve here. A piece in sixth place cannot
        /// convert to OnInputTextChanged, so the callback overload below never takes such a call.
        /// Six plain strings still go to the first overload, where the second string is the
        /// message.
        /// </summary>
        Task<string?> ShowSimpleInputDialogAsync(string title, string inputName, string inputPlaceholder, string confirmButtonText, string declineButtonText, params StyleableString[] message);

        /// <summary>
        /// This overload combines the input callback with styled pieces. The callback parameter
        /// comes before the params array, so it must be given in sixth place for any pieces to
        /// follow; with it omitted, pieces bind to the overload above. The callback must assign its
        /// out handled argument on every path, as with any out parameter.
        /// </summary>
        Task<string?> ShowSimpleInputDialogAsync(string title, string inputName, string inputPlaceholder, string confirmButtonText, string declineButtonText, OnInputTextChanged? onInputTextChanged = null, params StyleableString[] message);

        /// <summary>
        /// Use this to show a custom dialog that should just return when closed
        /// You can use the custom dialog manager
        /// </summary>
        /// <param name="customContentDialog">Prebuild custom dialog</param>
        /// <returns>A task</returns>
        Task ShowCustomDialogAsync(ICustomContentDialog customContentDialog);

        /// <summary>
        /// This will throw an exception on native dialog!!!
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        Task<object> ShowCustomDialogAsync<T>(T content) where T : IDialog;

        /// <summary>
        /// Shows a dialog that will continue at the user input or the next call of closing the dialog must happen before!!!
        /// THIS CANNOT BE USED ON A UWP FRAME
        /// </summary>
        /// <param name="customContentDialog"></param>
        /// <returns></returns>
        Task ShowCustomLongRunningDialogAsync(ICustomLongRunningContentDialog customContentDialog);

        /// <summary>
        /// Closes the dialog shown by ShowCustomLongRunningDialogAsync. Per that method's notes,
        /// its task continues only after the user closes the dialog or this close happens. Code
        /// awaiting that task therefore cannot be the code that calls this; call it from another
        /// flow, such as an event handler or a task started before the await.
        /// </summary>
        void HideCustomLongRunningDialog();

        /// <summary>
        /// Use this to show a custom dialog that should return a specific value
        /// You can use the custom dialog manager
        /// </summary>
        /// <param name="customContentDialog">Prebuild custom dialog</param>
        /// <returns>A task</returns>
        Task<T> ShowCustomDialogWithOutputAsync<T>(ICustomContentDialogWithOutput<T> customContentDialog);

        #endregion

        #region FileDialogs

        /// <summary>
        /// Shows an open file dialog
        /// </summary>
        /// <returns>A task with the file result</returns>
        Task<string?> ShowOpenFileDialogAsync(OpenFileDialogOptions options);

        /// <summary>
        /// Shows an open file dialog
        /// </summary>
        /// <returns>A task with the file result</returns>
        Task<string?> ShowOpenFileDialogAsync(Action<OpenFileDialogOptions> configure);

        /// <summary>
        /// Shows an open file dialog
        /// </summary>
        /// <returns>A task with the file result</returns>
        Task<string?> ShowOpenFileDialogAsync();

        /// <summary>
        /// Save a file to disk with save file dialog
        /// </summary>
        /// <returns></returns>
        Task<string?> ShowSaveFileDialogAsync(SaveFileDialogOptions options);

        /// <summary>
        /// Save a file to disk with save file dialog
        /// </summary>
        /// <returns></returns>
        Task<string?> ShowSaveFileDialogAsync(Action<SaveFileDialogOptions> configure);

        /// <summary>
        /// Save a file to disk with save file dialog
        /// </summary>
        /// <returns></returns>
        Task<string?> ShowSaveFileDialogAsync();

        /// <summary>
        /// Pick a folder from disk with folder picker dialog
        /// </summary>
        /// <returns></returns>
        Task<string?> ShowFolderPickerDialogAsync(OpenFolderDialogOptions options);

        /// <summary>
        /// Pick a folder from disk with folder picker dialog
        /// </summary>
        /// <returns></returns>
        Task<string?> ShowFolderPickerDialogAsync(Action<OpenFolderDialogOptions> configure);

        /// <summary>
        /// Pick a folder from disk with folder picker dialog
        /// </summary>
        /// <returns></returns>
        Task<string?> ShowFolderPickerDialogAsync();

        #endregion
    }
}
