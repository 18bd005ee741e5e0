/*
 * Response filter that adds "Cache-Control: no-cache, no-store" to each response it applies to, so
 * clients and proxies are told not to store it.
 */
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;

namespace AldaNex.Enterprise.Web
{
    public class NoCacheResponseFilterAttribute : ResponseFilterAttribute
    {
        public NoCacheResponseFilterAttribute()
            : base()
        {
        }

        public NoCacheResponseFilterAttribute(ApplyTo applyTo) : base(applyTo)
        {
        }

        /// <summary>
        /// The copy keeps the ApplyTo setting, so the cloned filter applies to the same kinds of
        /// request.
        /// </summary>
        public override IHasResponseFilter Copy()
        {
            return new NoCacheResponseFilterAttribute(ApplyTo);
        }

        public override void Execute(IHttpRequest req, IHttpResponse res, object responseDto)
        {
            res.AddHeader("Cache-Control", "no-cache, no-store");
        }
    }
}
