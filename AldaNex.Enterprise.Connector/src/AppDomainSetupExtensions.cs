#if NET
using System;

namespace AldaNex.Enterprise.Connector
{
    /// <summary>
    /// .NET has no shadow-copy cache, so AppDomain.SetCachePath does nothing there and a domain
    /// never has a cache path; this gives the .NET Framework property that answer.
    /// </summary>
    public static class AppDomainSetupExtensions
    {
        extension(AppDomainSetup setup)
        {
            public string CachePath => null;
        }
    }
}
#endif
