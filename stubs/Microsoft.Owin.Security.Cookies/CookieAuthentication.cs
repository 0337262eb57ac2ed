// Stand-in for Microsoft.Owin.Security.Cookies (Katana), which is not served here: the cookie
// sign-in a Startup sets up with UseCookieAuthentication. A sign-in (IAuthenticationManager.SignIn)
// issues a protected cookie holding the identity, each request carrying it gets it back as
// Request.User, a sign-out deletes it, and a 401 is turned into a redirect to LoginPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Security.Cookies
{
    public class CookieAuthenticationOptions
    {
        private string _cookieName;

        public string AuthenticationType { get; set; } = "Cookies";

        public string CookieName
        {
            get => _cookieName ?? ".AspNet." + AuthenticationType;
            set => _cookieName = value;
        }

        public PathString LoginPath { get; set; }

        public TimeSpan ExpireTimeSpan { get; set; } = TimeSpan.FromDays(14);
    }

    public class CookieAuthenticationMiddleware : OwinMiddleware
    {
        private readonly CookieAuthenticationOptions _options;
        private readonly IDataProtector _protector;

        public CookieAuthenticationMiddleware(OwinMiddleware next, global::Owin.IAppBuilder app, CookieAuthenticationOptions options)
            : base(next)
        {
            _options = options;
            _protector = app.CreateDataProtector(typeof(CookieAuthenticationMiddleware).FullName, options.AuthenticationType, "v1");
        }

        public override Task Invoke(IOwinContext context)
        {
            var identity = ReadCookie(context);
            if (identity != null)
                context.Request.User = new ClaimsPrincipal(identity);
            context.Response.OnSendingHeaders(_ => ApplyResponse(context), null);
            return Next.Invoke(context);
        }

        private ClaimsIdentity ReadCookie(IOwinContext context)
        {
            var value = context.Request.Cookies[_options.CookieName];
            if (string.IsNullOrEmpty(value)) return null;
            try
            {
                var bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight(value.Length + (4 - value.Length % 4) % 4, '='));
                var ticket = TicketSerializer.Read(_protector.Unprotect(bytes));
                // An unexpired ticket is taken as it is and never reissued here, whereas Katana's
                // cookie middleware by default (SlidingExpiration) sends a renewed cookie once
                // more than half of the ticket's lifetime has passed.
                return ticket.Item2.ExpiresUtc > DateTimeOffset.UtcNow ? ticket.Item1 : null;
            }
            catch (Exception)
            {
                // A cookie this application did not write (or a stale key) is no sign-in.
                return null;
            }
        }

        private void ApplyResponse(IOwinContext context)
        {
            var authentication = context.Authentication;
            var cookieOptions = new CookieOptions { HttpOnly = true, Path = context.Request.PathBase.HasValue ? context.Request.PathBase.Value : "/", Secure = context.Request.IsSecure };

            var grant = authentication.AuthenticationResponseGrant;
            var identity = grant?.Principal.Identities.FirstOrDefault(i => i.AuthenticationType == _options.AuthenticationType);
            if (identity != null)
            {
                var properties = grant.Properties ?? new AuthenticationProperties();
                properties.IssuedUtc = DateTimeOffset.UtcNow;
                properties.ExpiresUtc = properties.IssuedUtc + _options.ExpireTimeSpan;
                var value = Convert.ToBase64String(_protector.Protect(TicketSerializer.Write(identity, properties)))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (properties.IsPersistent)
                    cookieOptions.Expires = properties.ExpiresUtc.Value.UtcDateTime;
                context.Response.Cookies.Append(_options.CookieName, value, cookieOptions);
                return;
            }

            var revoke = authentication.AuthenticationResponseRevoke;
            if (revoke != null && (revoke.AuthenticationTypes == null || revoke.AuthenticationTypes.Length == 0 || revoke.AuthenticationTypes.Contains(_options.AuthenticationType)))
            {
                context.Response.Cookies.Delete(_options.CookieName, cookieOptions);
                return;
            }

            if (context.Response.StatusCode == 401 && _options.LoginPath.HasValue)
            {
                var returnUrl = context.Request.PathBase + context.Request.Path + context.Request.QueryString;
                // The redirect target here is relative to the host and is sent for every 401,
                // whereas Katana puts the request's scheme and host in front of PathBase and
                // LoginPath and does not redirect an Ajax request (one with X-Requested-With:
                // XMLHttpRequest).
                context.Response.Redirect(context.Request.PathBase + _options.LoginPath + "?ReturnUrl=" + Uri.EscapeDataString(returnUrl));
            }
        }
    }

    /// <summary>The identity's claims and the sign-in properties, as the cookie carries them.</summary>
    internal static class TicketSerializer
    {
        private const int FormatVersion = 1;

        public static byte[] Write(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(FormatVersion);
                writer.Write(identity.AuthenticationType);
                writer.Write(identity.NameClaimType);
                writer.Write(identity.RoleClaimType);
                writer.Write(identity.Claims.Count());
                foreach (var claim in identity.Claims)
                {
                    writer.Write(claim.Type);
                    writer.Write(claim.Value);
                    writer.Write(claim.ValueType);
                    writer.Write(claim.Issuer);
                }
                writer.Write(properties.Dictionary.Count);
                foreach (var pair in properties.Dictionary)
                {
                    writer.Write(pair.Key);
                    writer.Write(pair.Value);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static Tuple<ClaimsIdentity, AuthenticationProperties> Read(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                if (reader.ReadInt32() != FormatVersion) return null;
                var identity = new ClaimsIdentity(reader.ReadString(), reader.ReadString(), reader.ReadString());
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    string type = reader.ReadString(), value = reader.ReadString(), valueType = reader.ReadString(), issuer = reader.ReadString();
                    // The claim comes back with OriginalIssuer equal to Issuer, since only the
                    // issuer is written, whereas Katana's ticket serializer also keeps an original
                    // issuer that differs from it.
                    identity.AddClaim(new Claim(type, value, valueType, issuer));
                }
                var dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int count = reader.ReadInt32(); count > 0; count--)
                    dictionary[reader.ReadString()] = reader.ReadString();
                return Tuple.Create(identity, new AuthenticationProperties(dictionary));
            }
        }
    }
}

namespace Owin
{
    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            return app.Use(typeof(CookieAuthenticationMiddleware), app, options);
        }
    }
}
