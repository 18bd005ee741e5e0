// Stand-in for ServiceStack v3 ServiceStack.ServiceInterface, written from this project's call sites.
using System;
using ServiceStack.ServiceHost;

namespace ServiceStack.ServiceInterface
{
    /// <summary>
    /// Base of services: public methods named after a verb (Get, Options, ...) that take the request
    /// DTO handle that verb. Request is set before each call.
    /// </summary>
    public class Service
    {
        public IHttpRequest Request { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public abstract class ResponseFilterAttribute : Attribute, IHasResponseFilter
    {
        public ResponseFilterAttribute()
            : this(ApplyTo.All)
        {
        }

        public ResponseFilterAttribute(ApplyTo applyTo)
        {
            ApplyTo = applyTo;
        }

        /// <summary>
        /// The verbs the filter runs for.
        /// </summary>
        public ApplyTo ApplyTo { get; set; }

        public virtual IHasResponseFilter Copy()
        {
            return (IHasResponseFilter)MemberwiseClone();
        }

        public void ResponseFilter(IHttpRequest req, IHttpResponse res, object response)
        {
            ApplyTo verb;
            if (ApplyTo == ApplyTo.All || (Enum.TryParse(req.HttpMethod, true, out verb) && (ApplyTo & verb) != 0))
            {
                Execute(req, res, response);
            }
        }

        public abstract void Execute(IHttpRequest req, IHttpResponse res, object responseDto);
    }

    /// <summary>
    /// Sets the response's Content-Type before the service runs; a writer that sets its own content
    /// type (HTML, HttpResult) replaces it, a stream result keeps it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public class AddHeaderAttribute : Attribute, IHasRequestFilter
    {
        public string ContentType { get; set; }

        public void RequestFilter(IHttpRequest req, IHttpResponse res, object requestDto)
        {
            if (ContentType != null)
            {
                res.AddHeader("Content-Type", ContentType);
            }
        }
    }
}
