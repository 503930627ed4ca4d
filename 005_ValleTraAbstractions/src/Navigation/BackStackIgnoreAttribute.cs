using System;

namespace ValleTra.Abstractions.Navigation
{
    /// <summary>
    /// Tells the Navigator that this view should not count when the back buttom history gets searched
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class BackStackIgnoreAttribute : Attribute
    {

    }
}
