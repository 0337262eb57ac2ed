/*
 * Holds shared data shapes: a generic min, max and average sample at a timestamp, and
 * QAQCBaseModel, the resolved input behind a quality parameter. QAQCBaseModel carries the input's
 * category along with an optional message, formats, quality data field and numeric precision. It
 * derives its category enum from the stored numeric id rather than from the name.
 */
using CALLAREL.LORRAZO.DAL;
using CFEDAL = CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.QAQCModel.Definitions;
using System;

namespace CALLAREL.QAQCModel
{
    public class DataFieldSamplePoint<T>
    {
        public T Min { get; set; }
        public T Max { get; set; }
        public T Avg { get; set; }
        public DateTime Timestamp { get; set; }
    }
    public class QAQCBaseModel
    {
        public Guid BaseModelId { get; set; }
        public MessageDefinitionModel Message { get; set; } = null;
        public virtual RefModel LatitudeFormat { get; set; }
        public virtual RefModel LongitudeFormat { get; set; }
        public virtual RefModel DatetimeFormat { get; set; }
        public QualityDatafield QualityDatafield { get; set; }
        public byte? NumericPrecision { get; set; }
        public int QualityInputCategoryId { get; set; }
        public string QualityInputCategoryName { get; set; }
        /// <summary>
        /// Maps stored ids 1, 2, 5, 6, 7 and 8 to Message, DataField, QualityDataField, Custom,
        /// TimeoutDuration and TimeServer. Any other id, including 0 on a fresh instance, gives
        /// NotDefined, and QualityInputCategoryName is not consulted.
        /// </summary>
        public QualityInputCategories BaseModelType
        {
            get
            {
                switch (QualityInputCategoryId)
                {
                    case 1:
                        return QualityInputCategories.Message;
                    case 2:
                        return QualityInputCategories.DataField;
                    case 5:
                        return QualityInputCategories.QualityDataField;
                    case 6:
                        return QualityInputCategories.Custom;
                    case 7:
                        return QualityInputCategories.TimeoutDuration;
                    case 8:
                        return QualityInputCategories.TimeServer;
                    default:
                        return QualityInputCategories.NotDefined;
                }
            }
        }
    }
}
