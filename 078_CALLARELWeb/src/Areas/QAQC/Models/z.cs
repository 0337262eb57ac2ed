namespace CALLAREL.Web.Areas.QAQC.Models
{
    /// <summary>
    /// A single value answered as Json.
    /// </summary>
    public class z<T>
    {
        public z(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
