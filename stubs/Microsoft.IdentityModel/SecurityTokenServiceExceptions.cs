// Stand-in for the WIF 3.5 exceptions in Microsoft.IdentityModel.SecurityTokenService, written from this project's call sites.
using System;

namespace Microsoft.IdentityModel.SecurityTokenService
{
    public class RequestException : Exception
    {
        public RequestException() { }
        public RequestException(string message) : base(message) { }
    }

    /// <summary>
    /// This stub derives it straight from Exception, while WIF derives it from RequestException, so
    /// a catch of RequestException here does not catch it.
    /// </summary>
    public class InvalidRequestException : Exception
    {
        public InvalidRequestException() { }
        public InvalidRequestException(string message) : base(message) { }
    }

    public class FailedAuthenticationException : Exception
    {
        public FailedAuthenticationException() { }
        public FailedAuthenticationException(string message) : base(message) { }
    }

    public class FailedRequiredClaimsException : Exception
    {
        public FailedRequiredClaimsException() { }
        public FailedRequiredClaimsException(string message) : base(message) { }
    }

    public class NoMatchInScopeException : Exception
    {
        public NoMatchInScopeException() { }
        public NoMatchInScopeException(string message) : base(message) { }
    }
}
