// Stand-in for Scientific DataSet's imperative API (Microsoft.Research.Science.Data.Imperative), which is
// not served here: only the members CALLAREL calls, written from its callers.
namespace Microsoft.Research.Science.Data.Imperative
{
    public static class DataSetExtensions
    {
        /// <summary>Appends one value to the end of a one-dimensional variable.</summary>
        public static void Append(this DataSet dataSet, string variableName, object value)
        {
            dataSet.Append(variableName, value);
        }
    }
}
