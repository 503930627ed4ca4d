/*
 * A serializable exception type; each constructor forwards any given message and inner exception
 * unchanged to the base Exception class.
 */
using System;

namespace DalneVo.WinSmartCard
{
    [Serializable]
    public class CardNotReadyException : Exception
    {
        public CardNotReadyException() { }
        public CardNotReadyException(string message) : base(message) { }
        public CardNotReadyException(string message, Exception inner) : base(message, inner) { }
    }
}
