/*
 * Gives the program an Entity Framework 6 context over the MySQL callarel database. The static
 * constructor turns off schema initialization once for all instances. Each instance builds its own
 * MySqlConnection from the configured connection string. The DbSet properties expose one
 * queryable, change-tracked set per entity type. A caller creates a context, queries or changes
 * its sets, calls SaveChanges and disposes it, which also closes the connection the context owns.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Configuration;
    using System.Data.Entity;
    using System.Data.Entity.Core.EntityClient;
    using MySql.Data.MySqlClient;

    /// <summary>
    /// The database-first context over schema callarel (db/callarel.sql). The connection string
    /// "callarelEntities" keeps its EDMX form because other code cuts it apart by hand; only its
    /// provider part is used to open the MySQL connection. The mapping is in
    /// callarelEntities.Mapping.cs and the stored procedure imports in callarelEntities.Functions.cs.
    /// </summary>
    [DbConfigurationType(typeof(MySql.Data.EntityFramework.MySqlEFConfiguration))]
    public partial class callarelEntities : DbContext
    {
        /// <summary>
        /// Runs once, before the first context is built or any static member is touched, so the
        /// initializer setting below covers every instance.
        /// </summary>
        static callarelEntities()
        {
            // Passing null removes EF's default initializer, which would otherwise try to create
            // the database when it is missing. With null, EF never creates, seeds or checks the
            // schema, so the tables must already exist and match the mapping, or the first query
            // against a missing one fails.
            Database.SetInitializer<callarelEntities>(null);
        }

        /// <summary>
        /// The configured string is in entity form, with metadata, provider and an inner provider
        /// connection string. EntityConnectionStringBuilder parses it, and ProviderConnectionString
        /// returns only the inner MySQL part that MySqlConnection accepts. A missing
        /// "callarelEntities" entry makes the indexer return null, so the constructor throws
        /// NullReferenceException before any connection exists. Because a DbConnection is passed,
        /// the metadata part plays no role in building the model. The true argument hands the
        /// connection to the context, so disposing the context disposes it. Each new context gets
        /// its own connection.
        /// </summary>
        public callarelEntities()
            : base(new MySqlConnection(new EntityConnectionStringBuilder(
                ConfigurationManager.ConnectionStrings["callarelEntities"].ConnectionString).ProviderConnectionString), true)
        {
        }

        /// <summary>
        /// DbContext assigns a DbSet to each of these public get/set properties while the context
        /// is constructed, so none of them is null on a new instance. They are virtual so a test
        /// double can override them.
        /// </summary>
        public virtual DbSet<app_configuration> app_configuration { get; set; }
        public virtual DbSet<app_error_log> app_error_log { get; set; }
        public virtual DbSet<app_log> app_log { get; set; }
        public virtual DbSet<app_settings> app_settings { get; set; }
        public virtual DbSet<ascii_character> ascii_character { get; set; }
        public virtual DbSet<auto_detection_status> auto_detection_status { get; set; }
        public virtual DbSet<average_type> average_type { get; set; }
        public virtual DbSet<baud_rate_ref> baud_rate_ref { get; set; }
        public virtual DbSet<calculation_function> calculation_function { get; set; }
        public virtual DbSet<calculation_function_argument> calculation_function_argument { get; set; }
        public virtual DbSet<calculation_function_category> calculation_function_category { get; set; }
        public virtual DbSet<calculation_function_parameter> calculation_function_parameter { get; set; }
        public virtual DbSet<calculation_parameter> calculation_parameter { get; set; }
        public virtual DbSet<callarel_file> callarel_file { get; set; }
        public virtual DbSet<com_interface> com_interface { get; set; }
        public virtual DbSet<config_model_template> config_model_template { get; set; }
        public virtual DbSet<config_model_template_type> config_model_template_type { get; set; }
        public virtual DbSet<config_release_file_archive> config_release_file_archive { get; set; }
        public virtual DbSet<config_xml_schema_def> config_xml_schema_def { get; set; }
        public virtual DbSet<configuration_xml_release> configuration_xml_release { get; set; }
        public virtual DbSet<country> country { get; set; }
        public virtual DbSet<cruise_activity> cruise_activity { get; set; }
        public virtual DbSet<cruise_activity_type> cruise_activity_type { get; set; }
        public virtual DbSet<current_config_xml_invalid> current_config_xml_invalid { get; set; }
        public virtual DbSet<custom_message_action> custom_message_action { get; set; }
        public virtual DbSet<data_bits_ref> data_bits_ref { get; set; }
        public virtual DbSet<data_error_type> data_error_type { get; set; }
        public virtual DbSet<data_field_category> data_field_category { get; set; }
        public virtual DbSet<data_field_definition> data_field_definition { get; set; }
        public virtual DbSet<data_field_type> data_field_type { get; set; }
        /// <summary>
        /// Add, Remove and property changes on entities from any of these sets reach the database
        /// only when SaveChanges runs. SaveChanges writes all of this context's pending changes in
        /// one transaction, so a failure leaves none of them applied.
        /// </summary>
        public virtual DbSet<data_operation> data_operation { get; set; }
        public virtual DbSet<data_state> data_state { get; set; }
        public virtual DbSet<datetime_value_format> datetime_value_format { get; set; }
        public virtual DbSet<delimited_data_field_def> delimited_data_field_def { get; set; }
        public virtual DbSet<derived_data_field_def> derived_data_field_def { get; set; }
        public virtual DbSet<derived_message_def> derived_message_def { get; set; }
        public virtual DbSet<detected_message> detected_message { get; set; }
        public virtual DbSet<device_image> device_image { get; set; }
        public virtual DbSet<device_installation> device_installation { get; set; }
        public virtual DbSet<email_action> email_action { get; set; }
        public virtual DbSet<event_action> event_action { get; set; }
        public virtual DbSet<event_data_store> event_data_store { get; set; }
        public virtual DbSet<event_diagnostics_log> event_diagnostics_log { get; set; }
        public virtual DbSet<event_global_metadata_datatype> event_global_metadata_datatype { get; set; }
        public virtual DbSet<event_global_metadata_item> event_global_metadata_item { get; set; }
        public virtual DbSet<event_global_metadata_value> event_global_metadata_value { get; set; }
        public virtual DbSet<event_metaitem_summary_source> event_metaitem_summary_source { get; set; }
        public virtual DbSet<event_metaitem_value> event_metaitem_value { get; set; }
        public virtual DbSet<event_output_value> event_output_value { get; set; }
        public virtual DbSet<event_trigger_record> event_trigger_record { get; set; }
        public virtual DbSet<faulted_message_definition> faulted_message_definition { get; set; }
        public virtual DbSet<file_data> file_data { get; set; }
        public virtual DbSet<fixed_data_field_def> fixed_data_field_def { get; set; }
        public virtual DbSet<flow_control> flow_control { get; set; }
        public virtual DbSet<fsdb_sync_release_conflict> fsdb_sync_release_conflict { get; set; }
        public virtual DbSet<gis_trigger_def> gis_trigger_def { get; set; }
        public virtual DbSet<gis_trigger_def_action> gis_trigger_def_action { get; set; }
        public virtual DbSet<gis_trigger_direction> gis_trigger_direction { get; set; }
        public virtual DbSet<gis_trigger_type> gis_trigger_type { get; set; }
        public virtual DbSet<ignore_port_reason> ignore_port_reason { get; set; }
        public virtual DbSet<ignored_com_port> ignored_com_port { get; set; }
        public virtual DbSet<instrument_mast_photo> instrument_mast_photo { get; set; }
        public virtual DbSet<latitude_format> latitude_format { get; set; }
        /// <summary>
        /// Here the property name is plural while the entity type is singular, so queries go
        /// through context.locations. The same holds for manufacturers, models, parities,
        /// permissions, roles, units and users.
        /// </summary>
        public virtual DbSet<location> locations { get; set; }
        public virtual DbSet<logging_control_action> logging_control_action { get; set; }
        public virtual DbSet<longitude_format> longitude_format { get; set; }
        public virtual DbSet<manual_interface> manual_interface { get; set; }
        public virtual DbSet<manufacturer> manufacturers { get; set; }
        public virtual DbSet<mark_cruise_leg_action> mark_cruise_leg_action { get; set; }
        public virtual DbSet<math_function> math_function { get; set; }
        public virtual DbSet<math_function_parameter> math_function_parameter { get; set; }
        public virtual DbSet<mathematic_operator> mathematic_operator { get; set; }
        public virtual DbSet<meas_ref_system> meas_ref_system { get; set; }
        public virtual DbSet<message> message { get; set; }
        public virtual DbSet<message_definition> message_definition { get; set; }
        public virtual DbSet<message_type> message_type { get; set; }
        public virtual DbSet<moc_ref> moc_ref { get; set; }
        /// <summary>
        /// Set&lt;model&gt;() on the same context works on the same entities as this property, so
        /// code can reach the set either way.
        /// </summary>
        public virtual DbSet<model> models { get; set; }
        public virtual DbSet<ms_time_zone> ms_time_zone { get; set; }
        public virtual DbSet<netcdf_export_queue> netcdf_export_queue { get; set; }
        public virtual DbSet<netcdf_export_status> netcdf_export_status { get; set; }
        public virtual DbSet<netcdf_export_type> netcdf_export_type { get; set; }
        public virtual DbSet<network_interface> network_interface { get; set; }
        public virtual DbSet<network_protocol> network_protocol { get; set; }
        public virtual DbSet<nmea_message_def> nmea_message_def { get; set; }
        public virtual DbSet<parity> parities { get; set; }
        public virtual DbSet<permission> permissions { get; set; }
        public virtual DbSet<physical_device> physical_device { get; set; }
        public virtual DbSet<physical_device_type> physical_device_type { get; set; }
        public virtual DbSet<port> port { get; set; }
        public virtual DbSet<precision_ref> precision_ref { get; set; }
        public virtual DbSet<press_adjusted_to_sea_level> press_adjusted_to_sea_level { get; set; }
        public virtual DbSet<quality_alert> quality_alert { get; set; }
        public virtual DbSet<quality_alert_type> quality_alert_type { get; set; }
        public virtual DbSet<quality_data_field_def> quality_data_field_def { get; set; }
        public virtual DbSet<quality_default_range> quality_default_range { get; set; }
        public virtual DbSet<quality_definition> quality_definition { get; set; }
        public virtual DbSet<quality_definition_data_field> quality_definition_data_field { get; set; }
        public virtual DbSet<quality_function> quality_function { get; set; }
        public virtual DbSet<quality_function_argument> quality_function_argument { get; set; }
        /// <summary>
        /// A context and its sets must not be used from several threads at once, because EF6
        /// contexts are not thread-safe. Each worker should create and dispose its own instance.
        /// </summary>
        public virtual DbSet<quality_function_parameter> quality_function_parameter { get; set; }
        public virtual DbSet<quality_input_category> quality_input_category { get; set; }
        public virtual DbSet<quality_log> quality_log { get; set; }
        public virtual DbSet<quality_parameter> quality_parameter { get; set; }
        public virtual DbSet<quality_severity> quality_severity { get; set; }
        public virtual DbSet<radiometer_direction> radiometer_direction { get; set; }
        public virtual DbSet<ref_data_source_history> ref_data_source_history { get; set; }
        public virtual DbSet<ref_data_source_setting_reason> ref_data_source_setting_reason { get; set; }
        public virtual DbSet<reference_template> reference_template { get; set; }
        public virtual DbSet<rest_api_action> rest_api_action { get; set; }
        public virtual DbSet<role> roles { get; set; }
        public virtual DbSet<sensor_interface> sensor_interface { get; set; }
        public virtual DbSet<sensor_interface_type> sensor_interface_type { get; set; }
        public virtual DbSet<sentence_label> sentence_label { get; set; }
        public virtual DbSet<sentence_label_start_char_ref> sentence_label_start_char_ref { get; set; }
        public virtual DbSet<sentence_label_talker> sentence_label_talker { get; set; }
        public virtual DbSet<sentence_label_type> sentence_label_type { get; set; }
        public virtual DbSet<service_action> service_action { get; set; }
        /// <summary>
        /// Find on a set first looks among entities this context already tracks and queries the
        /// database only when the key is not there. Repeated lookups of one key within a single
        /// context therefore hit the database once.
        /// </summary>
        public virtual DbSet<ship> ship { get; set; }
        public virtual DbSet<ship_code_alias> ship_code_alias { get; set; }
        public virtual DbSet<stop_bits> stop_bits { get; set; }
        public virtual DbSet<template> template { get; set; }
        public virtual DbSet<template_type> template_type { get; set; }
        public virtual DbSet<time_server> time_server { get; set; }
        public virtual DbSet<time_server_protocol> time_server_protocol { get; set; }
        public virtual DbSet<time_value_format> time_value_format { get; set; }
        public virtual DbSet<trigger_action_type> trigger_action_type { get; set; }
        public virtual DbSet<unit> units { get; set; }
        public virtual DbSet<units_type> units_type { get; set; }
        public virtual DbSet<user> users { get; set; }
        public virtual DbSet<user_claim> user_claim { get; set; }
        public virtual DbSet<user_geographic_point> user_geographic_point { get; set; }
        public virtual DbSet<user_login> user_login { get; set; }
        public virtual DbSet<user_role> user_role { get; set; }
        public virtual DbSet<user_setting> user_setting { get; set; }
        public virtual DbSet<vessel_type> vessel_type { get; set; }
        /// <summary>
        /// Adding a DbSet property both puts its entity type in the model and makes it queryable by
        /// name. Because schema initialization is off, the matching table must already exist.
        /// </summary>
        public virtual DbSet<wind_dir_convention> wind_dir_convention { get; set; }
    }
}
