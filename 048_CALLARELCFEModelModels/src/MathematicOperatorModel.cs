namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// Data model representing a mathematic operator reference data object
    /// </summary>
    public class MathematicOperatorModel : CALLAREL.CFEModel.Models.RefModel   // must be fully qualified because of the namespace:
                                                                          // Infrastructure.ConcreteType.MathematicOperatorModel
    {
        public string OperatorSymbol { get; private set; }
        public void Load(int id, string name, string description, string operatorSymbol)
        {
            this.Load(id, name, description);
            OperatorSymbol = operatorSymbol;
        }
    }
}
