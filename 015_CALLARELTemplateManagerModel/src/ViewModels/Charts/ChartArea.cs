/*
 * Holds a chart plot area's title and axis names as plain settable properties; the private
 * XAxisLabel property can be reached only from inside the class.
 */
#region Using Directives

using Newtonsoft.Json;
using System;

#endregion Using Directives

namespace CALLAREL.TemplateManagerModel.ViewModels.Charts
{
    public class ChartArea
    {                

        private XAxisLabel XAxisLabel { get; set; }

        public String Title { get; set; }

        public string AxisY { get; set; }

        public string AxisY2 { get; set; }

        public string AxisX { get; set; }

    }
}
