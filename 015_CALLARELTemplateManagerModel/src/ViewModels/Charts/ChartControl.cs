/*
 * Holds the settings for a chart element in a template. The constructor gives each new chart a
 * fresh UniqueId, turns theme coloring on and picks a line chart. Both value axes start as empty
 * ValueAxis objects marked with the MinMax attribute.
 */
#region Using Directives

using CALLAREL.TemplateManagerModel.Validation;
using System;
using System.Collections.Generic;

#endregion Using Directives

namespace CALLAREL.TemplateManagerModel.ViewModels.Charts
{
    public class ChartControl : EditableTemplateViewModel
    {
        #region Member Variables

        public Object Labels;
        /// <summary>
        /// Backs Decimal, starting at 2; the setter stores any value, with no range check.
        /// </summary>
        private int _decimal = 2;

        #endregion Member Variables

        #region Class Constructors

        public ChartControl()
        {
            UniqueId = Guid.NewGuid();
            UseThemeColor = true;
            ChartType = ChartType.Line;
        }

        #endregion Class Constructors

        #region Properties

        public string BackColor { get; set; }

        public bool UseThemeColor { get; set; }

        public ChartType ChartType { get; set; }

        /// <summary>
        /// The constructor leaves ChartArea null, and Series too, so callers must assign or
        /// null-check both before use.
        /// </summary>
        public ChartArea ChartArea { get; set; }

        [MinMax]
        public ValueAxis PrimaryAxis { get; set; } = new ValueAxis();

        [MinMax]
        public ValueAxis SecondaryAxis { get; set; } = new ValueAxis();

        public List<Series> Series { get; set; }

        public int Decimal
        {
            get { return _decimal; }
            set { _decimal = value; }
        }

        public Guid UniqueId { get; set; }

        public string HtmlAttributes { get; set; }
        #endregion Properties
    }
}
