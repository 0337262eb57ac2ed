// Stand-in for ASP.NET Identity 2's OWIN assembly (Microsoft.AspNet.Identity.Owin), which is not
// served here: one instance per request (CreatePerOwinContext in a Startup), disposed when the
// request ends, and Get / GetUserManager to reach it from a controller.
using System;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.AspNet.Identity.Owin
{
    public class IdentityFactoryOptions<T> where T : IDisposable
    {
        public IDataProtectionProvider DataProtectionProvider { get; set; }
    }

    public class IdentityFactoryMiddleware<T> : OwinMiddleware where T : class, IDisposable
    {
        private readonly IdentityFactoryOptions<T> _options;
        private readonly Func<IdentityFactoryOptions<T>, IOwinContext, T> _create;

        public IdentityFactoryMiddleware(OwinMiddleware next, IdentityFactoryOptions<T> options, Func<IdentityFactoryOptions<T>, IOwinContext, T> create)
            : base(next)
        {
            _options = options;
            _create = create;
        }

        public override async Task Invoke(IOwinContext context)
        {
            // The instance comes straight from the CreatePerOwinContext callback and is disposed
            // directly. In the library, the options carry a Provider whose replaceable OnCreate
            // and OnDispose perform these two steps.
            var instance = _create(_options, context);
            try
            {
                context.Set(OwinContextExtensions.KeyOf<T>(), instance);
                await Next.Invoke(context);
            }
            finally
            {
                instance?.Dispose();
            }
        }
    }

    public static class OwinContextExtensions
    {
        internal static string KeyOf<T>() => "AspNet.Identity.Owin:" + typeof(T).AssemblyQualifiedName;

        public static TManager GetUserManager<TManager>(this IOwinContext context) => context.Get<TManager>();

        /// <summary>This request's instance of T, as CreatePerOwinContext made it.</summary>
        public static T Get<T>(this IOwinContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            return context.Get<T>(KeyOf<T>());
        }
    }
}

namespace Owin
{
    public static class AppBuilderExtensions
    {
        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<T> createCallback) where T : class, IDisposable
        {
            return app.CreatePerOwinContext<T>((options, context) => createCallback());
        }

        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<IdentityFactoryOptions<T>, IOwinContext, T> createCallback) where T : class, IDisposable
        {
            var options = new IdentityFactoryOptions<T> { DataProtectionProvider = app.GetDataProtectionProvider() };
            return app.Use(typeof(IdentityFactoryMiddleware<T>), options, createCallback);
        }
    }
}
