/*
 * Exception raised when a log template cannot be rendered, either on a placeholder count mismatch
 * or on a string.Format failure kept as inner exception. Its constructors only forward to
 * Exception.
 */
using System;
using System.Runtime.Serialization;

namespace DORTELOR.NET.Logging.Interface
{
    [Serializable]
    public sealed class DORTELORLogInterfaceMessageRendererException : Exception
    {
        public DORTELORLogInterfaceMessageRendererException()
        {
        }

        public DORTELORLogInterfaceMessageRendererException(string message)
            : base(message)
        {
        }

        public DORTELORLogInterfaceMessageRendererException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public DORTELORLogInterfaceMessageRendererException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
