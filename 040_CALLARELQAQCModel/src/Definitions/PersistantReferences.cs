namespace CALLAREL.QAQCModel.Definitions
{
    /// <summary>
    /// data_field_category ids the quality messages and the system definitions give their result
    /// fields (the severity of a check is an integer, a time offset a decimal).
    /// </summary>
    public enum DataFieldCategories
    {
        Time = 13,
        OtherInteger = 19,
        OtherDouble = 20,
        Other = 21,
    }

    /// <summary>
    /// Reference rows the system quality definitions store by id.
    /// </summary>
    public static class PersistantReferences
    {
        /// <summary>
        /// units_id values of the system definitions' arguments (None is 013's Units.None); Hertz
        /// has no units row in the seeded database.
        /// </summary>
        public enum Units
        {
            Seconds = 73,
            Hertz = 74,
        }
    }
}
