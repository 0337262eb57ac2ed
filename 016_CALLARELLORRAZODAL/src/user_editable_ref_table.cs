/*
 * Names a reference table and gives the names of its key column and value column as strings.
 * user_editable_ref_mapping starts as an empty set for that table's mappings.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class user_editable_ref_table
    {
        public user_editable_ref_table()
        {
            this.user_editable_ref_mapping = new HashSet<user_editable_ref_mapping>();
        }
    
        public string ref_table_name { get; set; }
        public string table_pk_column_name { get; set; }
        public string table_value_column_name { get; set; }
    
        public virtual ICollection<user_editable_ref_mapping> user_editable_ref_mapping { get; set; }
    }
}
