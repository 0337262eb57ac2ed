/*
 * One-way conversion of a double from a source unit ID to a destination unit ID.
 */
namespace CALLAREL.Units
{
    interface IUnitsConverter
    {
        int SourceUnitsID { get; }
        int DestUnitsID { get; }
        double Convert(double sourceValue);
    }
}
