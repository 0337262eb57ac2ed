/*
 * Describes a colored band between the values From and To; nothing here checks that From is below
 * To.
 */
using Newtonsoft.Json;
using System;

namespace CALLAREL.TemplateManagerModel.ViewModels.Charts
{
    public class PlotBand
    {
        #region Properties

        public double To { get; set; }

        public double From { get; set; }

        public String Color { get; set; }

        #endregion Properties
    }
}
