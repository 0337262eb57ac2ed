// Stand-in for Microsoft.Owin.Host.SystemWeb (Katana), which is not served here: the OWIN context
// of the current request, as controllers reach it (HttpContext.GetOwinContext()).
using System.Collections.Generic;
using Microsoft.Owin;
using Microsoft.Owin.Host.SystemWeb;

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContextBase context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (!(context.Items[OwinHttpModule.EnvironmentKey] is IDictionary<string, object> environment))
                throw new InvalidOperationException("No owin.Environment item was found in the context.");
            return new OwinContext(environment);
        }
    }
}
