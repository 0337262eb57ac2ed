using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.Parsing.Observations
{
    /// <summary>
    /// An immutable set of observations from multiple sources.
    /// </summary>
    public class MultiSourceObservationSet
    {
        /// <summary>
        /// Initializes a new instance of the MultiSourceObservationSet class.
        /// </summary>
        public MultiSourceObservationSet(params Observation[] observations)
        {
            // Grouping uses the Equals and GetHashCode of SourceId, and each group keeps the order
            // of the arguments.
            Observations = observations.GroupBy(x => x.Source).ToDictionary(x => x.Key, x => x.ToArray());
        }

        /// <summary>
        /// Gets all the observations in the set, keyed on source.
        /// </summary>
        public Dictionary<SourceId, Observation[]> Observations { get; }

        /// <summary>
        /// Gets the sources for all the observations in the set.
        /// </summary>
        public SourceId[] Sources { get { return Observations.Keys.ToArray(); } }

        /// <summary>
        /// Gets the observations in the set from the specified source.
        /// </summary>
        public Observation[] this[SourceId source] { get { return Observations[source]; } }

        public override bool Equals(object obj)
        {
            var other = obj as MultiSourceObservationSet;
            // The pairs are compared in dictionary enumeration order, so equal contents may still
            // compare unequal when that order differs.
            return other != null
                && Observations.Count == other.Observations.Count
                && Observations.Zip(other.Observations, (a, b) => a.Key.Equals(b.Key) && a.Value.SequenceEqual(b.Value)).All(x => x);
        }

        public override int GetHashCode()
        {
            var hash = 37;
            // The hash also follows dictionary enumeration order.
            foreach (var src in Observations)
            {
                hash = (hash * 379) + src.Key.GetHashCode();
                for (var i = 0; i < src.Value.Length; ++i)
                {
                    hash = (hash * 379) + src.Value[i].GetHashCode();
                }
            }
            return hash;
        }
    }
}
