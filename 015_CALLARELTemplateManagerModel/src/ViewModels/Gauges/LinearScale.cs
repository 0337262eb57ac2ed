using System.ComponentModel;

namespace CALLAREL.TemplateManagerModel.ViewModels.Gauges
{
    /// <summary>
    /// This class is for all propert values of a linear scale
    /// </summary>
    public class LinearScale : GaugeScale
    {
        /// <summary>
        /// Scales start out vertical.
        /// </summary>
        public LinearScale() : base()
        {
            Vertical = true;
        }

        [DisplayName("Orientation")]
        public bool? Vertical { get; set; }

        public bool? Mirror { get; set; }

        public ElementBorder Line { get; set; }
    }
}
