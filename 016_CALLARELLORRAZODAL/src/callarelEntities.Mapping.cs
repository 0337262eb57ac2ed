/*
 * Configures the Code First model of callarelEntities, which EF builds once per context type on
 * first use. Convention changes come first: singular table names, no cascade deletes, a key from
 * any property named <type>_id, and 20-digit integer decimals, with each type's own decimal _id
 * generated by the database. Explicit Entity calls then add the keys, subtype tables, foreign
 * keys, paired navigations, self references and join tables that the conventions miss. Being
 * fluent configuration, these calls take precedence over the lightweight conventions where both
 * apply.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity;
    using System.Data.Entity.ModelConfiguration.Conventions;

    /// <summary>
    /// The mapping the EDMX held: tables are named like their classes (unit is table units), keys are
    /// &lt;table&gt;_id unless listed here, and relations that EF cannot find by name are spelled out.
    /// </summary>
    public partial class callarelEntities
    {
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this, EF would expect pluralized table names; with it off, unit needs its
            // ToTable("units") call below.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // The schema's foreign keys do not cascade: code deletes dependent rows itself
            modelBuilder.Conventions.Remove<OneToManyCascadeDeleteConvention>();
            modelBuilder.Conventions.Remove<ManyToManyCascadeDeleteConvention>();
            // Runs for every type in the model. For ship, it looks for a property named ship_id
            // and makes that the key.
            modelBuilder.Types().Configure(t =>
            {
                var key = t.ClrType.GetProperty(t.ClrType.Name + "_id");
                // When no such property exists, nothing is set here, and the key must come from an
                // explicit HasKey below or from EF's Id convention.
                if (key != null) t.HasKey(key);
            });
            // decimal keys are BIGINT UNSIGNED AUTO_INCREMENT columns
            modelBuilder.Properties<decimal>().Configure(p => p.HasPrecision(20, 0));
            // The precision line above makes every decimal property, key or not, a whole number of
            // up to 20 digits. This filter then marks as identity only a type's own key name: on
            // ship, only a decimal ship_id would qualify, and decimal columns named after other
            // types stay values that EF sends.
            modelBuilder.Properties<decimal>().Where(p => p.Name == p.DeclaringType.Name + "_id")
                .Configure(p => p.HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity));
            // Ignored types get no table mapping, so they cannot be queried through this context.
            modelBuilder.Ignore<geographic_point>();
            modelBuilder.Ignore<configuration_publish_status>();
            // no set and no navigation reaches it
            modelBuilder.Entity<time_server_acq_offset>();

            // Natural and application-assigned keys
            modelBuilder.Entity<app_settings>().HasKey(e => e.setting_key);
            // These keys are natural values that the application supplies. For string keys EF
            // never generates a value, so code must set the key before Add.
            modelBuilder.Entity<auto_detection_status>().HasKey(e => e.port_name);
            modelBuilder.Entity<file_data>().HasKey(e => e.file_data_sha1_hash);
            modelBuilder.Entity<sentence_label_start_char_ref>().HasKey(e => e.sentence_label_start_char);
            modelBuilder.Entity<ship_code_alias>().HasKey(e => e.ship_code);
            modelBuilder.Entity<state>().HasKey(e => e.state_code);
            modelBuilder.Entity<vessel_type>().HasKey(e => e.vessel_type_code);
            modelBuilder.Entity<user_editable_ref_table>().HasKey(e => e.ref_table_name);
            // An integer single-column key would be identity by EF convention. None keeps the
            // value the code sets, so a row is stored under its own baud rate.
            modelBuilder.Entity<baud_rate_ref>().HasKey(e => e.baud_rate).Property(e => e.baud_rate).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            modelBuilder.Entity<data_bits_ref>().HasKey(e => e.data_bits);
            modelBuilder.Entity<precision_ref>().HasKey(e => e.numeric_precision);
            modelBuilder.Entity<ignored_com_port>().HasKey(e => e.com_port).Property(e => e.com_port).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // Here the key is the ship's id, so there is at most one row per ship, and it must be
            // given that id rather than a generated one.
            modelBuilder.Entity<current_config_xml_invalid>().HasKey(e => e.ship_id).Property(e => e.ship_id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            modelBuilder.Entity<fsdb_sync_release_conflict>().HasKey(e => e.ship_id).Property(e => e.ship_id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // The order of members in the anonymous type fixes the composite key order, which is
            // the order DbSet.Find expects its arguments in.
            modelBuilder.Entity<user_login>().HasKey(e => new { e.user_id, e.login_provider, e.provider_key });
            modelBuilder.Entity<gis_trigger_def_action>().HasKey(e => new { e.gis_trigger_def_id, e.trigger_action_id });

            // Abbreviated key names
            modelBuilder.Entity<calculation_function>().HasKey(e => e.function_id);
            // These key names differ from <type>_id, so the convention above would not pick them
            // up and they are set here.
            modelBuilder.Entity<calculation_function_category>().HasKey(e => e.function_category_id);
            modelBuilder.Entity<calculation_function_parameter>().HasKey(e => e.function_parameter_id);
            modelBuilder.Entity<config_release_file_archive>().HasKey(e => e.archive_file_id);
            modelBuilder.Entity<configuration_xml_release>().HasKey(e => e.xml_release_id);
            modelBuilder.Entity<data_field_category>().HasKey(e => e.data_field_cat_id);
            modelBuilder.Entity<data_field_definition>().HasKey(e => e.data_field_def_id);
            modelBuilder.Entity<delimited_data_field_code_translation>().HasKey(e => e.code_translation_id);
            modelBuilder.Entity<event_data_store>().HasKey(e => e.event_id);
            modelBuilder.Entity<moc_ref>().HasKey(e => e.moc_id);
            modelBuilder.Entity<physical_device_calibration>().HasKey(e => e.device_calibration_id);
            modelBuilder.Entity<unit>().ToTable("units").HasKey(e => e.units_id);
            modelBuilder.Entity<user_editable_ref_mapping>().HasKey(e => e.ref_mapping_id);
            modelBuilder.Entity<user_claim>().HasKey(e => e.claim_id);
            // The class property is named Id while the column is user_id; EF's Id convention makes
            // that property the key.
            modelBuilder.Entity<user>().Property(e => e.Id).HasColumnName("user_id");
            // These properties are left out of the mapping, so EF neither reads nor writes them
            // for user rows.
            modelBuilder.Entity<user>().Ignore(e => e.UserName).Ignore(e => e.Email).Ignore(e => e.PasswordHash);
            modelBuilder.Entity<role>().Ignore(e => e.Name);

            // One-to-one subtype tables share their parent's key
            modelBuilder.Entity<com_interface>().HasKey(e => e.sensor_interface_id).HasRequired(e => e.sensor_interface).WithOptional(e => e.com_interface);
            modelBuilder.Entity<manual_interface>().HasKey(e => e.sensor_interface_id).HasRequired(e => e.sensor_interface).WithOptional(e => e.manual_interface);
            modelBuilder.Entity<network_interface>().HasKey(e => e.sensor_interface_id).HasRequired(e => e.sensor_interface).WithOptional(e => e.network_interface);
            modelBuilder.Entity<delimited_data_field_def>().HasKey(e => e.data_field_def_id).HasRequired(e => e.data_field_definition).WithOptional(e => e.delimited_data_field_def);
            modelBuilder.Entity<derived_data_field_def>().HasKey(e => e.data_field_def_id).HasRequired(e => e.data_field_definition).WithOptional(e => e.derived_data_field_def);
            modelBuilder.Entity<fixed_data_field_def>().HasKey(e => e.data_field_def_id).HasRequired(e => e.data_field_definition).WithOptional(e => e.fixed_data_field_def);
            modelBuilder.Entity<derived_message_def>().HasKey(e => e.message_definition_id).HasRequired(e => e.message_definition).WithOptional(e => e.derived_message_def);
            modelBuilder.Entity<nmea_message_def>().HasKey(e => e.message_definition_id).HasRequired(e => e.message_definition).WithOptional(e => e.nmea_message_def);
            modelBuilder.Entity<custom_message_action>().HasKey(e => e.trigger_action_id).HasRequired(e => e.trigger_action).WithOptional(e => e.custom_message_action);
            modelBuilder.Entity<email_action>().HasKey(e => e.trigger_action_id).HasRequired(e => e.trigger_action).WithOptional(e => e.email_action);
            modelBuilder.Entity<event_action>().HasKey(e => e.trigger_action_id).HasRequired(e => e.trigger_action).WithOptional(e => e.event_action);
            modelBuilder.Entity<logging_control_action>().HasKey(e => e.trigger_action_id).HasRequired(e => e.trigger_action).WithOptional(e => e.logging_control_action);
            modelBuilder.Entity<mark_cruise_leg_action>().HasKey(e => e.trigger_action_id).HasRequired(e => e.trigger_action).WithOptional(e => e.mark_cruise_leg_action);
            modelBuilder.Entity<rest_api_action>().HasKey(e => e.trigger_action_id).HasRequired(e => e.trigger_action).WithOptional(e => e.rest_api_action);
            modelBuilder.Entity<service_action>().HasKey(e => e.trigger_action_id).HasRequired(e => e.trigger_action).WithOptional(e => e.service_action);
            modelBuilder.Entity<time_server>().HasKey(e => e.physical_device_id).HasRequired(e => e.physical_device).WithOptional(e => e.time_server);

            // Foreign keys named otherwise than the key they point at
            modelBuilder.Entity<calculation_template>().HasOptional(e => e.ship).WithMany(e => e.calculation_template).HasForeignKey(e => e.source_ship_id);
            // Each call names its foreign key property because that name differs from the key it
            // references; for example, parameter_data_field_cat_id points at data_field_cat_id.
            modelBuilder.Entity<calculation_template_parameter>().HasOptional(e => e.data_field_category).WithMany(e => e.calculation_template_parameter).HasForeignKey(e => e.parameter_data_field_cat_id);
            modelBuilder.Entity<data_field_category>().HasOptional(e => e.units).WithMany(e => e.data_field_category).HasForeignKey(e => e.data_hub_source_units_id);
            // HasRequired makes termination_character_id non-nullable in the model, so every
            // message definition needs a termination character.
            modelBuilder.Entity<message_definition>().HasRequired(e => e.ascii_character).WithMany(e => e.message_definition).HasForeignKey(e => e.termination_character_id);
            modelBuilder.Entity<physical_device_calibration>().HasOptional(e => e.callarel_file).WithMany(e => e.physical_device_calibration).HasForeignKey(e => e.calibration_file_id);
            modelBuilder.Entity<ship>().HasOptional(e => e.port).WithMany(e => e.ship).HasForeignKey(e => e.home_port_id);
            modelBuilder.Entity<template>().HasRequired(e => e.permission).WithMany(e => e.template).HasForeignKey(e => e.other_permission_id);
            modelBuilder.Entity<template>().HasRequired(e => e.user).WithMany(e => e.template).HasForeignKey(e => e.owner_id);
            // manufacturer and model are related twice, once in each direction. Naming both
            // navigation pairs and both keys tells EF which navigation answers which.
            modelBuilder.Entity<manufacturer>().HasOptional(e => e.model).WithMany(e => e.manufacturers).HasForeignKey(e => e.other_model_id);
            modelBuilder.Entity<model>().HasRequired(e => e.manufacturer).WithMany(e => e.models).HasForeignKey(e => e.manufacturer_id);
            modelBuilder.Entity<user_claim>().HasRequired(e => e.user).WithMany(e => e.user_claim).HasForeignKey(e => e.user_id);
            modelBuilder.Entity<user_login>().HasRequired(e => e.user).WithMany(e => e.user_login).HasForeignKey(e => e.user_id);
            modelBuilder.Entity<user_role>().HasRequired(e => e.user).WithMany(e => e.user_role).HasForeignKey(e => e.user_id);
            modelBuilder.Entity<user_setting>().HasOptional(e => e.user).WithMany(e => e.user_setting).HasForeignKey(e => e.user_id);
            // The class has no foreign key property here, so MapKey names the sentence_label_id
            // column directly. The relation can only be changed through the navigation.
            modelBuilder.Entity<physical_device_type>().HasOptional(e => e.sentence_label).WithMany(e => e.physical_device_type).Map(m => m.MapKey("sentence_label_id"));

            // Numbered navigations: several relations to the same table
            modelBuilder.Entity<ship>().HasOptional(e => e.country).WithMany(e => e.ship).HasForeignKey(e => e.samos_recruiting_country_id);
            modelBuilder.Entity<ship>().HasOptional(e => e.country1).WithMany(e => e.ship1).HasForeignKey(e => e.samos_operating_country_id);
            // The five file navigations follow the same numbering, each on its own key column, so
            // a ship can point at a different file for each photo or schematic view.
            modelBuilder.Entity<ship>().HasOptional(e => e.callarel_file).WithMany(e => e.ship).HasForeignKey(e => e.side_view_photo_file_id);
            modelBuilder.Entity<ship>().HasOptional(e => e.callarel_file1).WithMany(e => e.ship1).HasForeignKey(e => e.schematic_top_view_file_id);
            modelBuilder.Entity<ship>().HasOptional(e => e.callarel_file2).WithMany(e => e.ship2).HasForeignKey(e => e.schematic_side_view_file_id);
            modelBuilder.Entity<ship>().HasOptional(e => e.callarel_file3).WithMany(e => e.ship3).HasForeignKey(e => e.schematic_bow_view_file_id);
            modelBuilder.Entity<ship>().HasOptional(e => e.callarel_file4).WithMany(e => e.ship4).HasForeignKey(e => e.schematic_stern_view_file_id);
            // file_data is keyed by its SHA-1 hash (see its HasKey above), so callarel_file rows
            // carrying the same hash share one file_data row. The thumbnail hash is optional.
            modelBuilder.Entity<callarel_file>().HasRequired(e => e.file_data).WithMany(e => e.callarel_file).HasForeignKey(e => e.file_data_sha1_hash);
            modelBuilder.Entity<callarel_file>().HasOptional(e => e.file_data1).WithMany(e => e.callarel_file1).HasForeignKey(e => e.thumbnail_data_sha1_hash);
            modelBuilder.Entity<config_release_file_archive>().HasRequired(e => e.file_data).WithMany(e => e.config_release_file_archive).HasForeignKey(e => e.archive_file_data_sha1_hash);
            modelBuilder.Entity<config_release_file_archive>().HasOptional(e => e.file_data1).WithMany(e => e.config_release_file_archive1).HasForeignKey(e => e.archive_thumbnail_data_sha1_hash);

            // Self references
            modelBuilder.Entity<country>().HasOptional(e => e.country2).WithMany(e => e.country1).HasForeignKey(e => e.sovereign_country_id);
            modelBuilder.Entity<physical_device>().HasOptional(e => e.physical_device2).WithMany(e => e.physical_device1).HasForeignKey(e => e.parent_physical_device_id);
            // Only the parent side has a navigation. netcdf_export_queue1 holds the rows whose
            // netcdf_export_queue_parent_id equals this row's key, and WithOptional() gives the
            // child no way back.
            modelBuilder.Entity<netcdf_export_queue>().HasMany(e => e.netcdf_export_queue1).WithOptional().HasForeignKey(e => e.netcdf_export_queue_parent_id);

            // Many-to-many join tables
            modelBuilder.Entity<data_field_category>().HasMany(e => e.units_type).WithMany(e => e.data_field_category)
                .Map(m => m.ToTable("data_field_category_units_type").MapLeftKey("data_field_cat_id").MapRightKey("units_type_id"));
            modelBuilder.Entity<template>().HasMany(e => e.callarel_file).WithMany(e => e.template)
                .Map(m => m.ToTable("template_callarel_file").MapLeftKey("template_id").MapRightKey("callarel_file_id"));
            modelBuilder.Entity<email_action>().HasMany(e => e.callarel_file).WithMany(e => e.email_action)
                .Map(m => m.ToTable("email_action_callarel_file").MapLeftKey("trigger_action_id").MapRightKey("callarel_file_id"));
            // This delimiter set is separate from the single termination character mapped through
            // termination_character_id above, and it has its own numbered navigations.
            modelBuilder.Entity<message_definition>().HasMany(e => e.ascii_character1).WithMany(e => e.message_definition1)
                .Map(m => m.ToTable("message_definition_delimiter").MapLeftKey("message_definition_id").MapRightKey("ascii_character_id"));
        }
    }
}
