/*
 * Reference item giving a lower and an upper bound for a data field category in given units. Load
 * sets the base id, name and description, then the category, units and both bounds, which are
 * read-only outside the class.
 */
namespace CALLAREL.CFEModel.Models
{
    public class QualityDefaultRangeModel: RefModel
    {
        #region Properties

        public DataFieldCatModel DataFieldCategory { get; private set; }
        public UnitsModel Units {get; private set; }
        public double LowerBound {get; private set; }
        public double UpperBound {get; private set; }

        #endregion

        #region Methods

        public void Load(int id, string name, string description, DataFieldCatModel dataFieldCategory, UnitsModel units,  double lowerBound, double upperBound)
        {
            this.Load(id, name, description);

            this.DataFieldCategory = dataFieldCategory;
            this.Units = units;
            this.LowerBound = lowerBound;
            this.UpperBound = upperBound;
        }

        #endregion
    }
}
