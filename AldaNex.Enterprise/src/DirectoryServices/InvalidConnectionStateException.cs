using System;
using System.DirectoryServices.Protocols;

namespace AldaNex.Enterprise.DirectoryServices
{
    /// <summary>
    /// Carries the LDAP result code and the exception that caused it along with the message.
    /// </summary>
    public class InvalidConnectionStateException : Exception
    {
        public InvalidConnectionStateException() : base() { }
        public InvalidConnectionStateException(string msg) : base(msg) { }
        public ResultCode ResultCode { get; set; }
        public Exception OriginalException { get; set; }
    }
}
