/*
 * Holds one vessel's record. It stores identifying codes and registry numbers, hull measures, ids
 * and submit dates for photo and schematic files, a block of samos-prefixed reporting and contact
 * fields, and navigations to related rows. The constructor gives every collection navigation an
 * empty HashSet, so a new ship can be enumerated or added to without a null check. The
 * single-object navigations start null. Scalar id columns sit beside the navigations they pair
 * with, such as home_port_id and port, but nothing in this class keeps a scalar and its navigation
 * in step.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class ship
    {
        /// <summary>
        /// Assigning the sets here makes each collection on a fresh ship report Count 0 rather than
        /// throw on null. A caller can still put null back through a setter.
        /// </summary>
        public ship()
        {
            this.calculation_template = new HashSet<calculation_template>();
            this.configuration_xml_release = new HashSet<configuration_xml_release>();
            this.device_image = new HashSet<device_image>();
            this.instrument_mast_photo = new HashSet<instrument_mast_photo>();
            this.message_definition = new HashSet<message_definition>();
            this.quality_data_field_def = new HashSet<quality_data_field_def>();
            this.sensor_interface = new HashSet<sensor_interface>();
            this.ship_code_alias = new HashSet<ship_code_alias>();
            this.trigger_action = new HashSet<trigger_action>();
            this.data_field_definition = new HashSet<data_field_definition>();
            this.gis_trigger_def = new HashSet<gis_trigger_def>();
            this.quality_definition = new HashSet<quality_definition>();
            this.template = new HashSet<template>();
            this.cruise_activity = new HashSet<cruise_activity>();
            this.physical_device = new HashSet<physical_device>();
        }
    
        /// <summary>
        /// Integer key of the ship. ship_code_alias, template and trigger_action rows refer back to
        /// it through their own ship_id.
        /// </summary>
        public int ship_id { get; set; }
        /// <summary>
        /// Primary code for the ship. Further codes are kept as ship_code_alias rows that carry
        /// this ship's ship_id.
        /// </summary>
        public string ship_code { get; set; }
        public string ship_name { get; set; }
        public Nullable<int> moc_id { get; set; }
        public Nullable<System.DateTime> decommissioned_date { get; set; }
        /// <summary>
        /// Not nullable, so every ship carries a status id; it is 0 on a new instance until
        /// assigned.
        /// </summary>
        public int working_configuration_status_id { get; set; }
        /// <summary>
        /// This Guid and the timestamp below are separate nullable values, so either can be null
        /// while the other is set.
        /// </summary>
        public Nullable<System.Guid> updated_xml_release_id { get; set; }
        public Nullable<System.DateTime> updated_release_timestamp { get; set; }
        public string call_sign { get; set; }
        public Nullable<int> imo_number { get; set; }
        /// <summary>
        /// Holds the same kind of string key as vessel_type.vessel_type_code. The vessel_type
        /// navigation here and vessel_type.ship are the two ends of that link.
        /// </summary>
        public string vessel_type_code { get; set; }
        public Nullable<int> home_port_id { get; set; }
        public string web_site_url { get; set; }
        /// <summary>
        /// Hull measures are nullable doubles with no unit recorded in this class. Null means not
        /// given, which is not the same as 0.
        /// </summary>
        public Nullable<double> length_overall { get; set; }
        public Nullable<double> beam { get; set; }
        public Nullable<double> freeboard { get; set; }
        public Nullable<double> draft { get; set; }
        public Nullable<double> cargo_height { get; set; }
        /// <summary>
        /// Each file id pairs with the submit date below it. Five pairs cover the side-view photo
        /// and the top, side, bow and stern schematics.
        /// </summary>
        public Nullable<System.Guid> side_view_photo_file_id { get; set; }
        public Nullable<System.DateTime> side_view_photo_submit_date { get; set; }
        public Nullable<System.Guid> schematic_top_view_file_id { get; set; }
        public Nullable<System.DateTime> schematic_top_view_submit_date { get; set; }
        public Nullable<System.Guid> schematic_side_view_file_id { get; set; }
        public Nullable<System.DateTime> schematic_side_view_submit_date { get; set; }
        public Nullable<System.Guid> schematic_bow_view_file_id { get; set; }
        public Nullable<System.DateTime> schematic_bow_view_submit_date { get; set; }
        public Nullable<System.Guid> schematic_stern_view_file_id { get; set; }
        public Nullable<System.DateTime> schematic_stern_view_submit_date { get; set; }
        /// <summary>
        /// Two separate country ids, one for recruiting and one for operating. They are matched by
        /// the country and country1 navigations further down.
        /// </summary>
        public Nullable<int> samos_recruiting_country_id { get; set; }
        public Nullable<int> samos_operating_country_id { get; set; }
        public Nullable<System.DateTime> samos_date_of_recruitment { get; set; }
        /// <summary>
        /// Nullable int with no unit stated here; null means no interval is stored.
        /// </summary>
        public Nullable<int> samos_data_reporting_interval { get; set; }
        /// <summary>
        /// The contact fields are plain strings with no format checks in this class, so emails and
        /// phone numbers are kept exactly as given.
        /// </summary>
        public string samos_other_data_exchanges { get; set; }
        public string samos_home_inst_name { get; set; }
        public string samos_home_inst_address { get; set; }
        public string samos_data_contact_name { get; set; }
        public string samos_data_contact_email { get; set; }
        public string samos_data_contact_phone { get; set; }
        public string samos_data_contact_fax { get; set; }
        public string samos_tech1_name { get; set; }
        public string samos_tech1_email { get; set; }
        public string samos_tech2_name { get; set; }
        public string samos_tech2_email { get; set; }
        public string samos_alt_contact1_email { get; set; }
        public string samos_alt_contact2_email { get; set; }
    
        public virtual ICollection<calculation_template> calculation_template { get; set; }
        public virtual ICollection<configuration_xml_release> configuration_xml_release { get; set; }
        /// <summary>
        /// Two navigations of the same type, one for each of the two samos country ids above.
        /// </summary>
        public virtual country country { get; set; }
        public virtual country country1 { get; set; }
        public virtual ICollection<device_image> device_image { get; set; }
        public virtual ICollection<instrument_mast_photo> instrument_mast_photo { get; set; }
        public virtual ICollection<message_definition> message_definition { get; set; }
        /// <summary>
        /// Navigation for moc_id. It is expected to be null when moc_id is null, but nothing here
        /// enforces that.
        /// </summary>
        public virtual moc_ref moc_ref { get; set; }
        public virtual ICollection<quality_data_field_def> quality_data_field_def { get; set; }
        public virtual ICollection<sensor_interface> sensor_interface { get; set; }
        public virtual ICollection<ship_code_alias> ship_code_alias { get; set; }
        public virtual ICollection<trigger_action> trigger_action { get; set; }
        public virtual vessel_type vessel_type { get; set; }
        public virtual ICollection<data_field_definition> data_field_definition { get; set; }
        public virtual ICollection<gis_trigger_def> gis_trigger_def { get; set; }
        /// <summary>
        /// Navigation for home_port_id; port keeps its own state link.
        /// </summary>
        public virtual port port { get; set; }
        public virtual ICollection<quality_definition> quality_definition { get; set; }
        public virtual ICollection<template> template { get; set; }
        public virtual ICollection<cruise_activity> cruise_activity { get; set; }
        public virtual ICollection<physical_device> physical_device { get; set; }
        /// <summary>
        /// The five callarel_file navigations match the five photo and schematic file id columns. Each
        /// one is null while its file id is null.
        /// </summary>
        public virtual callarel_file callarel_file { get; set; }
        public virtual callarel_file callarel_file1 { get; set; }
        public virtual callarel_file callarel_file2 { get; set; }
        public virtual callarel_file callarel_file3 { get; set; }
        public virtual callarel_file callarel_file4 { get; set; }
    }
}
