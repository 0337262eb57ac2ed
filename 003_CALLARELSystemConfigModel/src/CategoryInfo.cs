/*
 * Holds one category's ID, name, description, and display and system names of a referenced data
 * source.
 */
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.SystemConfigModel
{
    public class CategoryInfo
    {
        public int CategoryID { get; set; }

        public string CategoryName { get; set; }

        public string Description { get; set; }

        public string RefDataSourceDisplayName { get; set; }

        public string RefDataSourceSystemName { get; set; }
    }
}
