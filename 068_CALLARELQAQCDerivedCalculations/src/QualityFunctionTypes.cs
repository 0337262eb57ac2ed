/*
 * Enumerates quality function kinds; its only member, CustomEquation, has the explicit value 5.
 */
namespace CALLAREL.QAQC.DerivedCalculations
{
    public enum QualityFunctionTypes
    {
        CustomEquation=5        
    }
}
