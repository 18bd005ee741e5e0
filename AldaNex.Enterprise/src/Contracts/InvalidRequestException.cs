/*
 * Exception that can carry the request object that was rejected, typed by TRequest; the
 * message-only constructor leaves Request at its default, which is null for reference types.
 */
using System;

namespace AldaNex.Enterprise.Contracts
{
    public class InvalidRequestException<TRequest> : Exception
    {
        public TRequest Request { get; set; }

        public InvalidRequestException(string message)
            : base(message)
        { }

        public InvalidRequestException(string message, TRequest request)
            : base(message)
        {
            Request = request;
        }

        public InvalidRequestException(string message, Exception innerException, TRequest request)
            : base(message, innerException)
        {
            Request = request;
        }
    }
}
