using System;
using System.Threading.Tasks;

namespace ValleTra.Abstractions.Dialogs
{
    /// <summary>
    /// Marker interface for a content dialog without output value
    /// </summary>
    public interface ICustomContentDialog
    {
        Task ShowAsync();
    }

    /// <summary>
    /// Marker interface for generic content dialog
    /// </summary>
    /// <typeparam name="T">Type</typeparam>
    public interface ICustomContentDialogWithOutput<T>
    {
        Task<T> ShowAsync();
    }

    /// <summary>
    /// Adds Hide so the dialog can be closed from code, not only by the user.
    /// </summary>
    public interface ICustomLongRunningContentDialog
    {
        Task ShowAsync();
        void Hide();
    }
}
