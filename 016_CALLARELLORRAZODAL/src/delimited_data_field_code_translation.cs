/*
 * Maps one code value in a delimited data field to its translation text, under its own Guid.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class delimited_data_field_code_translation
    {
        public System.Guid code_translation_id { get; set; }
        public System.Guid data_field_def_id { get; set; }
        public string code_value { get; set; }
        public string translation { get; set; }

        public virtual delimited_data_field_def delimited_data_field_def { get; set; }
    }
}
