/*
 * Adapts the quality types to IEqualityComparer<T> by forwarding to each type's own Equals and
 * GetHashCode. Dictionaries, hash sets and LINQ operations such as Distinct can then apply the
 * same identity rules the types define. For example, QualityAlert matches on id, type and
 * parameter, and QualityParameter on definition, names, category and referenced ids.
 */
namespace CALLAREL.QAQCModel
{
    using System.Collections.Generic;
    using CALLAREL.QAQCModel.Definitions;

    public class QualityDefinitionComparer : IEqualityComparer<QualityDefinition>
    {
        /// <summary>
        /// The first argument's Equals is called directly, so x must not be null.
        /// </summary>
        public bool Equals(QualityDefinition x, QualityDefinition y) => x.Equals(y);
        public int GetHashCode(QualityDefinition obj) => obj.GetHashCode();
    }
    public class QualityDataFieldComparer : IEqualityComparer<QualityDatafield>
    {
        public bool Equals(QualityDatafield x, QualityDatafield y) => x.Equals(y);
        public int GetHashCode(QualityDatafield obj) => obj.GetHashCode();
    }
    public class QualityAlertComparer : IEqualityComparer<QualityAlert>
    {
        public bool Equals(QualityAlert x, QualityAlert y) => x.Equals(y);
        public int GetHashCode(QualityAlert obj) => obj.GetHashCode();
    }
    public class QualityParameterComparer : IEqualityComparer<QualityParameter>
    {
        public bool Equals(QualityParameter x, QualityParameter y) => x.Equals(y);
        public int GetHashCode(QualityParameter obj) => obj.GetHashCode();
    }
    public class QualityFunctionArgumentComparer : IEqualityComparer<QualityFunctionArgument>
    {
        public bool Equals(QualityFunctionArgument x, QualityFunctionArgument y) => x.Equals(y);
        public int GetHashCode(QualityFunctionArgument obj) => obj.GetHashCode();
    }
}
