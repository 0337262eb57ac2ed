/*
 * A data field parameter that fills itself through the QualityParameterBase constructor from a row
 * and config, adding only an integer id.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.QAQCModel.Definitions
{
    public class QualityParameterDataField : QualityParameterBase
    {
        public QualityParameterDataField()
        {

        }

        public QualityParameterDataField(quality_parameter parameter, DeviceConfigurationModel config) : base(parameter, config)
        {

        }

        public int QualityParameterDataFieldId { get; set; }
    }
}
