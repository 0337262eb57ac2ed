using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.Parsing.Observations
{
    /// <summary>
    /// An immutable set of observations from a single source.
    /// </summary>
    public class ObservationSet
    {
        /// <summary>
        /// Initializes a new instance of the ObservationSet class.
        /// </summary>
        public ObservationSet(SourceId source, IEnumerable<Observation> observations)
        {
            // Parameter checks
            Source = source ?? throw new ArgumentNullException("source");
            // The ToArray makes a sorted snapshot, so later changes to the caller's sequence do
            // not reach the set.
            Observations = (observations?.OrderBy(x => x.Timestamp).ToArray()) ?? throw new ArgumentNullException("observations");
            // This checks the caller's sequence, which is enumerated a second time here.
            if (observations.Any(x => !x.Source.Equals(Source)))
            {
                throw new ArgumentException(String.Format("Not all observations in {0} are from the expected source {1}", "observations", Source));
            }
        }

        /// <summary>
        /// Gets the source for all the observations in the set.
        /// </summary>
        public SourceId Source { get; }

        /// <summary>
        /// Gets an array of the observations in the set, ordered by timestamp (smallest first).
        /// </summary>
        public Observation[] Observations { get; }

        /// <summary>
        /// Gets the observation at the specified index.
        /// </summary>
        public Observation this[int index]
        {
            get
            {
                if (index < 0 || index >= Observations.Length)
                {
                    throw new IndexOutOfRangeException("index");
                }
                return Observations[index];
            }
        }

        /// <summary>
        /// Gets the number of observations in the set.
        /// </summary>
        public int NumObservations { get { return Observations.Length; } }

        /// <summary>
        /// Gets the earliest timestamp of all the observations in the set.
        /// If the set is empty returns DateTime.UtcNow.
        /// </summary>
        public DateTime EarliestTimestamp
        {
            get
            {
                // An empty set reports the current UTC time, so two calls on one empty set can
                // return different values.
                if (Observations.Count() != 0)
                {
                    return Observations.First().Timestamp;
                }
                else
                {
                    return DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Gets the latest timestamp of all the observations in the set.
        /// If the set is empty returns DateTime.UtcNow.
        /// </summary>
        public DateTime LatestTimestamp
        {
            get
            {
                if (Observations.Count() != 0)
                {
                    return Observations.Last().Timestamp;
                }
                else
                {
                    return DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Equality needs the same source and the same observations in timestamp order, compared
        /// with each observation's own Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ObservationSet;
            return other != null
                && Source.Equals(other.Source)
                && Observations.SequenceEqual(other.Observations);
        }

        public override int GetHashCode()
        {
            // Unchecked arithmetic lets the running hash wrap on overflow, which is harmless for a
            // hash code.
            var hash = 37;
            hash = (hash * 379) + Source.GetHashCode();
            for (var i = 0; i < NumObservations; ++i)
            {
                hash = (hash * 379) + Observations[i].GetHashCode();
            }
            return hash;
        }
    }
}
