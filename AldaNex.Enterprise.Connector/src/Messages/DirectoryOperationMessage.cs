/*
 * Message pairing a DirectoryOperation with a string-keyed dictionary of string parameters for it.
 */
using AldaNex.Enterprise.Models;
using System.Collections.Generic;

namespace AldaNex.Enterprise.Connector.Messages
{
    public class DirectoryOperationMessage
    {
        public DirectoryOperation Operation { get; set; }
        public Dictionary<string, string> Params { get; set; }
    }
}
