/*
 * Declares a dialog that is disposable, is shown asynchronously, and raises Closed.
 */
using System;
using System.Threading.Tasks;

namespace ValleTra.Abstractions.Dialogs
{
    public interface IDisposableDialog : IDisposable
    {
        Task<IDisposableDialog> ShowDisposableAsync();
        event EventHandler? Closed;
    }
}
