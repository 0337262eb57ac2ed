/*
 * Declares an empty grid helper that has only a parameterless constructor.
 */
using Kendo.Mvc.UI;

namespace CALLAREL.Web.Views.HtmlHelpers
{
    public class GridHelper
    {
        public GridHelper()
        {

        }
    }
}
