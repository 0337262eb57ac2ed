/*
 * Describes a quality function by id, name, long name and description, either empty or copied from
 * a quality_function row. QualityExpression starts as the function's name and its getter never
 * returns null, while QualityFunctionName is null whenever the row's name is.
 */
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.QAQCModel.Definitions
{
    public class QualityFunction
    {
        #region Members

        private string _name;
        private string _qualityExpression;

        #endregion

        #region Properties

        public QualityFunction()
        {
            QualityFunctionId = 0;
            QualityExpression = string.Empty;
            QualityFunctionName = string.Empty;
        }

        public QualityFunction(quality_function qualityFunc)
        {
            QualityFunctionId = qualityFunc.quality_function_id;
            QualityFunctionName = qualityFunc.quality_function_name;
            QualityFunctionLongName = qualityFunc.quality_function_long_name;
            QualityFunctionDescription = qualityFunc.quality_function_desc;
            // The row's name doubles as the expression; QualityDefinition does the same when it
            // rebuilds its function.
            QualityExpression = qualityFunc.quality_function_name;
        }

        public string QualityFunctionName
        {
            get { return _name; } 
            set { _name = value; }
        }

        public string QualityFunctionLongName { get; set; }

        public string QualityFunctionDescription { get; set; }

        public int QualityFunctionId { get; set; }
        public string QualityExpression
        {
            get { return _qualityExpression ?? string.Empty; }
            set { _qualityExpression = value; }
        }

        #endregion
    }
}
