// Stand-in for ServiceStack v3 ServiceStack.ServiceHost, written from this project's call sites.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServiceStack.ServiceHost
{
    public interface IHttpRequest
    {
        string HttpMethod { get; }
        string ContentType { get; }
        string PathInfo { get; }
        Dictionary<string, object> Items { get; }
    }

    public interface IHttpResponse
    {
        void AddHeader(string name, string value);
    }

    /// <summary>
    /// Run on a service method's attributes before the method is called.
    /// </summary>
    public interface IHasRequestFilter
    {
        void RequestFilter(IHttpRequest req, IHttpResponse res, object requestDto);
    }

    /// <summary>
    /// Run on a copy of each of a service method's attributes after the method returned.
    /// </summary>
    public interface IHasResponseFilter
    {
        IHasResponseFilter Copy();
        void ResponseFilter(IHttpRequest req, IHttpResponse res, object response);
    }

    [Flags]
    public enum Feature
    {
        None = 0,
        Html = 1,
        RequestInfo = 2
    }

    [Flags]
    public enum EndpointAttributes
    {
        None = 0
    }

    [Flags]
    public enum ApplyTo
    {
        None = 0,
        Get = 1,
        Post = 2,
        Put = 4,
        Delete = 8,
        Options = 16,
        Head = 32,
        All = Get | Post | Put | Delete | Options | Head
    }

    public interface IServiceRoutes
    {
        IServiceRoutes Add<TRequest>(string restPath, string verbs);
    }

    public class RestPath
    {
        private readonly string _path;
        private readonly string[] _verbs;

        internal RestPath(Type requestType, string path, string verbs)
        {
            RequestType = requestType;
            _path = path.TrimEnd('/');
            _verbs = verbs.Split(',').Select(v => v.Trim()).ToArray();
        }

        public Type RequestType { get; private set; }

        /// <summary>
        /// Verb and path compare case-insensitively; a trailing slash on either side is ignored.
        /// </summary>
        internal bool IsMatch(string httpMethod, string pathInfo)
        {
            return _verbs.Contains(httpMethod, StringComparer.OrdinalIgnoreCase)
                && String.Equals(_path, (pathInfo ?? String.Empty).TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }
    }

    internal class ServiceRoutes : IServiceRoutes
    {
        private readonly List<RestPath> _restPaths = new List<RestPath>();

        public IServiceRoutes Add<TRequest>(string restPath, string verbs)
        {
            _restPaths.Add(new RestPath(typeof(TRequest), restPath, verbs));
            return this;
        }

        internal RestPath FindMatch(string httpMethod, string pathInfo)
        {
            return _restPaths.FirstOrDefault(p => p.IsMatch(httpMethod, pathInfo));
        }
    }
}
