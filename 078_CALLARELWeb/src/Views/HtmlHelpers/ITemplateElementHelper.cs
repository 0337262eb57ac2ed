/*
 * Defines an IHtmlString helper whose For method selects a double-valued model property by
 * expression.
 */
using System;
using System.Linq.Expressions;
using System.Web;

namespace CALLAREL.Web.Views.HtmlHelpers
{
	public interface ITemplateElementHelper<TModel> : IHtmlString
	{
		DisplayTemplateElementHelper<TModel> For(Expression<Func<TModel, double>> property);
	}
}
