/*
 * After an MVC result has been written, flushes the response and deletes the file named by the
 * FilePathResult; any exception along the way is caught and ignored.
 */
using System;
using System.Web.Mvc;

namespace CALLAREL.CustomAttributes
{
    public class DeleteFileAttribute : ActionFilterAttribute
    {
        public override void OnResultExecuted(ResultExecutedContext filterContext)
        {
            try
            {
                filterContext.HttpContext.Response.Flush();
                var filePath = (filterContext.Result as FilePathResult).FileName;

                System.IO.File.Delete(filePath);
            }
            catch (Exception)
            {

            }
        }
    }
}
