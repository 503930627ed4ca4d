/*
 * A serializable exception type whose three constructors pass an optional message and inner
 * exception straight to the base Exception.
 */
using System;

namespace DalneVo.WinSmartCard
{
    [Serializable]
    public class CardNotPresentException : Exception
    {
        public CardNotPresentException() { }
        public CardNotPresentException(string message) : base(message) { }
        public CardNotPresentException(string message, Exception inner) : base(message, inner) { }
    }
}
