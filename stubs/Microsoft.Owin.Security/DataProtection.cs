// Stand-in for the data protection part of Microsoft.Owin.Security (Katana), which is not served
// here: what SignalR.Core (connection tokens) and the cookie stand-in call.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Owin;

namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);

        byte[] Unprotect(byte[] protectedData);
    }

    public interface IDataProtectionProvider
    {
        IDataProtector Create(params string[] purposes);
    }

    /// <summary>Protects with the platform's DPAPI (on Mono its managed ProtectedData), the
    /// purposes as entropy.</summary>
    public class DpapiDataProtectionProvider : IDataProtectionProvider
    {
        private readonly string _appName;

        public DpapiDataProtectionProvider(string appName)
        {
            _appName = appName ?? throw new ArgumentNullException(nameof(appName));
        }

        public virtual IDataProtector Create(params string[] purposes)
        {
            // The entropy here is the UTF-8 of the joined names, whereas Katana hands the names to
            // the framework's DpapiDataProtector, which derives its entropy otherwise, so data
            // protected by one is not read by the other.
            var entropy = Encoding.UTF8.GetBytes(string.Join(".", new[] { _appName }.Concat(purposes)));
            return new CallDataProtector(
                data => ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser),
                data => ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser));
        }
    }

    internal class CallDataProtector : IDataProtector
    {
        private readonly Func<byte[], byte[]> _protect;
        private readonly Func<byte[], byte[]> _unprotect;

        public CallDataProtector(Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
        {
            _protect = protect;
            _unprotect = unprotect;
        }

        public byte[] Protect(byte[] userData) => _protect(userData);

        public byte[] Unprotect(byte[] protectedData) => _unprotect(protectedData);
    }

    /// <summary>A host hands its protector in the app property "security.DataProtectionProvider"
    /// as a delegate from purposes to a (protect, unprotect) pair.</summary>
    internal class CallDataProtectionProvider : IDataProtectionProvider
    {
        private readonly Func<string[], Tuple<Func<byte[], byte[]>, Func<byte[], byte[]>>> _create;

        public CallDataProtectionProvider(Func<string[], Tuple<Func<byte[], byte[]>, Func<byte[], byte[]>>> create)
        {
            _create = create;
        }

        public IDataProtector Create(params string[] purposes)
        {
            var pair = _create(purposes);
            return new CallDataProtector(pair.Item1, pair.Item2);
        }
    }

    public static class AppBuilderExtensions
    {
        private const string ProviderKey = "security.DataProtectionProvider";

        public static IDataProtectionProvider GetDataProtectionProvider(this IAppBuilder app)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            app.Properties.TryGetValue(ProviderKey, out var value);
            if (value is Func<string[], Tuple<Func<byte[], byte[]>, Func<byte[], byte[]>>> create)
                return new CallDataProtectionProvider(create);
            // An IDataProtectionProvider stored directly under the key is returned here, whereas
            // Katana recognizes only the delegate and otherwise gives null.
            return value as IDataProtectionProvider;
        }

        /// <summary>The host's protector, or DPAPI under the host's application name.</summary>
        public static IDataProtector CreateDataProtector(this IAppBuilder app, params string[] purposes)
        {
            var provider = app.GetDataProtectionProvider();
            if (provider == null)
            {
                app.Properties.TryGetValue("host.AppName", out var appName);
                provider = new DpapiDataProtectionProvider(appName as string ?? Guid.NewGuid().ToString());
            }
            return provider.Create(purposes);
        }
    }
}
