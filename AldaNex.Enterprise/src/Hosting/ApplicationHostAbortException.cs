/*
 * An exception type that only passes a message, and optionally a causing exception, to Exception.
 */
using System;

namespace AldaNex.Enterprise.Hosting {
    public class ApplicationHostAbortException : Exception {

        public ApplicationHostAbortException(string message) 
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the causing exception reachable through InnerException.
        /// </summary>
        public ApplicationHostAbortException(string message, Exception innerException)
       : base(message, innerException)
        {
        }
    }
}
