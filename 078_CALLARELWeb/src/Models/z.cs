namespace CALLAREL.Web.Models
{
    /// <summary>One value as a JSON object ({"Value": ...}).</summary>
    public class z<T>
    {
        public T Value { get; set; }

        public z(T value)
        {
            Value = value;
        }
    }
}
