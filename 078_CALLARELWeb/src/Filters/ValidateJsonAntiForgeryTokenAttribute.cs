/*
 * Authorization filter that validates the anti-forgery token for requests that may carry it in a
 * header. When the __RequestVerificationToken header is present, it is checked against the
 * anti-forgery cookie. Otherwise, the standard form-field check runs.
 */
using System;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;

namespace CALLAREL.Web.Filters
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class ValidateJsonAntiForgeryTokenAttribute : FilterAttribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationContext filterContext)
        {
            if (filterContext == null)
            {
                throw new ArgumentNullException("filterContext");
            }
            var httpContext = filterContext.HttpContext;
            var cookie = httpContext.Request.Cookies[AntiForgeryConfig.CookieName];

            if (httpContext.Request.Headers["__RequestVerificationToken"] != null)
            {
                // A missing cookie is passed as null, so AntiForgery.Validate rejects the request
                // by throwing.
                AntiForgery.Validate(cookie != null ? cookie.Value : null, httpContext.Request.Headers["__RequestVerificationToken"]);
            }
            else
            {
                AntiForgery.Validate();
            }
        }
    }
}
