// Stand-in for ServiceStack v3 ServiceStack.WebHost.Endpoints (self-hosting on HttpListener), written from this project's call sites.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Funq;
using ServiceStack.Common.Extensions;
using ServiceStack.Common.Web;
using ServiceStack.Logging;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.WebHost.Endpoints.Extensions;
using ServiceStack.WebHost.Endpoints.Formats;
using ServiceStack.WebHost.Endpoints.Support;

namespace ServiceStack.WebHost.Endpoints
{
    public interface IAppHost
    {
        void RegisterService(Type serviceType, params string[] atRestPaths);
    }

    public static class AppHostExtensions
    {
        public static void RegisterService<TService>(this IAppHost appHost, params string[] atRestPaths)
        {
            appHost.RegisterService(typeof(TService), atRestPaths);
        }
    }

    public abstract class AppHostHttpListenerBase : HttpListenerBase
    {
        protected AppHostHttpListenerBase()
        {
        }

        protected AppHostHttpListenerBase(string serviceName, params Assembly[] assembliesWithServices)
            : base(serviceName, assembliesWithServices)
        {
        }
    }

    public class EndpointHostConfig
    {
        /// <summary>
        /// Setting it makes it LogManager's factory when the config is applied.
        /// </summary>
        public ILogFactory LogFactory { get; set; }

        public Feature EnableFeatures { get; set; }

        /// <summary>
        /// This stub never reads it, so JSONP callbacks are not applied; ServiceStack wraps JSON
        /// responses in the requested callback when this is set.
        /// </summary>
        public bool AllowJsonpRequests { get; set; }

        /// <summary>
        /// Text responses of these content types get "; charset=utf-8".
        /// </summary>
        public HashSet<string> AppendUtf8CharsetOnContentTypes { get; set; } = new HashSet<string> { ContentType.Html };

        public string DefaultContentType { get; set; } = ContentType.Html;

        public EndpointAttributes MetadataVisibility { get; set; }

        /// <summary>
        /// This stub never reads it: a failing service always gets only a status code (see
        /// RestHandler.ProcessRequest).
        /// </summary>
        public bool WriteErrorsToResponse { get; set; }

        public bool DebugMode { get; set; }

        /// <summary>
        /// Added to every response of a matched route.
        /// </summary>
        public Dictionary<string, string> GlobalResponseHeaders { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Status for an exception of exactly this type thrown by a service; others give 500.
        /// </summary>
        public Dictionary<Type, int> MapExceptionToStatusCode { get; } = new Dictionary<Type, int>();
    }

    public static class ServiceStackHttpHandlerFactory
    {
        /// <summary>
        /// A RestHandler for the route matching the verb and path, else a handler that answers 404.
        /// </summary>
        public static IServiceStackHttpHandler GetHandler(IHttpRequest httpReq)
        {
            var appHost = HttpListenerBase.Instance;
            var restPath = appHost != null ? appHost.ServiceRoutes.FindMatch(httpReq.HttpMethod, httpReq.PathInfo) : null;
            if (restPath == null)
            {
                return new NotFoundHttpHandler();
            }
            return new RestHandler(restPath);
        }
    }

    public class RestHandler : IServiceStackHttpHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(RestHandler));

        internal RestHandler(RestPath restPath)
        {
            RestPath = restPath;
        }

        public RestPath RestPath { get; private set; }

        public void ProcessRequest(IHttpRequest httpReq, IHttpResponse httpRes, string operationName)
        {
            var appHost = HttpListenerBase.Instance;
            var config = appHost.Config;
            var res = (HttpListenerResponseWrapper)httpRes;

            object result;
            try
            {
                result = Execute(appHost, httpReq, httpRes);
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                _logger.Error(String.Format("Error in {0} {1}: {2}", httpReq.HttpMethod, httpReq.PathInfo, ex.Message), ex);

                int statusCode;
                // Only the status is set and the body stays empty, unlike ServiceStack, which also
                // serializes the error into the response. The lookup matches the exact type, so a
                // subclass of a mapped exception gives 500.
                res.Response.StatusCode = config.MapExceptionToStatusCode.TryGetValue(ex.GetType(), out statusCode) ? statusCode : 500;
                result = null;
            }

            foreach (var header in config.GlobalResponseHeaders)
            {
                res.AddHeader(header.Key, header.Value);
            }

            var httpResult = result as HttpResult;
            if (httpResult != null)
            {
                res.Response.StatusCode = (int)httpResult.StatusCode;
                res.Write(WithCharset(config, httpResult.ContentType), Convert.ToString(httpResult.Response));
            }
            else if (result is MemoryStream)
            {
                // WriteTo writes the whole buffer, so a stream left at its end is still sent.
                var stream = (MemoryStream)result;
                res.Response.ContentLength64 = stream.Length;
                stream.WriteTo(res.Response.OutputStream);
            }
            else if (result != null)
            {
                // Any other result is written as HTML holding its HTML-encoded ToString(),
                // whatever the request asks for. ServiceStack instead picks a serializer by
                // content type and, for HTML, embeds the DTO as JSON.
                res.Write(WithCharset(config, ContentType.Html), HtmlFormat.Render(httpReq, operationName, result));
            }

            res.Close();
        }

        private object Execute(HttpListenerBase appHost, IHttpRequest httpReq, IHttpResponse httpRes)
        {
            var requestType = RestPath.RequestType;

            Func<IHttpRequest, object> binder;
            var request = appHost.RequestBinders.TryGetValue(requestType, out binder) ? binder(httpReq) : Activator.CreateInstance(requestType);

            Type serviceType;
            var method = appHost.ServiceTypes.TryGetValue(requestType, out serviceType) ? serviceType.GetVerbMethod(httpReq.HttpMethod, requestType) : null;
            if (method == null)
            {
                throw new NotImplementedException(String.Format("No service method {0}({1})", httpReq.HttpMethod, requestType.Name));
            }

            object service;
            if (!appHost.Container.TryResolve(serviceType, out service))
            {
                service = appHost.Container.AutoWire(serviceType);
            }
            var baseService = service as Service;
            if (baseService != null)
            {
                baseService.Request = httpReq;
            }

            var attributes = serviceType.GetCustomAttributes(true).Concat(method.GetCustomAttributes(true)).ToList();
            foreach (var filter in attributes.OfType<IHasRequestFilter>())
            {
                filter.RequestFilter(httpReq, httpRes, request);
            }

            var response = method.Invoke(service, new[] { request });

            foreach (var filter in attributes.OfType<IHasResponseFilter>())
            {
                filter.Copy().ResponseFilter(httpReq, httpRes, response);
            }
            return response;
        }

        private static string WithCharset(EndpointHostConfig config, string contentType)
        {
            return contentType != null && config.AppendUtf8CharsetOnContentTypes.Contains(contentType) ? contentType + ";charset=utf-8" : contentType;
        }
    }

    internal class NotFoundHttpHandler : IServiceStackHttpHandler
    {
        public void ProcessRequest(IHttpRequest httpReq, IHttpResponse httpRes, string operationName)
        {
            var res = (HttpListenerResponseWrapper)httpRes;
            res.Response.StatusCode = 404;
            res.Write("text/plain", "Handler for Request not found: " + httpReq.PathInfo);
            res.Close();
        }
    }
}

namespace ServiceStack.WebHost.Endpoints.Support
{
    public interface IServiceStackHttpHandler
    {
        void ProcessRequest(IHttpRequest httpReq, IHttpResponse httpRes, string operationName);
    }

    public abstract class HttpListenerBase : IDisposable, IAppHost
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(HttpListenerBase));

        /// <summary>
        /// The host whose Init ran last; the handler factory routes through it.
        /// </summary>
        internal static HttpListenerBase Instance;

        private readonly Assembly[] _assembliesWithServices;
        internal readonly ServiceRoutes ServiceRoutes = new ServiceRoutes();
        // Request DTO type -> type of the service that handles it.
        internal readonly Dictionary<Type, Type> ServiceTypes = new Dictionary<Type, Type>();
        internal EndpointHostConfig Config = new EndpointHostConfig();

        protected HttpListenerBase()
            : this(null)
        {
        }

        protected HttpListenerBase(string serviceName, params Assembly[] assembliesWithServices)
        {
            _assembliesWithServices = assembliesWithServices ?? new Assembly[0];
            RequestBinders = new Dictionary<Type, Func<IHttpRequest, object>>();
        }

        public event Action<HttpListenerContext> ReceiveWebRequest;

        protected HttpListener Listener { get; set; }

        protected bool IsStarted { get; set; }

        /// <summary>
        /// Null until Init.
        /// </summary>
        public Container Container { get; private set; }

        public IServiceRoutes Routes
        {
            get { return ServiceRoutes; }
        }

        public Dictionary<Type, Func<IHttpRequest, object>> RequestBinders { get; private set; }

        /// <summary>
        /// Creates the container, registers the Service types of the given assemblies, then calls
        /// Configure.
        /// </summary>
        public void Init()
        {
            Instance = this;
            Container = new Container();
            foreach (var type in _assembliesWithServices.SelectMany(a => a.GetTypes()).Where(t => typeof(Service).IsAssignableFrom(t) && !t.IsAbstract))
            {
                RegisterService(type);
            }
            Configure(Container);
        }

        public abstract void Configure(Container container);

        public void SetConfig(EndpointHostConfig config)
        {
            Config = config;
            if (config.LogFactory != null)
            {
                LogManager.LogFactory = config.LogFactory;
            }
        }

        /// <summary>
        /// Makes the service handle the request types of its one-argument methods; it adds no
        /// routes.
        /// </summary>
        public void RegisterService(Type serviceType, params string[] atRestPaths)
        {
            foreach (var method in serviceType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.DeclaringType != typeof(object) && m.DeclaringType != typeof(Service) && m.GetParameters().Length == 1))
            {
                ServiceTypes[method.GetParameters()[0].ParameterType] = serviceType;
            }
        }

        protected void RaiseReceiveWebRequest(HttpListenerContext context)
        {
            var handler = ReceiveWebRequest;
            if (handler != null)
            {
                handler(context);
            }
        }

        public virtual void Start(string urlBase)
        {
            if (Listener == null)
            {
                Listener = new HttpListener();
            }
            Listener.Prefixes.Add(urlBase);
            Listener.Start();
            IsStarted = true;
            Listener.BeginGetContext(Listen, Listener);
        }

        private void Listen(IAsyncResult asyncResult)
        {
            var listener = (HttpListener)asyncResult.AsyncState;
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(asyncResult);
                listener.BeginGetContext(Listen, listener);
            }
            catch (Exception)
            {
                // The listener was stopped.
                return;
            }

            try
            {
                RaiseReceiveWebRequest(context);
                ProcessRequest(context);
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Closes the listener and drops it, so a later Start makes a new one.
        /// </summary>
        public virtual void Stop()
        {
            if (Listener != null)
            {
                Listener.Close();
                Listener = null;
            }
            IsStarted = false;
        }

        protected abstract void ProcessRequest(HttpListenerContext context);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stop();
            }
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}

namespace ServiceStack.WebHost.Endpoints.Extensions
{
    public static class HttpListenerRequestExtensions
    {
        /// <summary>
        /// The last segment of the URL path.
        /// </summary>
        public static string GetOperationName(this HttpListenerRequest request)
        {
            var segments = request.Url.Segments;
            return segments[segments.Length - 1].TrimEnd('/');
        }
    }

    public class HttpListenerRequestWrapper : IHttpRequest
    {
        private readonly HttpListenerRequest _request;

        public HttpListenerRequestWrapper(string operationName, HttpListenerRequest request)
        {
            OperationName = operationName;
            _request = request;
            Items = new Dictionary<string, object>();
        }

        public string OperationName { get; set; }

        public string HttpMethod
        {
            get { return _request.HttpMethod; }
        }

        public string ContentType
        {
            get { return _request.ContentType; }
        }

        public string PathInfo
        {
            get { return _request.Url.AbsolutePath; }
        }

        public Dictionary<string, object> Items { get; private set; }
    }

    public class HttpListenerResponseWrapper : IHttpResponse
    {
        public HttpListenerResponseWrapper(HttpListenerResponse response)
        {
            Response = response;
        }

        internal HttpListenerResponse Response { get; private set; }

        public bool IsClosed { get; private set; }

        public void AddHeader(string name, string value)
        {
            Response.AddHeader(name, value);
        }

        internal void Write(string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? String.Empty);
            if (contentType != null)
            {
                Response.ContentType = contentType;
            }
            Response.ContentLength64 = bytes.Length;
            Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        internal void Close()
        {
            IsClosed = true;
            Response.OutputStream.Close();
            Response.Close();
        }
    }
}

namespace ServiceStack.WebHost.Endpoints.Formats
{
    /// <summary>
    /// How results that are neither HttpResult nor a stream are written: the template with the
    /// tokens ${Title}, ${Header}, ${ServiceUrl}, ${MvcIncludes} and ${Dto} filled in.
    /// </summary>
    public static class HtmlFormat
    {
        /// <summary>
        /// {0} is the operation name.
        /// </summary>
        public static string TitleFormat { get; set; } = "{0}";

        /// <summary>
        /// HTML; {0} is the operation name and {1} the time the page was made.
        /// </summary>
        public static string HtmlTitleFormat { get; set; } = "<i>{0}</i> on <b>{1}</b>";

        /// <summary>
        /// Without a template only the DTO text is written.
        /// </summary>
        public static string HtmlTemplate { get; set; }

        internal static string Render(IHttpRequest httpReq, string operationName, object dto)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return (HtmlTemplate ?? "${Dto}")
                .Replace("${Title}", WebUtility.HtmlEncode(String.Format(TitleFormat, operationName, now)))
                .Replace("${Header}", String.Format(HtmlTitleFormat, WebUtility.HtmlEncode(operationName), now))
                .Replace("${ServiceUrl}", WebUtility.HtmlEncode(httpReq.PathInfo))
                .Replace("${MvcIncludes}", String.Empty)
                .Replace("${Dto}", WebUtility.HtmlEncode(dto.ToString()));
        }
    }
}
