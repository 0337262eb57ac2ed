// Stand-in for Microsoft.Owin.Host.SystemWeb (Katana), which is not served here: the module that
// builds the OWIN pipeline from the application's Startup ([assembly: OwinStartup] or the appSetting
// owin:appStartup) and runs each request through it. A request no middleware answers falls through
// to the rest of ASP.NET (MVC); the middleware around it finish when the request ends.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;
using System.Web.Security;
using Microsoft.Owin;
using Microsoft.Owin.Builder;

[assembly: PreApplicationStartMethod(typeof(Microsoft.Owin.Host.SystemWeb.PreApplicationStart), "Initialize")]

namespace Microsoft.Owin.Host.SystemWeb
{
    public static class PreApplicationStart
    {
        public static void Initialize()
        {
            // The module is registered on every start here. Katana skips it when the appSetting
            // owin:AutomaticAppStartup is false.
            HttpApplication.RegisterModule(typeof(OwinHttpModule));
        }
    }

    public sealed class OwinHttpModule : IHttpModule
    {
        internal const string EnvironmentKey = "owin.Environment";

        private static readonly Lazy<Func<IDictionary<string, object>, Task>> Pipeline =
            new Lazy<Func<IDictionary<string, object>, Task>>(BuildPipeline);

        public void Init(HttpApplication application)
        {
            var run = new EventHandlerTaskAsyncHelper(RunAsync);
            // The whole OWIN pipeline runs at AuthenticateRequest here. Katana runs it at
            // PreHandlerExecute by default, and earlier only where app.UseStageMarker asks for it.
            application.AddOnAuthenticateRequestAsync(run.BeginEventHandler, run.EndEventHandler);
            application.PreSendRequestHeaders += (sender, e) => CallOf(application.Context)?.SendingHeaders();
            var end = new EventHandlerTaskAsyncHelper(EndAsync);
            application.AddOnEndRequestAsync(end.BeginEventHandler, end.EndEventHandler);
        }

        public void Dispose()
        {
        }

        private static async Task RunAsync(object sender, EventArgs e)
        {
            var application = (HttpApplication)sender;
            var call = new OwinCallContext(application.Context);
            application.Context.Items[EnvironmentKey] = call.Environment;
            application.Context.Items[OwinCallContext.Key] = call;
            call.Pipeline = Pipeline.Value(call.Environment);
            if (await Task.WhenAny(call.Pipeline, call.FallenThrough) != call.Pipeline)
                return;
            await call.Pipeline;
            call.SendingHeaders();
            application.CompleteRequest();
        }

        private static Task EndAsync(object sender, EventArgs e)
        {
            var call = CallOf(((HttpApplication)sender).Context);
            if (call == null || !call.FallenThrough.IsCompleted)
                return Task.FromResult(0);
            call.End();
            return call.Pipeline;
        }

        private static OwinCallContext CallOf(HttpContext context) => context?.Items[OwinCallContext.Key] as OwinCallContext;

        private static Func<IDictionary<string, object>, Task> BuildPipeline()
        {
            var builder = new AppBuilder();
            var shutdown = new CancellationTokenSource();
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => shutdown.Cancel();
            builder.Properties["host.AppName"] = HostingEnvironment.ApplicationID;
            builder.Properties["host.OnAppDisposing"] = shutdown.Token;
            builder.Properties["builder.DefaultApp"] = new Func<IDictionary<string, object>, Task>(
                env => ((OwinCallContext)env[OwinCallContext.Key]).FallThrough());
            builder.Properties["security.DataProtectionProvider"] = new Func<string[], Tuple<Func<byte[], byte[]>, Func<byte[], byte[]>>>(
                purposes => Tuple.Create<Func<byte[], byte[]>, Func<byte[], byte[]>>(
                    data => MachineKey.Protect(data, purposes), data => MachineKey.Unprotect(data, purposes)));

            var startup = FindStartup();
            var configuration = startup.Item1.GetMethod(startup.Item2, new[] { typeof(global::Owin.IAppBuilder) })
                ?? throw new EntryPointNotFoundException($"{startup.Item1.FullName} has no method {startup.Item2}(IAppBuilder).");
            configuration.Invoke(configuration.IsStatic ? null : Activator.CreateInstance(startup.Item1), new object[] { builder });
            return (Func<IDictionary<string, object>, Task>)builder.Build(typeof(Func<IDictionary<string, object>, Task>));
        }

        /// <summary>The startup class and its method: the appSetting owin:appStartup (a friendly name
        /// of an OwinStartup attribute, or a type name), else the one OwinStartup attribute.</summary>
        private static Tuple<Type, string> FindStartup()
        {
            var name = ConfigurationManager.AppSettings["owin:appStartup"];
            var assemblies = BuildManager.GetReferencedAssemblies().Cast<Assembly>().ToList();
            var attribute = assemblies.SelectMany(a => a.GetCustomAttributes<OwinStartupAttribute>())
                .FirstOrDefault(a => string.Equals(a.FriendlyName, name ?? "", StringComparison.OrdinalIgnoreCase));
            if (attribute != null)
                return Tuple.Create(attribute.StartupType, string.IsNullOrEmpty(attribute.MethodName) ? "Configuration" : attribute.MethodName);
            var type = name == null ? null : assemblies.Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null);
            // Without a matching attribute or appSetting type, this throws. Katana first falls
            // back to a class named Startup found by convention before giving up.
            if (type == null)
                throw new EntryPointNotFoundException("No OWIN startup found: add [assembly: OwinStartup(typeof(Startup))] or the appSetting owin:appStartup.");
            return Tuple.Create(type, "Configuration");
        }
    }
}
