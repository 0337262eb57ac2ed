/*
 * Stores file contents as a byte array together with their size and a hash string. It keeps
 * separate sets of release archive rows and callarel_file rows that refer to it.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class file_data
    {
        public file_data()
        {
            this.config_release_file_archive = new HashSet<config_release_file_archive>();
            // A second, independent set of the same element type, so one row can be linked through
            // two different relationships.
            this.config_release_file_archive1 = new HashSet<config_release_file_archive>();
            this.callarel_file = new HashSet<callarel_file>();
            this.callarel_file1 = new HashSet<callarel_file>();
        }
    
        public string file_data_sha1_hash { get; set; }
        public byte[] binary_data { get; set; }
        /// <summary>
        /// An int, so the largest size it can hold is 2,147,483,647.
        /// </summary>
        public int file_size { get; set; }
    
        public virtual ICollection<config_release_file_archive> config_release_file_archive { get; set; }
        public virtual ICollection<config_release_file_archive> config_release_file_archive1 { get; set; }
        public virtual ICollection<callarel_file> callarel_file { get; set; }
        public virtual ICollection<callarel_file> callarel_file1 { get; set; }
    }
}
