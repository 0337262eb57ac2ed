/*
 * Pairs an MVC HtmlHelper with a whole display template so the pair can be placed in a Razor view
 * as an IHtmlString, which the view writes without HTML-encoding. As written, rendering it yields
 * an empty string.
 */
using System;
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;
using CALLAREL.TemplateConverterManager.ViewModels.Templates;

namespace CALLAREL.Web.Views.HtmlHelpers
{
    public class DisplayTemplateHelper<TModel> : IHtmlString
    {
        // for references
        private readonly HtmlHelper<TModel> _helper;
        private IDisplayTemplate _model;

        public DisplayTemplateHelper(HtmlHelper<TModel> helper, IDisplayTemplate model)
        {
            _helper = helper;
            _model = model;
        }

        private IDisplayTemplate GetValue(Expression<Func<TModel, IDisplayTemplate>> expression)
        {
            return ModelMetadata.FromLambdaExpression(expression, _helper.ViewData).Model as IDisplayTemplate;
        }

        /// <summary>
        /// Not virtual, unlike the element helper's version, so a subclass cannot change what this
        /// writes.
        /// </summary>
        public string ToHtmlString()
        {
            return string.Empty;
        }
    }
}
