/*
 * Exposes ASP.NET's protected request-string check as a public method for checking any string.
 */
using System.Web;
using System.Web.Util;

namespace CALLAREL.Validation
{
  public class StringValidator : RequestValidator
  {
    public bool IsValidString(string str, out int failureIndex)
    {
      // Checks the string as query-string input, with no HttpContext and an empty key.
      return IsValidRequestString((HttpContext) null, str, RequestValidationSource.QueryString, "", out failureIndex);
    }
  }
}
