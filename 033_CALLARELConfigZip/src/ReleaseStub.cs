using System;
using System.Collections;
using System.Collections.Generic;

namespace CALLAREL.ConfigZip
{
    /// <summary>
    /// Identifies a release by XML release ID and timestamp. Two stubs are equal only when both
    /// fields match.
    /// </summary>
    public class ReleaseStub
    {
        public Guid XmlReleaseID { get; set; }
        public DateTime ReleaseTimestamp { get; set; }

        /// <summary>
        /// Uses the same two fields as GetHashCode, so equal stubs always hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null or not a release stub, return false.
            if (!(obj is ReleaseStub)) return false;

            // If both are the same instance, return true.
            if (Object.ReferenceEquals(this, obj)) return true;

            // If either is null, return false.
            if (this == null || obj == null)
                return false;

            // Return true if the fields match:
            return this.XmlReleaseID == (obj as ReleaseStub).XmlReleaseID && this.ReleaseTimestamp == (obj as ReleaseStub).ReleaseTimestamp;
        }

        /// <summary>
        /// XOR of the two field hashes.
        /// </summary>
        public override int GetHashCode()
        {
            if (this == null) return 0;

            // Get hash code for the XmlReleaseID field.
            int XmlReleaseIDHash = this.XmlReleaseID.GetHashCode();

            // Get hash code for the ReleaseTimestamp field.
            int ReleaseTimestampHash = this.ReleaseTimestamp.GetHashCode();

            // Calculate the hash code for the release stub.
            return XmlReleaseIDHash ^ ReleaseTimestampHash;
        }
    }
    /// <summary>
    /// Predicate to compare two releases by their release timestamps.  If the timestamps are identical, compares by release id.
    /// </summary>
    public class ByReleaseTimestamp : IComparer<ReleaseStub>
    {
        /// <summary>
        /// For non-string values CaseInsensitiveComparer falls back to the values' own comparison,
        /// so timestamps compare chronologically and IDs by Guid ordering.
        /// </summary>
        private CaseInsensitiveComparer comp = new CaseInsensitiveComparer();

        public int Compare(ReleaseStub x, ReleaseStub y)
        {
            int dateCompare = comp.Compare(x.ReleaseTimestamp, y.ReleaseTimestamp);
            if (dateCompare != 0)
            {
                return dateCompare;
            }
            else
            {
                return comp.Compare(x.XmlReleaseID, y.XmlReleaseID);
            }
        }
    }

    /// <summary>
    /// Defers to ReleaseStub's own Equals and GetHashCode, so hash sets and LINQ set operations
    /// compare stubs by value.
    /// </summary>
    public class ReleaseStubEqualityComparer : IEqualityComparer<ReleaseStub>
    {
        public bool Equals(ReleaseStub r1, ReleaseStub r2)
        {
            return r1.Equals(r2);
        }

        public int GetHashCode(ReleaseStub r)
        {
            return r.GetHashCode();
        }
    }
}
