/*
 * Abstract ConfigModel subtype that adds no members and only chains to the base constructor.
 */
namespace CALLAREL.QAQCModel
{
    using CALLAREL.CFEModel.Models;

    public abstract class QAQCModel : ConfigModel
    {
        protected QAQCModel() : base()
        {
        }
    }
}
