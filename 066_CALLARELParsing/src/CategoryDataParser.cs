using System;

namespace CALLAREL.Parsing
{
    /// <summary>
    /// Base for category parsers; T must have a parameterless constructor because that constructor
    /// is used to build the error value when parsing fails.
    /// </summary>
    public abstract class CategoryDataParser<T> : ICategoryDataParser<T>
        where T : IData, new()
    {
        public CategoryDataParser(
            string category,
            ValueType valueType)
        {
            Category = category;
            ValueType = valueType;
        }

        public string Category { get; }
        public ValueType ValueType { get; }

        IData ICategoryDataParser.Parse(string value) => Parse(value);

        public abstract T Parse(string value);
        /// <summary>
        /// Never throws for bad input: any exception yields a default T, which each data type sets
        /// to its error marker, and false.
        /// </summary>
        public bool TryParse(string value, out IData data)
        {
            try
            {
                data = Parse(value);
                return true;
            }
            catch (Exception)
            {
                // We want an error to propagate in the resulting data.
                // So, we'll create a T, assuming any T has a default constructor that
                // sets the data to an "Error" state.
                // This allows a IDataCategoryParser to not have knowledge about data states
                // and just treat them all equally.
                data = new T();
                return false;
            }
        }

        public override string ToString() => $"IDataCategoryParser: {Category}, {ValueType}";
    }
}
