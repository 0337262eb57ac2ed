namespace CALLAREL.CFEViewModels
{
    using System;
    using CALLAREL.CFEModel.Interfaces;
    using CALLAREL.CFEModel.Models;

    /// <summary>Provides definition of a navagation hierarchy existing between two nodes.</summary>
    public class NodeChildRelationship : IDisplayOrderedObject
    {
        /// <summary>Initializes a new instance of the <see cref="NodeChildRelationship" /> class.</summary>
        /// <param name="childNodeID">The ID of the child Node.</param>
        /// <param name="type">How is this child nested?.</param>
        /// <param name="displayOrder">Display order / precedence value.</param>
        /// <param name="relationshipName">Display name.</param>
        public NodeChildRelationship(Guid childNodeID, NodeChildRelationshipType type, short displayOrder, string relationshipName = null)
        {
            this.ChildNodeID = childNodeID;
            this.Type = type;
            this.DisplayOrder = displayOrder;
            this.RelationshipName = relationshipName;
        }

        /// <summary>Gets the ID of the child Node.</summary>
        public Guid ChildNodeID { get; private set; }

        /// <summary>Gets how is this child nested?.</summary>
        public NodeChildRelationshipType Type { get; private set; }

        /// <summary>Gets or sets the display order / precedence value.</summary>
        public short DisplayOrder { get; set; }

        /// <summary>Gets or sets the display name.</summary>
        public string RelationshipName { get; set; }

        /// <summary>Object equals overload orverriden to handle equality for List.Contains.</summary>
        /// <param name="obj">Another <see cref="NodeChildRelationship" /> .</param>
        /// <returns>A value indicating whether this instance is equal to the specified object</returns>
        public override bool Equals(object obj)
        {
            // Equality uses child ID, type and relationship name; DisplayOrder is left out, so two
            // links that differ only in order are treated as duplicates by List.Contains.
            if (!(obj is NodeChildRelationship)) return false;
            else if (this == obj) return true;
            else if (this == null || obj == null) return false;
            else
                return
                    (this.ChildNodeID == (obj as NodeChildRelationship).ChildNodeID) &&
                    (this.Type == (obj as NodeChildRelationship).Type) &&
                    (this.RelationshipName == (obj as NodeChildRelationship).RelationshipName);
        }

        /// <summary>GetHasCode overridded to support Equals overload.</summary>
        /// <returns>Bitwise concatination of hashcodes for 3 fields used to identify this object.</returns>
        public override int GetHashCode()
        {
            // Inside an instance method this is never null, so this line never returns 0.
            if (this == null) return 0;

            int a = this.ChildNodeID.GetHashCode();
            int b = this.Type.GetHashCode();
            int c = (this.RelationshipName == null) ? 0 : this.RelationshipName.GetHashCode();

            // The three hashes are combined with XOR, matching the fields Equals compares; a null
            // name adds 0.
            return a ^ b ^ c;
        }
    }
}
