using System.Windows;

namespace ValleTra.Dialogs
{
    /// <summary>
    /// A message piece with WPF types, rendered by the dialog views as one run of their text block.
    /// </summary>
    public class StyleableString
    {
        public StyleableString(string text, FontWeight fontWeight, TextDecorationCollection textDecorations)
        {
            Text = text;
            FontWeight = fontWeight;
            TextDecorations = textDecorations;
        }

        public string Text { get; }
        public FontWeight FontWeight { get; }
        public TextDecorationCollection TextDecorations { get; }
    }
}
