// Stand-in for Kendo.Mvc (Telerik UI for ASP.NET MVC), which is commercial and not served here:
// Html.Kendo() and its chart and gauge entries. Kendo's own renderer can't be had, so a widget renders
// a plain element carrying its settings as JSON, e.g. <div id="name" data-kendo-chart="{...}"></div>,
// for the page's script to draw: chart settings under Kendo's client option names, gauge settings
// under their property names in camel case.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Kendo.Mvc.UI.Fluent;

namespace Kendo.Mvc.UI
{
    public static class HtmlHelperExtension
    {
        public static WidgetFactory Kendo(this HtmlHelper helper) => new WidgetFactory();
    }

    public class WidgetFactory
    {
        public ChartBuilder<object> Chart() => new ChartBuilder<object>();

        public LinearGauge LinearGauge() => new LinearGauge();

        public RadialGauge RadialGauge() => new RadialGauge();
    }

    internal static class WidgetHtml
    {
        public static string Render(string widget, string name, object settings)
        {
            string json = new JavaScriptSerializer().Serialize(Plain(settings));
            return $"<div id=\"{HttpUtility.HtmlAttributeEncode(name)}\" data-kendo-{widget}=\"{HttpUtility.HtmlAttributeEncode(json)}\"></div>";
        }

        /// <summary>
        /// Settings as JSON values: enums and property names in camel case, dates in ISO 8601,
        /// unset (null) settings left out.
        /// </summary>
        private static object Plain(object value)
        {
            switch (value)
            {
                case null:
                case string _:
                case bool _:
                    return value;
                case Enum e:
                    return Camel(e.ToString());
                case DateTime date:
                    return date.ToString("o");
                case IDictionary<string, object> options:
                    return options.Where(o => o.Value != null).ToDictionary(o => o.Key, o => Plain(o.Value));
                case IEnumerable items:
                    return items.Cast<object>().Select(Plain).ToList();
            }
            if (value.GetType().IsPrimitive || value is decimal) return value;
            return Plain(value.GetType().GetProperties().ToDictionary(p => Camel(p.Name), p => p.GetValue(value)));
        }

        private static string Camel(string name) => char.ToLowerInvariant(name[0]) + name.Substring(1);
    }
}
