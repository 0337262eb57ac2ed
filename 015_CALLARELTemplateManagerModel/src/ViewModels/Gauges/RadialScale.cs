/*
 * A gauge scale drawn as an arc from StartAngle 0 to EndAngle 180, built on the GaugeScale
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CALLAREL.TemplateManagerModel.ViewModels.Gauges
{
    /// <summary>
    /// This class is for all property values of a radial scale
    /// </summary>
    [Serializable]
    public class RadialScale : GaugeScale
    {
        #region Public Constructors

        public RadialScale()
            : base()
        {
            EndAngle = 180;
            StartAngle = 0;
            // Replaces the empty Ranges list that GaugeScale already created with another empty
            // list, so a new scale starts with no ranges.
            Ranges = new List<GaugeScaleRange>();
        }

        #endregion Public Constructors

        #region Properties for user input values for gauge scale in angle

        [DisplayName("End Angle")]
        public double EndAngle { get; set; }

        [DisplayName("Start Angle")]
        public double StartAngle { get; set; }

        #endregion Properties for user input values for gauge scale in angle
    }
}
