/*
 * Holds an input category's id and name. Instances compare equal and hash by id alone, so the name
 * plays no part, and QualityParameterBase's hash uses this id-only hash.
 */
using CFEDAL = CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.QAQCModel.Definitions
{
    public class QualityInputCategory
    {
        public int QualityInputCategoryId { get; set; }

        public string QualityInputCategoryName { get; set; }
        public override bool Equals(object y)
        {

            if (!(y is QualityInputCategory))
                return false;

            if (this == y)
                return true;

            return QualityInputCategoryId == (y as QualityInputCategory).QualityInputCategoryId;
        }

        public override int GetHashCode()
        {
            int code1 = QualityInputCategoryId.GetHashCode();
            return code1;
        }
    }
}
