/*
 * Declares an exception type that adds no members and passes each constructor's arguments
 * unchanged to Exception.
 */
using System;

namespace NorviTo.Shared.Exceptions
{
    public class NorviToGeneralException : Exception
    {
        public NorviToGeneralException() : base()
        {

        }
        public NorviToGeneralException(string message) : base(message)
        {

        }
        /// <summary>
        /// Keeps the causing exception available as InnerException.
        /// </summary>
        public NorviToGeneralException(string message, Exception innerException) : base(message, innerException)
        {

        }
    }
}
