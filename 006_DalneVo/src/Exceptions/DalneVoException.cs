/*
 * Declares an exception hierarchy in which DalneVoException derives from System.Exception and five
 * subclasses derive directly from it, adding no members of their own. Every class offers the same
 * three constructors, which pass their arguments straight to the base constructor.
 */
using System;


namespace DalneVo.Exceptions
{
    /// <summary>
    /// Common base for the library's errors: one catch of DalneVoException handles every type in
    /// this file, while catching a subclass picks out one cause.
    /// </summary>
    public class DalneVoException : Exception
    {
        /// <summary>
        /// The parameterless form leaves Message to the default text that Exception supplies.
        /// </summary>
        public DalneVoException() : base() { }
        public DalneVoException(string message) : base(message) { }
        /// <summary>
        /// Passing innerException through keeps a wrapped lower-level failure, with its stack
        /// trace, reachable via InnerException.
        /// </summary>
        public DalneVoException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Subclasses carry no extra state, so the type alone tells a handler which case occurred, and
    /// the message is the only other detail.
    /// </summary>
    public class KeyProofBadFormatException : DalneVoException
    {
        public KeyProofBadFormatException() : base() { }
        public KeyProofBadFormatException(string message) : base(message) { }
        public KeyProofBadFormatException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class NoProviderFoundException : DalneVoException
    {
        public NoProviderFoundException() : base() { }
        public NoProviderFoundException(string message) : base(message) { }
        public NoProviderFoundException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class NoReaderFoundException : DalneVoException
    {
        public NoReaderFoundException() : base() { }
        public NoReaderFoundException(string message) : base(message) { }
        public NoReaderFoundException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class UnsupportedCardVersionException : DalneVoException
    {
        public UnsupportedCardVersionException() : base() { }
        public UnsupportedCardVersionException(string message) : base(message) { }
        public UnsupportedCardVersionException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Each subclass inherits from DalneVoException directly, so catching one subclass never
    /// catches a sibling.
    /// </summary>
    public class UnsupportedEccCurveException : DalneVoException
    {
        public UnsupportedEccCurveException() : base() { }
        public UnsupportedEccCurveException(string message) : base(message) { }
        public UnsupportedEccCurveException(string message, Exception innerException) : base(message, innerException) { }
    }
}
