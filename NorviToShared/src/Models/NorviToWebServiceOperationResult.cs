/*
 * Generic wrapper reporting an operation's success flag, any exception raised and its typed
 * result.
 */
using System;

namespace NorviTo.Shared.Models
{
    public class NorviToWebServiceOperationResult<T>
    {
        public bool Success { get; set; }
        public Exception OperationException { get; set; }
        public T Result { get; set; }
    }
}
