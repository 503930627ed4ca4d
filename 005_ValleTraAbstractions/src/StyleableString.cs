/*
 * Carries a piece of text with an optional font weight, style, decorations and size, each left
 * null when unset. The shorter constructors all chain to the full one and pass null for the parts
 * they omit. Implicit conversions let a plain string or a tuple such as ("Hi", FontWeight.Bold) be
 * passed where a StyleableString is expected, as in the dialog manager's params message overloads.
 */
using System.Collections.Generic;

namespace ValleTra.Abstractions
{
    public record StyleableString
    {
        /// <summary>
        /// The numbers follow the common 100 to 900 weight scale, and aliases share a value:
        /// ExtraLight and UltraLight are both 200, so they compare equal and cannot be told apart
        /// once stored.
        /// </summary>
        public enum FontWeight
        {
            Thin = 100,
            ExtraLight = 200,
            UltraLight = 200,
            Light = 300,
            SemiLight = 350,
            Normal = 400,
            Regular = 400,
            Medium = 500,
            DemiBold = 600,
            SemiBold = 600,
            Bold = 700,
            ExtraBold = 800,
            UltraBold = 800,
            Black = 900,
            Heavy = 900,
            ExtraBlack = 950,
            UltraBlack = 950
        }
        public enum FontStyle
        {
            Normal, 
            Italic, 
            Oblique
        }
        public enum TextDecorationLocation
        {
            Underline,
            OverLine,
            Strikethrough,
            Baseline
        }

        public string Text { get; }
        public FontWeight? Weight { get; }
        public FontStyle? Style { get; }
        /// <summary>
        /// Record equality compares this list by reference, so two instances whose decoration lists
        /// have the same items in separate list objects are not equal.
        /// </summary>
        public List<TextDecorationLocation>? TextDecorations { get; }
        /// <summary>
        /// Size can only be set through the full constructor, because none of the shorter ones
        /// accept it.
        /// </summary>
        public double? Size { get; }

        public StyleableString(string Text, FontWeight? FontWeight, FontStyle? FontStyle, List<TextDecorationLocation>? TextDecorations, double? FontSize)
        {
            // The parameter named Text shadows the property, so this.Text is needed; the same
            // holds for TextDecorations.
            this.Text = Text;
            Weight = FontWeight;
            Style = FontStyle;
            this.TextDecorations = TextDecorations;
            Size = FontSize;
        }

        public StyleableString(string text) : this(text, null, null, null, null) { }
        public StyleableString(string text, FontWeight fontWeight) : this(text, fontWeight,    null,      null,           null) { }
        public StyleableString(string text, FontStyle fontStyle)     : this(text, null,            fontStyle, null,           null) { }
        public StyleableString(string text, List<TextDecorationLocation> textDecorations) : this(text, null, null, textDecorations, null) { }
        public StyleableString(string text, FontWeight fontWeight, FontStyle fontStyle) : this(text, fontWeight, fontStyle, null, null) { }
        public StyleableString(string text, FontWeight fontWeight, List<TextDecorationLocation> textDecorations) : this(text, fontWeight, null, textDecorations, null) { }
        public StyleableString(string text, FontStyle fontStyle, List<TextDecorationLocation> textDecorations) : this(text, null, fontStyle, textDecorations, null) { }

        /// <summary>
        /// Converting back to string keeps only Text and drops all styling.
        /// </summary>
        public static implicit operator string(StyleableString ss) => ss.Text;
        public static implicit operator StyleableString(string s) => new(s);
        public static implicit operator StyleableString((string Text, FontWeight FontWeight) v) => new(v.Text, v.FontWeight);
        public static implicit operator StyleableString((string Text, FontStyle FontStyle) v) => new(v.Text, v.FontStyle);
        /// <summary>
        /// The single decoration is wrapped in a one-element list.
        /// </summary>
        public static implicit operator StyleableString((string Text, TextDecorationLocation TextDecorationLocation) v) => new(v.Text, [v.TextDecorationLocation]);
        public static implicit operator StyleableString((string Text, FontWeight FontWeight, FontStyle FontStyle) v) => new(v.Text, v.FontWeight, v.FontStyle);
    }
}
