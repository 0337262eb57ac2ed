/*
 * Concrete element helper that adds nothing to its base: it passes the HtmlHelper and element
 * through and renders as an empty string.
 */
using System.Linq.Expressions;
using CALLAREL.TemplateConverterManager.ViewModels.Templates;
using System.Web.Mvc;
using System.Web;
using System.Security.Policy;

namespace CALLAREL.Web.Views.HtmlHelpers
{
    public class GeoTrackHelper<TModel> : DisplayTemplateElementHelper<TModel>
    {
        public GeoTrackHelper(HtmlHelper<TModel> helper, IDisplayTemplateElement model) : base(helper, model)
        {
        }
    }
}
