/*
 * Internal exception for an HTTP timeout that records the URL involved; the parameterless
 * constructor leaves URL null, and the others pass the message and any inner exception to
 * Exception.
 */
using System;

namespace NorviTo.Shared.Exceptions
{
    class NorviToHttpTimeoutException : Exception
    {
        public string URL { get; private set; }

        public NorviToHttpTimeoutException()
        { }

        public NorviToHttpTimeoutException(string message, string url) : base(message)
        {
            URL = url;
        }

        public NorviToHttpTimeoutException(string message, string url, Exception innerException) : base(message, innerException)
        {
            URL = url;
        }
    }
}
