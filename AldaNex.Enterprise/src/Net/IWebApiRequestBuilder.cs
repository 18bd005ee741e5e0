/*
 * Contract for building an HttpWebRequest from a relative URI plus optional query parameters.
 */
using System;
using System.Collections.Specialized;
using System.Net;

namespace AldaNex.Enterprise.Net
{
    public interface IWebApiRequestBuilder
    {
        HttpWebRequest Create(Uri relativeUri, NameValueCollection queryParams = null);
    }
}
