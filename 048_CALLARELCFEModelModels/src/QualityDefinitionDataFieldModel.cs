/*
 * Reference item linking a quality function and units to a result data field position and a
 * display name. Load sets the base id, name and description first, then these four values, which
 * have private setters and change only through Load.
 */
namespace CALLAREL.CFEModel.Models
{
    public class QualityDefinitionDataFieldModel : RefModel
    {
        #region Properties
        public QualityFunctionModel QualityFunction { get; private set; }
        public UnitsModel Units { get; private set; }
        public short ResultDataFieldPosition { get; private set; }
        public string FieldDisplayName { get; private set; }
        #endregion


        #region Methods
        public void Load(int id, string name, string description, QualityFunctionModel qualityFunction, UnitsModel units, short resultDataFieldPosition, string fieldDisplayName)
        {
            this.Load(id, name, description);
            this.QualityFunction = qualityFunction;
            this.Units = units;
            this.ResultDataFieldPosition = resultDataFieldPosition;
            this.FieldDisplayName = fieldDisplayName;
        }
        #endregion
    }
}
