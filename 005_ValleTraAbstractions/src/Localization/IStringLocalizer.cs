/*
 * Declares lookup of localized strings by key, optionally formatted with arguments, under a
 * settable current culture.
 */
using System.Globalization;

namespace ValleTra.Abstractions.Localization
{
    public interface IStringLocalizer
    {
        string this[string key] { get; }

        string this[string key, params object?[] arguments] { get; }

        string Get(string key);

        string Get(string key, params object?[] arguments);

        CultureInfo CurrentCulture { get; set; }
    }
}
