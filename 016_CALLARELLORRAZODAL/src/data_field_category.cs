/*
 * Describes one data field category and gathers the rows that refer to it: template parameters and
 * results, unit types, quality field definitions and default ranges, function parameters,
 * reference data source history and data field definitions. It may also carry a data hub source
 * id, a samos_designator string and a units id for that source.
 */
using System;
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class data_field_category
    {
        public data_field_category()
        {
            this.calculation_template_parameter = new HashSet<calculation_template_parameter>();
            this.calculation_template_result = new HashSet<calculation_template_result>();
            // Every collection starts as an empty set, so a new category can be given related rows
            // without null checks.
            this.units_type = new HashSet<units_type>();
            this.quality_data_field_def = new HashSet<quality_data_field_def>();
            this.quality_default_range = new HashSet<quality_default_range>();
            this.calculation_function_parameter = new HashSet<calculation_function_parameter>();
            this.ref_data_source_history = new HashSet<ref_data_source_history>();
            this.data_field_definition = new HashSet<data_field_definition>();
        }

        public int data_field_cat_id { get; set; }
        public string data_field_cat_name { get; set; }
        public string data_field_cat_desc { get; set; }
        public Nullable<System.Guid> data_hub_source_id { get; set; }
        public string samos_designator { get; set; }
        /// <summary>
        /// data_hub_source_id and data_hub_source_units_id are both nullable, so a category may
        /// have no data hub source.
        /// </summary>
        public Nullable<int> data_hub_source_units_id { get; set; }

        public virtual ICollection<calculation_template_parameter> calculation_template_parameter { get; set; }
        public virtual ICollection<calculation_template_result> calculation_template_result { get; set; }
        public virtual ICollection<units_type> units_type { get; set; }
        public virtual ICollection<quality_data_field_def> quality_data_field_def { get; set; }
        public virtual ICollection<quality_default_range> quality_default_range { get; set; }
        public virtual ICollection<calculation_function_parameter> calculation_function_parameter { get; set; }
        public virtual ICollection<ref_data_source_history> ref_data_source_history { get; set; }
        public virtual ICollection<data_field_definition> data_field_definition { get; set; }
        public virtual unit units { get; set; }
    }
}
