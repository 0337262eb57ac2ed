using System;

using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.QAQCModel.Definitions
{
    public enum QualitySeverities
    {
        Initialized = 0,
        Normal = 1,
        Warning = 2,
        Error = 3,
        /// <summary>No check sets it and no quality_severity row holds it.</summary>
        Alarm = 4,
    }

    /// <summary>
    /// Values after Message are implicit, so inserting a member shifts every later number.
    /// </summary>
    public enum QualityInputCategories
    {
        NotDefined = 0,
        Message = 1,
        DataField,
        Number,
        String,
        QualityDataField,
        Custom,
        TimeoutDuration,
        TimeServer,
        /// <summary>No quality_input_category row holds it.</summary>
        Derived,
    }
}
