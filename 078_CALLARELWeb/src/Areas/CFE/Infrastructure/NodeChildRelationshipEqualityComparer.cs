/*
 * Delegates equality and hashing to NodeChildRelationship's own Equals and GetHashCode, so hashed
 * collections and LINQ set operations use that type's own definition.
 */
using CALLAREL.CFEViewModels;
using System;
using System.Collections.Generic;
using System.Web;

namespace CALLAREL.Web.Areas.CFE.Infrastructure
{
    public class NodeChildRelationshipEqualityComparer : IEqualityComparer<NodeChildRelationship>
    {
        public bool Equals(NodeChildRelationship rel1, NodeChildRelationship rel2)
        {
            return rel1.Equals(rel2);
        }

        public int GetHashCode(NodeChildRelationship rel)
        {
            return rel.GetHashCode();
        }
    }
}
