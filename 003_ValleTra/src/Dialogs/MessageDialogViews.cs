using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ModernWpf.Controls;
using static ValleTra.Abstractions.Dialogs.IDialogManager;

namespace ValleTra.Dialogs
{
    /// <summary>
    /// One default button whose action is empty, so this view has no result to read back.
    /// </summary>
    public class InfoDialogView : DialogView
    {
        public InfoDialogView(ContentDialog dialog, string title, string confirmButtonContent, StyleableString[] message)
            : base(dialog, title, message)
        {
            AddButton(confirmButtonContent, () => { }, isDefault: true);
        }
    }

    public class ErrorDialogView : DialogView
    {
        public ErrorDialogView(ContentDialog dialog, string title, string confirmButtonContent, StyleableString[] message)
            : this(dialog, title, confirmButtonContent, false, message) { }

        /// <summary>
        /// When hideErrIcon is true, null goes to the base in place of the red cross glyph;
        /// otherwise the glyph is 24 high with a 12-unit right margin before the text.
        /// </summary>
        public ErrorDialogView(ContentDialog dialog, string title, string confirmButtonContent, bool hideErrIcon, StyleableString[] message)
            : base(dialog, title, message, hideErrIcon ? null : new TextBlock { Text = "\u2716", FontSize = 24, Foreground = Brushes.Firebrick, Margin = new Thickness(0, 0, 12, 0) })
        {
            AddButton(confirmButtonContent, () => { }, isDefault: true);
        }
    }

    public class QuestionDialogView : DialogView
    {
        public QuestionDialogView(ContentDialog dialog, string title, string acceptButtonContent, string declineButtonContent, StyleableString[] message)
            : base(dialog, title, message)
        {
            AddButton(acceptButtonContent, () => IsAccepted = true, isDefault: true);
            AddButton(declineButtonContent, () => IsAccepted = false);
        }

        /// <summary>
        /// Stays false unless the accept action ran, so a dialog closed any other way reads as
        /// declined.
        /// </summary>
        public bool IsAccepted { get; private set; }
    }

    public class DialogWithCheckBox : DialogView
    {
        private readonly CheckBox _checkBox;

        public DialogWithCheckBox(ContentDialog dialog, string title, string checkBoxMessage, string confirmButtonContent, StyleableString[] message)
            : base(dialog, title, message)
        {
            _checkBox = new CheckBox { Content = checkBoxMessage };
            AddContent(_checkBox);
            AddButton(confirmButtonContent, () => { }, isDefault: true);
        }

        /// <summary>
        /// IsChecked is a bool?; comparing with true turns null into false.
        /// </summary>
        public bool IsCheckBoxChecked => _checkBox.IsChecked == true;
    }

    public class PasswordDialogView : DialogView
    {
        public PasswordDialogView(ContentDialog dialog, string title, string passwordBoxHeader, string passwordBoxPlaceholder, string confirmButtonText, string declineButtonText, StyleableString[] message)
            : base(dialog, title, message)
        {
            var box = new PasswordBox { ToolTip = passwordBoxPlaceholder };
            AddField(passwordBoxHeader, box);
            AddButton(confirmButtonText, () => Password = box.Password, isDefault: true);
            AddButton(declineButtonText, () => Password = null);
        }

        /// <summary>
        /// The password confirmed, or null when the dialog was declined or closed.
        /// </summary>
        public string Password { get; private set; }
    }

    public class SimpleInputDialog : DialogView
    {
        public SimpleInputDialog(ContentDialog dialog, string title, string inputName, string inputPlaceholder, string confirmButtonText, string declineButtonText, OnInputTextChanged onInputTextChanged, StyleableString[] message)
            : base(dialog, title, message)
        {
            var box = new TextBox { ToolTip = inputPlaceholder };
            AddField(inputName, box);
            // Holds the text before the latest change, starting empty, so the callback sees both
            // old and new text.
            var previous = "";
            box.TextChanged += (s, e) =>
            {
                // The callback sees each change; when it says so, its verdict ends the dialog.
                var handled = false;
                // With no callback, close and handled stay false and typing never ends the dialog;
                // the out value counts only if the callback ran.
                var close = onInputTextChanged != null && onInputTextChanged(box.Text, previous, out handled);
                previous = box.Text;
                // Either flag ends it, and InputText is set before Hide so the caller reads the
                // typed text rather than null.
                if (close || handled)
                {
                    InputText = box.Text;
                    Dialog.Hide();
                }
            };
            AddButton(confirmButtonText, () => InputText = box.Text, isDefault: true);
            AddButton(declineButtonText, () => InputText = null);
        }

        /// <summary>
        /// The text entered, or null when the dialog was declined or closed.
        /// </summary>
        public string InputText { get; private set; }
    }
}
