/*
 * Base for helpers that pair an MVC HtmlHelper with one display-template element and can be placed
 * in a Razor view as an IHtmlString, which the view writes without HTML-encoding. Subclasses hand
 * both objects to the protected constructor; unless ToHtmlString is overridden, the helper renders
 * as an empty string.
 */
using System;
using System.Linq.Expressions;
using CALLAREL.TemplateConverterManager.ViewModels.Templates;
using System.Web.Mvc;
using System.Web;

namespace CALLAREL.Web.Views.HtmlHelpers
{
    public abstract class DisplayTemplateElementHelper<TModel> : ITemplateElementHelper<TModel>, IHtmlString
    {
        // for references
        private readonly HtmlHelper<TModel> _helper;
        private readonly IDisplayTemplateElement _model;

        protected DisplayTemplateElementHelper(HtmlHelper<TModel> helper, IDisplayTemplateElement model)
        {
            _helper = helper;
            _model = model;
        }

        public virtual string ToHtmlString()
        {
            return string.Empty;
        }

        #region Public Methods

        /// <summary>
        /// Returns this same instance, so a view can chain further calls on the helper after
        /// picking a property.
        /// </summary>
        public DisplayTemplateElementHelper<TModel> For(Expression<Func<TModel, double>> property)
        {
            return this;
        }
        #endregion
    }
}
