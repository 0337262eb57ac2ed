namespace CALLAREL.CFEViewModels
{
    using CALLAREL.CFEModel.Models;

    /// <summary>
    /// A calibration file always belongs to a config model and fills its File property, so both
    /// owner fields are fixed here rather than left to callers.
    /// </summary>
    public class CalibrationFileViewModel : CallarelFileViewModel
    {
        /// <summary>Initializes a new instance of the <see cref="CalibrationFileViewModel" /> class.</summary>
        public CalibrationFileViewModel()
        {
            this.OwnerIsConfigModel = true;
            this.OwnerFileProperty = FileProperty.DeviceCalibrationFile;
        }
    }
}
