/*
 * Converts the dialog abstraction's StyleableString array into the WPF StyleableString used by the
 * dialog views, turning weights and decoration locations into WPF types.
 */
using ValleTra.Abstractions;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using StyleableString = ValleTra.Dialogs.StyleableString;

namespace ValleTra.Utils
{
    internal static class Extensions
    {
        private static readonly Type _styleableStringType;
        private static readonly TypeConverter _tc;

        /// <summary>
        /// Resolves the type converter for the WPF StyleableString once, when the class is first
        /// used.
        /// </summary>
        static Extensions()
        {
            _styleableStringType = typeof(StyleableString);
            _tc = TypeDescriptor.GetConverter(_styleableStringType);
        }

        /// <summary>
        /// The array must not be null, since its Length is read first; order is kept, and an empty
        /// array gives an empty result.
        /// </summary>
        public static StyleableString[] ToStyleableStringArray(this Abstractions.StyleableString[] array)
        {
            var result = new StyleableString[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                var item = array[i];
                result[i] = new StyleableString(
                    item.Text, 
                    FontWeight.FromOpenTypeWeight((int)(item.Weight ?? Abstractions.StyleableString.FontWeight.Normal)),
                    new TextDecorationCollection(item.TextDecorations?.Select(x => new TextDecoration { Location = (TextDecorationLocation)x }) ?? Array.Empty<TextDecoration>())
                    );
            }
            return result;
        }
    }
}
