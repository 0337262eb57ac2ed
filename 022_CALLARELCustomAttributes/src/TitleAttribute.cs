using System;

namespace CALLAREL.CustomAttributes
{
    /// <summary>
    /// Names a property by a short title (used on reference models such as countries and data field
    /// categories).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class TitleAttribute : Attribute
    {
        public string Title { get; }

        public TitleAttribute(string title)
        {
            Title = title;
        }
    }

    /// <summary>
    /// The label shown for a property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class LabelAttribute : Attribute
    {
        public string Label { get; }

        public LabelAttribute(string label)
        {
            Label = label;
        }
    }
}
