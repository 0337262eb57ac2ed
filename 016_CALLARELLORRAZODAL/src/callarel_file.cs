/*
 * Models a stored file by its Guid key, file name and two SHA-1 hash strings, one for the file
 * data and one for a thumbnail. It links the file to the device images, mast photos, calibrations,
 * ships, email actions and templates that refer to it. The constructor gives every collection an
 * empty HashSet, so related rows can be added at once, while the two file_data references start
 * null.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class callarel_file
    {
        public callarel_file()
        {
            this.device_image = new HashSet<device_image>();
            this.instrument_mast_photo = new HashSet<instrument_mast_photo>();
            this.physical_device_calibration = new HashSet<physical_device_calibration>();
            this.ship = new HashSet<ship>();
            // The five ship collections are kept apart, each with its own HashSet, so a ship added
            // to ship1 does not appear in the others.
            this.ship1 = new HashSet<ship>();
            this.ship2 = new HashSet<ship>();
            this.ship3 = new HashSet<ship>();
            this.ship4 = new HashSet<ship>();
            this.email_action = new HashSet<email_action>();
            this.template = new HashSet<template>();
        }
    
        public System.Guid callarel_file_id { get; set; }
        public string file_name { get; set; }
        public string file_data_sha1_hash { get; set; }
        public string thumbnail_data_sha1_hash { get; set; }
    
        public virtual ICollection<device_image> device_image { get; set; }
        /// <summary>
        /// file_data and file_data1 are two separate references of the same type; setting one
        /// leaves the other unchanged.
        /// </summary>
        public virtual file_data file_data { get; set; }
        public virtual file_data file_data1 { get; set; }
        public virtual ICollection<instrument_mast_photo> instrument_mast_photo { get; set; }
        public virtual ICollection<physical_device_calibration> physical_device_calibration { get; set; }
        public virtual ICollection<ship> ship { get; set; }
        public virtual ICollection<ship> ship1 { get; set; }
        public virtual ICollection<ship> ship2 { get; set; }
        public virtual ICollection<ship> ship3 { get; set; }
        public virtual ICollection<ship> ship4 { get; set; }
        public virtual ICollection<email_action> email_action { get; set; }
        public virtual ICollection<template> template { get; set; }
    }
}
