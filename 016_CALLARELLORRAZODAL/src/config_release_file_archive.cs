/*
 * Records one archived file by Guid and name, with SHA-1 hash strings for its data and its
 * thumbnail.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class config_release_file_archive
    {
        public System.Guid archive_file_id { get; set; }
        public string archive_file_name { get; set; }
        public string archive_file_data_sha1_hash { get; set; }
        public string archive_thumbnail_data_sha1_hash { get; set; }

        /// <summary>
        /// file_data and file_data1 are two separate links to the same type.
        /// </summary>
        public virtual file_data file_data { get; set; }
        public virtual file_data file_data1 { get; set; }
    }
}
