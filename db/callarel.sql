-- CALLAREL database: tables, stored procedures and reference rows.
-- Apply as root through the local socket: mysql -uroot < db/callarel.sql
-- It drops and recreates database callarel, so running it again starts from a clean database.
-- Tables and columns follow the entity classes of 016 (CALLAREL.LORRAZO.DAL) as callarelEntities
-- maps them: Guid -> CHAR(36), decimal keys -> BIGINT UNSIGNED, bool -> TINYINT(1).

DROP DATABASE IF EXISTS callarel;
CREATE DATABASE callarel CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
USE callarel;

CREATE TABLE `app_configuration` (
  `app_configuration_id` INT NOT NULL AUTO_INCREMENT,
  `configuration_timestamp` DATETIME(6) NOT NULL,
  `database_version` VARCHAR(255),
  `configuration_comments` VARCHAR(255),
  PRIMARY KEY (`app_configuration_id`)
);

CREATE TABLE `app_error_log` (
  `app_error_log_id` INT NOT NULL AUTO_INCREMENT,
  `timestamp` DATETIME(6) NOT NULL,
  `ship_id` INT NOT NULL,
  `user_name` VARCHAR(256),
  `machine_name` VARCHAR(255),
  `origin` VARCHAR(255),
  `log_level` VARCHAR(255),
  `message` LONGTEXT,
  `exception` LONGTEXT,
  `stack_trace` LONGTEXT,
  `source_app` VARCHAR(255),
  PRIMARY KEY (`app_error_log_id`)
);

CREATE TABLE `app_log` (
  `app_log_id` INT NOT NULL AUTO_INCREMENT,
  `timestamp` DATETIME(6) NOT NULL,
  `ship_id` INT NOT NULL,
  `user_name` VARCHAR(256),
  `machine_name` VARCHAR(255),
  `origin` VARCHAR(255),
  `log_level` VARCHAR(255),
  `message` LONGTEXT,
  `exception` LONGTEXT,
  `stack_trace` LONGTEXT,
  `source_app` VARCHAR(255),
  PRIMARY KEY (`app_log_id`)
);

CREATE TABLE `app_settings` (
  `setting_key` VARCHAR(128) NOT NULL,
  `setting_value` LONGTEXT,
  PRIMARY KEY (`setting_key`)
);

CREATE TABLE `ascii_character` (
  `ascii_character_id` INT NOT NULL AUTO_INCREMENT,
  `character_name` VARCHAR(255),
  `char_ascii_code` SMALLINT NOT NULL,
  PRIMARY KEY (`ascii_character_id`)
);

CREATE TABLE `auto_detection_status` (
  `port_name` VARCHAR(64) NOT NULL,
  `is_detecting` TINYINT(1) NOT NULL,
  `status_details` LONGTEXT,
  `detection_complete` DATETIME(6),
  `detection_complete_reason` VARCHAR(255),
  PRIMARY KEY (`port_name`)
);

CREATE TABLE `average_type` (
  `average_type_id` INT NOT NULL AUTO_INCREMENT,
  `average_type_name` VARCHAR(255),
  `average_type_desc` VARCHAR(255),
  PRIMARY KEY (`average_type_id`)
);

CREATE TABLE `baud_rate_ref` (
  `baud_rate` INT NOT NULL,
  `priority` SMALLINT NOT NULL,
  PRIMARY KEY (`baud_rate`)
);

CREATE TABLE `calculation_function` (
  `function_id` INT NOT NULL AUTO_INCREMENT,
  `function_category_id` INT NOT NULL,
  `function_name` VARCHAR(255),
  `description` VARCHAR(2000),
  `display_name` VARCHAR(64),
  PRIMARY KEY (`function_id`)
);

CREATE TABLE `calculation_function_argument` (
  `calculation_function_argument_id` CHAR(36) NOT NULL,
  `message_definition_id` CHAR(36) NOT NULL,
  `function_parameter_id` INT NOT NULL,
  `argument_value` LONGTEXT,
  `units_id` INT NOT NULL,
  PRIMARY KEY (`calculation_function_argument_id`)
);

CREATE TABLE `calculation_function_category` (
  `function_category_id` INT NOT NULL AUTO_INCREMENT,
  `function_category_name` VARCHAR(255),
  `function_category_desc` VARCHAR(255),
  PRIMARY KEY (`function_category_id`)
);

CREATE TABLE `calculation_function_parameter` (
  `function_parameter_id` INT NOT NULL AUTO_INCREMENT,
  `function_id` INT NOT NULL,
  `parameter_name` VARCHAR(255),
  `parameter_position` SMALLINT NOT NULL,
  `units_type_id` INT NOT NULL,
  `description` VARCHAR(2000),
  `is_series` TINYINT(1) NOT NULL,
  `is_datafield` TINYINT(1) NOT NULL,
  `display_name` VARCHAR(64),
  `data_field_cat_id` INT,
  PRIMARY KEY (`function_parameter_id`)
);

CREATE TABLE `calculation_parameter` (
  `calculation_parameter_id` CHAR(36) NOT NULL,
  `message_definition_id` CHAR(36) NOT NULL,
  `data_field_def_id` CHAR(36) NOT NULL,
  `function_parameter_id` INT,
  `parameter_name` VARCHAR(255),
  `parameter_data_field_position` SMALLINT NOT NULL,
  `is_series` TINYINT(1) NOT NULL,
  `is_compute_on_update` TINYINT(1) NOT NULL,
  `display_order` SMALLINT NOT NULL,
  PRIMARY KEY (`calculation_parameter_id`)
);

CREATE TABLE `calculation_template` (
  `calculation_template_id` CHAR(36) NOT NULL,
  `message_type_id` INT NOT NULL,
  `expression_template` LONGTEXT,
  `is_baseline_template` TINYINT(1) NOT NULL,
  `source_ship_id` INT,
  PRIMARY KEY (`calculation_template_id`)
);

CREATE TABLE `calculation_template_parameter` (
  `calculation_template_parameter_id` CHAR(36) NOT NULL,
  `calculation_template_id` CHAR(36) NOT NULL,
  `parameter_data_field_cat_id` INT,
  `parameter_name` VARCHAR(255),
  `parameter_data_field_position` INT NOT NULL,
  `is_series` TINYINT(1) NOT NULL,
  `is_compute_on_update` TINYINT(1) NOT NULL,
  PRIMARY KEY (`calculation_template_parameter_id`)
);

CREATE TABLE `calculation_template_result` (
  `calculation_template_result_id` INT NOT NULL AUTO_INCREMENT,
  `calculation_template_id` CHAR(36),
  `data_field_cat_id` INT,
  `calc_result_name` VARCHAR(64),
  `calc_result_data_field_position` INT NOT NULL,
  `display_order` SMALLINT NOT NULL,
  PRIMARY KEY (`calculation_template_result_id`)
);

CREATE TABLE `callarel_file` (
  `callarel_file_id` CHAR(36) NOT NULL,
  `file_name` VARCHAR(260),
  `file_data_sha1_hash` VARCHAR(40) NOT NULL,
  `thumbnail_data_sha1_hash` VARCHAR(40),
  PRIMARY KEY (`callarel_file_id`)
);

CREATE TABLE `com_interface` (
  `sensor_interface_id` CHAR(36) NOT NULL,
  `parity_id` INT NOT NULL,
  `stop_bits_id` INT NOT NULL,
  `com_port` INT NOT NULL,
  `baud_rate` INT NOT NULL,
  `data_bits` TINYINT UNSIGNED NOT NULL,
  `flow_control_id` INT NOT NULL,
  `polling_rate` INT,
  PRIMARY KEY (`sensor_interface_id`)
);

CREATE TABLE `config_model_template` (
  `config_model_template_id` INT NOT NULL AUTO_INCREMENT,
  `config_model_template_type_id` INT NOT NULL,
  `template_name` VARCHAR(255),
  `template_desc` LONGTEXT,
  `template_xml` LONGTEXT,
  `sentence_label_type_id` INT,
  `sentence_label_id` INT,
  PRIMARY KEY (`config_model_template_id`)
);

CREATE TABLE `config_model_template_type` (
  `config_model_template_type_id` INT NOT NULL AUTO_INCREMENT,
  `config_model_template_type_name` VARCHAR(255),
  `config_model_template_type_desc` VARCHAR(255),
  PRIMARY KEY (`config_model_template_type_id`)
);

CREATE TABLE `config_release_file_archive` (
  `archive_file_id` CHAR(36) NOT NULL,
  `archive_file_name` VARCHAR(260),
  `archive_file_data_sha1_hash` VARCHAR(40) NOT NULL,
  `archive_thumbnail_data_sha1_hash` VARCHAR(40),
  PRIMARY KEY (`archive_file_id`)
);

CREATE TABLE `config_xml_schema_def` (
  `config_xml_schema_def_id` INT NOT NULL AUTO_INCREMENT,
  `xml_schema_definition` LONGTEXT,
  `xml_schema_version` VARCHAR(255),
  `xml_schema_description` VARCHAR(255),
  `is_current_schema_version` TINYINT(1) NOT NULL,
  PRIMARY KEY (`config_xml_schema_def_id`)
);

CREATE TABLE `configuration_xml_release` (
  `xml_release_id` CHAR(36) NOT NULL,
  `ship_id` INT NOT NULL,
  `release_timestamp` DATETIME(6) NOT NULL,
  `released_by_user` VARCHAR(255),
  `release_description` VARCHAR(1024),
  `configuration_xml` LONGTEXT,
  `acq_machine_name` VARCHAR(255),
  `release_delta_xml` LONGTEXT,
  `config_xml_schema_def_id` INT NOT NULL,
  PRIMARY KEY (`xml_release_id`)
);

CREATE TABLE `country` (
  `country_id` INT NOT NULL AUTO_INCREMENT,
  `country_name` VARCHAR(255),
  `sovereign_country_id` INT,
  `iso_alpha2_code` VARCHAR(255),
  `iso_alpha3_code` VARCHAR(255),
  `iso_numeric_code` VARCHAR(255),
  PRIMARY KEY (`country_id`)
);

CREATE TABLE `cruise_activity` (
  `cruise_activity_id` CHAR(36) NOT NULL,
  `ship_id` INT NOT NULL,
  `cruise_activity_type_id` INT NOT NULL,
  `timestamp` DATETIME(6) NOT NULL,
  `user_geographic_point_id` CHAR(36),
  `port_id` INT NOT NULL,
  PRIMARY KEY (`cruise_activity_id`)
);

CREATE TABLE `cruise_activity_type` (
  `cruise_activity_type_id` INT NOT NULL AUTO_INCREMENT,
  `cruise_activity_type_name` VARCHAR(255),
  `cruise_activity_type_desc` VARCHAR(255),
  PRIMARY KEY (`cruise_activity_type_id`)
);

CREATE TABLE `current_config_xml_invalid` (
  `ship_id` INT NOT NULL,
  `user_message_html` LONGTEXT,
  `current_xml_release_id` CHAR(36) NOT NULL,
  PRIMARY KEY (`ship_id`)
);

CREATE TABLE `custom_message_action` (
  `trigger_action_id` CHAR(36) NOT NULL,
  `is_custom_message_start` TINYINT(1) NOT NULL,
  `template_id` CHAR(36) NOT NULL,
  PRIMARY KEY (`trigger_action_id`)
);

CREATE TABLE `data_bits_ref` (
  `data_bits` TINYINT UNSIGNED NOT NULL,
  `priority` SMALLINT NOT NULL,
  PRIMARY KEY (`data_bits`)
);

CREATE TABLE `data_error_type` (
  `data_error_type_id` INT NOT NULL AUTO_INCREMENT,
  `data_error_type_name` VARCHAR(255),
  `description` VARCHAR(2000),
  PRIMARY KEY (`data_error_type_id`)
);

CREATE TABLE `data_field_category` (
  `data_field_cat_id` INT NOT NULL AUTO_INCREMENT,
  `data_field_cat_name` VARCHAR(255),
  `data_field_cat_desc` VARCHAR(255),
  `data_hub_source_id` CHAR(36),
  `samos_designator` VARCHAR(255),
  `data_hub_source_units_id` INT,
  PRIMARY KEY (`data_field_cat_id`)
);

CREATE TABLE `data_field_category_units_type` (
  `data_field_cat_id` INT NOT NULL,
  `units_type_id` INT NOT NULL,
  PRIMARY KEY (`data_field_cat_id`, `units_type_id`)
);

CREATE TABLE `data_field_definition` (
  `data_field_def_id` CHAR(36) NOT NULL,
  `data_field_type_id` INT NOT NULL,
  `message_definition_id` CHAR(36) NOT NULL,
  `ship_id` INT NOT NULL,
  `data_field_cat_id` INT NOT NULL,
  `other_data_field_category` VARCHAR(128),
  `display_name` VARCHAR(64),
  `name_suffix` VARCHAR(255),
  `units_id` INT NOT NULL,
  `other_units` VARCHAR(128),
  `is_eligible_base_data_field` TINYINT(1) NOT NULL,
  `numeric_precision` TINYINT UNSIGNED,
  `display_order` SMALLINT NOT NULL,
  `latitude_format_id` INT,
  `longitude_format_id` INT,
  `datetime_value_format_id` INT,
  `time_value_format_id` INT,
  `comment` VARCHAR(2000),
  `description` VARCHAR(2000),
  `keywords` VARCHAR(256),
  `is_included_as_ref_data_source_for_cat` TINYINT(1) NOT NULL,
  `reference_order_in_cat` INT NOT NULL,
  `is_excluded_from_samos` TINYINT(1) NOT NULL,
  `wind_dir_convention_id` INT,
  `press_adjusted_to_sea_level_id` INT,
  `radiometer_direction_id` INT,
  `anemometer_zero_line_ref_deg` INT,
  PRIMARY KEY (`data_field_def_id`),
  UNIQUE KEY `data_field_definition_uc1` (`display_name`, `ship_id`)
);

CREATE TABLE `data_field_type` (
  `data_field_type_id` INT NOT NULL AUTO_INCREMENT,
  `data_field_type_name` VARCHAR(255),
  `data_field_type_desc` VARCHAR(255),
  PRIMARY KEY (`data_field_type_id`)
);

CREATE TABLE `data_operation` (
  `data_operation_id` INT NOT NULL AUTO_INCREMENT,
  `data_operation_name` VARCHAR(255),
  `description` VARCHAR(2000),
  PRIMARY KEY (`data_operation_id`)
);

CREATE TABLE `data_state` (
  `data_state_id` INT NOT NULL AUTO_INCREMENT,
  `data_state_name` VARCHAR(255),
  `description` VARCHAR(2000),
  PRIMARY KEY (`data_state_id`)
);

CREATE TABLE `datetime_value_format` (
  `datetime_value_format_id` INT NOT NULL AUTO_INCREMENT,
  `datetime_value_format_name` VARCHAR(255),
  `datetime_value_format_desc` VARCHAR(255),
  `dotnet_format_string` VARCHAR(255),
  PRIMARY KEY (`datetime_value_format_id`)
);

CREATE TABLE `delimited_data_field_code_translation` (
  `code_translation_id` CHAR(36) NOT NULL,
  `data_field_def_id` CHAR(36) NOT NULL,
  `code_value` VARCHAR(10),
  `translation` VARCHAR(64),
  PRIMARY KEY (`code_translation_id`)
);

CREATE TABLE `delimited_data_field_def` (
  `data_field_def_id` CHAR(36) NOT NULL,
  `data_field_position` SMALLINT NOT NULL,
  `lat_lon_direction_field_position` SMALLINT,
  PRIMARY KEY (`data_field_def_id`)
);

CREATE TABLE `derived_data_field_def` (
  `data_field_def_id` CHAR(36) NOT NULL,
  `data_field_position` SMALLINT NOT NULL,
  `calc_result_name` VARCHAR(64),
  `lat_lon_direction_field_position` SMALLINT,
  PRIMARY KEY (`data_field_def_id`)
);

CREATE TABLE `derived_message_def` (
  `message_definition_id` CHAR(36) NOT NULL,
  `sentence_label_id` INT NOT NULL,
  `calculation_expression` VARCHAR(4096),
  `function_id` INT,
  PRIMARY KEY (`message_definition_id`)
);

CREATE TABLE `detected_message` (
  `detected_message_id` BIGINT UNSIGNED NOT NULL AUTO_INCREMENT,
  `message` LONGTEXT,
  `insert_timestamp` DATETIME(6) NOT NULL,
  `com_port` INT NOT NULL,
  `baud_rate` INT NOT NULL,
  `parity_id` INT NOT NULL,
  `data_bits` TINYINT UNSIGNED NOT NULL,
  `stop_bits_id` INT NOT NULL,
  `flow_control_id` INT NOT NULL,
  `sentence_label_id` INT,
  `sensor_interface_id` CHAR(36),
  `ignore_until` DATETIME(6),
  PRIMARY KEY (`detected_message_id`)
);

CREATE TABLE `device_image` (
  `device_image_id` CHAR(36) NOT NULL,
  `physical_device_id` CHAR(36) NOT NULL,
  `callarel_file_id` CHAR(36) NOT NULL,
  `ship_id` INT NOT NULL,
  `display_name` VARCHAR(64),
  `display_order` SMALLINT NOT NULL,
  `comment` VARCHAR(2000),
  `description` VARCHAR(2000),
  `keywords` VARCHAR(256),
  PRIMARY KEY (`device_image_id`),
  UNIQUE KEY `device_image_uc2` (`display_name`, `ship_id`)
);

CREATE TABLE `device_installation` (
  `device_installation_id` CHAR(36) NOT NULL,
  `sensor_interface_id` CHAR(36) NOT NULL,
  `physical_device_id` CHAR(36) NOT NULL,
  `installation_date` DATETIME(6) NOT NULL,
  `removal_date` DATETIME(6),
  `installer` VARCHAR(64),
  `comment` VARCHAR(2000),
  PRIMARY KEY (`device_installation_id`)
);

CREATE TABLE `email_action` (
  `trigger_action_id` CHAR(36) NOT NULL,
  `email_subject` VARCHAR(255),
  `email_body` LONGTEXT,
  `email_to` LONGTEXT,
  `email_cc` LONGTEXT,
  `email_bcc` LONGTEXT,
  PRIMARY KEY (`trigger_action_id`)
);

CREATE TABLE `email_action_callarel_file` (
  `trigger_action_id` CHAR(36) NOT NULL,
  `callarel_file_id` CHAR(36) NOT NULL,
  PRIMARY KEY (`trigger_action_id`, `callarel_file_id`)
);

CREATE TABLE `event_action` (
  `trigger_action_id` CHAR(36) NOT NULL,
  `is_event_start` TINYINT(1) NOT NULL,
  `template_id` CHAR(36) NOT NULL,
  `is_join_after_create` TINYINT(1) NOT NULL,
  PRIMARY KEY (`trigger_action_id`)
);

CREATE TABLE `event_data_store` (
  `event_id` CHAR(36) NOT NULL,
  `template_id` CHAR(36) NOT NULL,
  `template_value` LONGTEXT,
  `started` DATETIME(6) NOT NULL,
  `ended` DATETIME(6),
  `current_vm_state` LONGTEXT,
  `is_data_compilation_underway` TINYINT(1) NOT NULL,
  PRIMARY KEY (`event_id`)
);

CREATE TABLE `event_diagnostics_log` (
  `event_diagnostics_log_id` BIGINT UNSIGNED NOT NULL AUTO_INCREMENT,
  `event_id` CHAR(36) NOT NULL,
  `timestamp` DATETIME(6) NOT NULL,
  `level` VARCHAR(255),
  `message` LONGTEXT,
  `signalr_context_id` CHAR(36) NOT NULL,
  `user_access_level` VARCHAR(255),
  `user_name` VARCHAR(256),
  `computer` VARCHAR(255),
  `source` VARCHAR(255),
  PRIMARY KEY (`event_diagnostics_log_id`)
);

CREATE TABLE `event_global_metadata_datatype` (
  `event_global_metadata_datatype_id` INT NOT NULL AUTO_INCREMENT,
  `datatype_name` VARCHAR(255),
  PRIMARY KEY (`event_global_metadata_datatype_id`)
);

CREATE TABLE `event_global_metadata_item` (
  `event_global_metadata_item_id` CHAR(36) NOT NULL,
  `event_global_metadata_datatype_id` INT NOT NULL,
  `metadata_item_name` VARCHAR(255),
  `metadata_item_description` VARCHAR(255),
  PRIMARY KEY (`event_global_metadata_item_id`)
);

CREATE TABLE `event_global_metadata_value` (
  `event_global_metadata_value_id` CHAR(36) NOT NULL,
  `event_global_metadata_item_id` CHAR(36) NOT NULL,
  `metadata_value` LONGTEXT,
  `is_current_selection` TINYINT(1) NOT NULL,
  PRIMARY KEY (`event_global_metadata_value_id`)
);

CREATE TABLE `event_metaitem_summary_source` (
  `event_metaitem_summary_source_id` BIGINT UNSIGNED NOT NULL AUTO_INCREMENT,
  `event_metaitem_value_id` BIGINT UNSIGNED NOT NULL,
  `source_id` CHAR(36) NOT NULL,
  `source_index` SMALLINT NOT NULL,
  `timestamp` DATETIME(6) NOT NULL,
  `value` LONGTEXT,
  PRIMARY KEY (`event_metaitem_summary_source_id`)
);

CREATE TABLE `event_metaitem_value` (
  `event_metaitem_value_id` BIGINT UNSIGNED NOT NULL AUTO_INCREMENT,
  `event_id` CHAR(36) NOT NULL,
  `event_metaitem_id` CHAR(36) NOT NULL,
  `timestamp` DATETIME(6) NOT NULL,
  `value` LONGTEXT,
  PRIMARY KEY (`event_metaitem_value_id`)
);

CREATE TABLE `event_output_value` (
  `event_output_value_id` BIGINT UNSIGNED NOT NULL AUTO_INCREMENT,
  `event_id` CHAR(36) NOT NULL,
  `event_output_id` CHAR(36) NOT NULL,
  `timestamp` DATETIME(6) NOT NULL,
  `value` LONGTEXT,
  PRIMARY KEY (`event_output_value_id`)
);

CREATE TABLE `event_trigger_record` (
  `event_trigger_record_id` BIGINT UNSIGNED NOT NULL AUTO_INCREMENT,
  `event_id` CHAR(36) NOT NULL,
  `trigger_id` CHAR(36) NOT NULL,
  `timestamp` DATETIME(6) NOT NULL,
  `user_name` VARCHAR(256),
  PRIMARY KEY (`event_trigger_record_id`)
);

CREATE TABLE `faulted_message_definition` (
  `faulted_message_definition_id` CHAR(36) NOT NULL,
  PRIMARY KEY (`faulted_message_definition_id`)
);

CREATE TABLE `file_data` (
  `file_data_sha1_hash` VARCHAR(40) NOT NULL,
  `binary_data` LONGBLOB,
  `file_size` INT NOT NULL,
  PRIMARY KEY (`file_data_sha1_hash`)
);

CREATE TABLE `fixed_data_field_def` (
  `data_field_def_id` CHAR(36) NOT NULL,
  `start_char_position` INT NOT NULL,
  `end_char_position` INT NOT NULL,
  PRIMARY KEY (`data_field_def_id`)
);

CREATE TABLE `flow_control` (
  `flow_control_id` INT NOT NULL AUTO_INCREMENT,
  `flow_control_name` VARCHAR(255),
  `flow_control_desc` VARCHAR(255),
  `priority` SMALLINT NOT NULL,
  PRIMARY KEY (`flow_control_id`)
);

CREATE TABLE `fsdb_sync_release_conflict` (
  `ship_id` INT NOT NULL,
  `fsdb_sync_state_xml` LONGTEXT,
  `set_timestamp` DATETIME(6) NOT NULL,
  PRIMARY KEY (`ship_id`)
);

CREATE TABLE `gis_trigger_def` (
  `gis_trigger_def_id` CHAR(36) NOT NULL,
  `ship_id` INT NOT NULL,
  `gis_trigger_type_id` INT NOT NULL,
  `trigger_name` VARCHAR(64),
  `radius_nautical_miles` DOUBLE NOT NULL,
  `port_id` INT,
  `user_geographic_point_id` CHAR(36),
  `trigger_desc` VARCHAR(1024),
  `is_active` TINYINT(1) NOT NULL,
  PRIMARY KEY (`gis_trigger_def_id`)
);

CREATE TABLE `gis_trigger_def_action` (
  `gis_trigger_def_id` CHAR(36) NOT NULL,
  `trigger_action_id` CHAR(36) NOT NULL,
  `gis_trigger_direction_id` INT NOT NULL,
  PRIMARY KEY (`gis_trigger_def_id`, `trigger_action_id`)
);

CREATE TABLE `gis_trigger_direction` (
  `gis_trigger_direction_id` INT NOT NULL AUTO_INCREMENT,
  `trigger_direction_name` VARCHAR(255),
  `trigger_direction_desc` VARCHAR(255),
  PRIMARY KEY (`gis_trigger_direction_id`)
);

CREATE TABLE `gis_trigger_type` (
  `gis_trigger_type_id` INT NOT NULL AUTO_INCREMENT,
  `gis_trigger_type_name` VARCHAR(255),
  `gis_trigger_type_desc` VARCHAR(255),
  PRIMARY KEY (`gis_trigger_type_id`)
);

CREATE TABLE `ignore_port_reason` (
  `ignore_port_reason_id` INT NOT NULL AUTO_INCREMENT,
  `ignore_reason` VARCHAR(255),
  `ignore_reason_desc` VARCHAR(255),
  PRIMARY KEY (`ignore_port_reason_id`)
);

CREATE TABLE `ignored_com_port` (
  `com_port` INT NOT NULL,
  `ignore_until` DATETIME(6) NOT NULL,
  `ignore_port_reason_id` INT NOT NULL,
  `locking_template_id` CHAR(36),
  PRIMARY KEY (`com_port`)
);

CREATE TABLE `instrument_mast_photo` (
  `instrument_mast_photo_id` CHAR(36) NOT NULL,
  `ship_id` INT NOT NULL,
  `callarel_file_id` CHAR(36) NOT NULL,
  `instrument_mast_photo_submit_date` DATETIME(6) NOT NULL,
  PRIMARY KEY (`instrument_mast_photo_id`)
);

CREATE TABLE `label_extender` (
  `label_extender_id` CHAR(36) NOT NULL,
  `message_definition_id` CHAR(36) NOT NULL,
  `field_position` SMALLINT NOT NULL,
  `expected_value` VARCHAR(255),
  PRIMARY KEY (`label_extender_id`)
);

CREATE TABLE `latitude_format` (
  `latitude_format_id` INT NOT NULL AUTO_INCREMENT,
  `latitude_format_name` VARCHAR(255),
  `latitude_format_desc` VARCHAR(255),
  `priority` SMALLINT NOT NULL,
  PRIMARY KEY (`latitude_format_id`)
);

CREATE TABLE `location` (
  `location_id` INT NOT NULL AUTO_INCREMENT,
  `location_name` VARCHAR(255),
  PRIMARY KEY (`location_id`)
);

CREATE TABLE `logging_control_action` (
  `trigger_action_id` CHAR(36) NOT NULL,
  `is_start` TINYINT(1) NOT NULL,
  PRIMARY KEY (`trigger_action_id`)
);

CREATE TABLE `longitude_format` (
  `longitude_format_id` INT NOT NULL AUTO_INCREMENT,
  `longitude_format_name` VARCHAR(255),
  `longitude_format_desc` VARCHAR(255),
  `priority` SMALLINT NOT NULL,
  PRIMARY KEY (`longitude_format_id`)
);

CREATE TABLE `manual_interface` (
  `sensor_interface_id` CHAR(36) NOT NULL,
  `port_no` INT NOT NULL,
  PRIMARY KEY (`sensor_interface_id`)
);

CREATE TABLE `manufacturer` (
  `manufacturer_id` INT NOT NULL AUTO_INCREMENT,
  `manufacturer_name` VARCHAR(255),
  `manufacturer_notes` VARCHAR(255),
  `other_model_id` INT,
  PRIMARY KEY (`manufacturer_id`)
);

CREATE TABLE `mark_cruise_leg_action` (
  `trigger_action_id` CHAR(36) NOT NULL,
  `is_cruise_leg_start` TINYINT(1) NOT NULL,
  PRIMARY KEY (`trigger_action_id`)
);

CREATE TABLE `math_function` (
  `math_function_id` INT NOT NULL AUTO_INCREMENT,
  `math_function_name` VARCHAR(255),
  `math_function_csharp` LONGTEXT,
  `description` VARCHAR(2000),
  `display_name` VARCHAR(64),
  PRIMARY KEY (`math_function_id`)
);

CREATE TABLE `math_function_parameter` (
  `math_function_parameter_id` INT NOT NULL AUTO_INCREMENT,
  `math_function_id` INT NOT NULL,
  `parameter_name` VARCHAR(255),
  `parameter_position` SMALLINT NOT NULL,
  `units_type_id` INT NOT NULL,
  `description` VARCHAR(2000),
  PRIMARY KEY (`math_function_parameter_id`)
);

CREATE TABLE `mathematic_operator` (
  `mathematic_operator_id` INT NOT NULL AUTO_INCREMENT,
  `operator_symbol` VARCHAR(255),
  `operator_text` VARCHAR(255),
  PRIMARY KEY (`mathematic_operator_id`)
);

CREATE TABLE `meas_ref_system` (
  `meas_ref_system_id` INT NOT NULL AUTO_INCREMENT,
  `system_name` VARCHAR(255),
  `system_desc` VARCHAR(255),
  PRIMARY KEY (`meas_ref_system_id`)
);

CREATE TABLE `message` (
  `message_id` BIGINT UNSIGNED NOT NULL AUTO_INCREMENT,
  `timestamp` DATETIME(6) NOT NULL,
  `message_definition_id` CHAR(36) NOT NULL,
  `message_value` VARCHAR(4096),
  PRIMARY KEY (`message_id`),
  KEY `message_definition_timestamp` (`message_definition_id`, `timestamp`)
);

CREATE TABLE `message_definition` (
  `message_definition_id` CHAR(36) NOT NULL,
  `message_type_id` INT NOT NULL,
  `sensor_interface_id` CHAR(36) NOT NULL,
  `ship_id` INT NOT NULL,
  `display_name` VARCHAR(64),
  `log_folder_path` VARCHAR(1024),
  `is_enabled` TINYINT(1) NOT NULL,
  `is_logged` TINYINT(1) NOT NULL,
  `termination_character_id` INT NOT NULL,
  `is_relay_via_udp_broadcast` TINYINT(1) NOT NULL,
  `udp_broadcast_port_no` INT,
  `polled_command_prompt` VARCHAR(160),
  `polled_queue_order` INT,
  `record_size` INT,
  `display_order` SMALLINT NOT NULL,
  `comment` VARCHAR(2000),
  `description` VARCHAR(2000),
  `keywords` VARCHAR(256),
  PRIMARY KEY (`message_definition_id`),
  UNIQUE KEY `message_definition_uc1` (`display_name`, `ship_id`)
);

CREATE TABLE `message_definition_delimiter` (
  `message_definition_id` CHAR(36) NOT NULL,
  `ascii_character_id` INT NOT NULL,
  PRIMARY KEY (`message_definition_id`, `ascii_character_id`)
);

CREATE TABLE `message_type` (
  `message_type_id` INT NOT NULL AUTO_INCREMENT,
  `message_type_name` VARCHAR(255),
  `message_type_desc` VARCHAR(255),
  PRIMARY KEY (`message_type_id`)
);

CREATE TABLE `moc_ref` (
  `moc_id` INT NOT NULL AUTO_INCREMENT,
  `moc_name` VARCHAR(255),
  `moc_abbreviation` VARCHAR(255),
  PRIMARY KEY (`moc_id`)
);

CREATE TABLE `model` (
  `model_id` INT NOT NULL AUTO_INCREMENT,
  `manufacturer_id` INT NOT NULL,
  `physical_device_type_id` INT NOT NULL,
  `model_name` VARCHAR(255),
  `nvs_code` VARCHAR(255),
  `r2r_id` INT,
  PRIMARY KEY (`model_id`)
);

CREATE TABLE `ms_time_zone` (
  `ms_time_zone_id` INT NOT NULL AUTO_INCREMENT,
  `time_zone_info_id` VARCHAR(255),
  PRIMARY KEY (`ms_time_zone_id`)
);

CREATE TABLE `netcdf_export_format` (
  `netcdf_export_format_id` INT NOT NULL AUTO_INCREMENT,
  `description` VARCHAR(2000),
  `name` VARCHAR(255),
  PRIMARY KEY (`netcdf_export_format_id`)
);

CREATE TABLE `netcdf_export_queue` (
  `netcdf_export_queue_id` INT NOT NULL AUTO_INCREMENT,
  `message_definition_id` CHAR(36),
  `start_date` DATETIME(6),
  `end_date` DATETIME(6),
  `netcdf_export_status_id` INT NOT NULL,
  `netcdf_export_type_id` INT NOT NULL,
  `created_date` DATETIME(6),
  `updated_date` DATETIME(6),
  `output_file` LONGTEXT,
  `netcdf_export_queue_parent_id` INT,
  `netcdf_export_format_id` INT NOT NULL,
  PRIMARY KEY (`netcdf_export_queue_id`)
);
-- No code sets the export queue's created/updated dates (the export screen shows them): the database does.
CREATE TRIGGER netcdf_export_queue_created BEFORE INSERT ON netcdf_export_queue FOR EACH ROW SET NEW.created_date = COALESCE(NEW.created_date, UTC_TIMESTAMP(6));
CREATE TRIGGER netcdf_export_queue_updated BEFORE UPDATE ON netcdf_export_queue FOR EACH ROW SET NEW.updated_date = UTC_TIMESTAMP(6);

CREATE TABLE `netcdf_export_results` (
  `netcdf_export_results_id` INT NOT NULL AUTO_INCREMENT,
  `netcdf_export_queue_id` INT NOT NULL,
  `netcdf_export_status_id` INT NOT NULL,
  `errors` LONGTEXT,
  `metrics` LONGTEXT,
  PRIMARY KEY (`netcdf_export_results_id`)
);

CREATE TABLE `netcdf_export_status` (
  `netcdf_export_status_id` INT NOT NULL AUTO_INCREMENT,
  `status` VARCHAR(255),
  `description` VARCHAR(2000),
  PRIMARY KEY (`netcdf_export_status_id`)
);

CREATE TABLE `netcdf_export_type` (
  `netcdf_export_type_id` INT NOT NULL AUTO_INCREMENT,
  `type` VARCHAR(255),
  `description` VARCHAR(2000),
  PRIMARY KEY (`netcdf_export_type_id`)
);

CREATE TABLE `network_interface` (
  `sensor_interface_id` CHAR(36) NOT NULL,
  `network_protocol_id` INT NOT NULL,
  `ip_address` VARCHAR(255),
  `port_no` INT NOT NULL,
  PRIMARY KEY (`sensor_interface_id`)
);

CREATE TABLE `network_protocol` (
  `network_protocol_id` INT NOT NULL AUTO_INCREMENT,
  `network_protocol_name` VARCHAR(255),
  `network_protocol_desc` VARCHAR(255),
  PRIMARY KEY (`network_protocol_id`)
);

CREATE TABLE `nmea_message_def` (
  `message_definition_id` CHAR(36) NOT NULL,
  `sentence_label_id` INT NOT NULL,
  `other_sentence_label` VARCHAR(128),
  `is_extended_label` TINYINT(1) NOT NULL,
  PRIMARY KEY (`message_definition_id`)
);

CREATE TABLE `parity` (
  `parity_id` INT NOT NULL AUTO_INCREMENT,
  `parity_name` VARCHAR(255),
  `parity_desc` VARCHAR(255),
  `priority` SMALLINT NOT NULL,
  PRIMARY KEY (`parity_id`)
);

CREATE TABLE `permission` (
  `permission_id` INT NOT NULL AUTO_INCREMENT,
  `permission_name` VARCHAR(255),
  PRIMARY KEY (`permission_id`)
);

CREATE TABLE `physical_device` (
  `physical_device_id` CHAR(36) NOT NULL,
  `ship_id` INT NOT NULL,
  `display_name` VARCHAR(64),
  `physical_device_type_id` INT NOT NULL,
  `other_physical_device_type` VARCHAR(128),
  `manufacturer_id` INT NOT NULL,
  `other_manufacturer` VARCHAR(128),
  `model_id` INT NOT NULL,
  `other_model` VARCHAR(128),
  `serial_no` VARCHAR(128),
  `location_id` INT,
  `parent_physical_device_id` CHAR(36),
  `display_order` SMALLINT NOT NULL,
  `is_no_calibration` TINYINT(1) NOT NULL,
  `meas_ref_system_id` INT,
  `x_location` DOUBLE,
  `y_location` DOUBLE,
  `z_location` DOUBLE,
  `cd_number` VARCHAR(32),
  `is_external` TINYINT(1) NOT NULL,
  `comment` VARCHAR(2000),
  `description` VARCHAR(2000),
  `keywords` VARCHAR(256),
  `time_source_device_id` CHAR(36),
  PRIMARY KEY (`physical_device_id`),
  UNIQUE KEY `physical_device_uc1` (`display_name`, `ship_id`)
);

CREATE TABLE `physical_device_calibration` (
  `device_calibration_id` CHAR(36) NOT NULL,
  `physical_device_id` CHAR(36) NOT NULL,
  `calibration_date` DATETIME(6) NOT NULL,
  `calibration_file_id` CHAR(36),
  `notes` VARCHAR(256),
  PRIMARY KEY (`device_calibration_id`)
);

CREATE TABLE `physical_device_test` (
  `physical_device_test_id` CHAR(36) NOT NULL,
  `physical_device_id` CHAR(36) NOT NULL,
  `test_date` DATETIME(6) NOT NULL,
  `test_results` VARCHAR(4000),
  `tester` VARCHAR(64),
  PRIMARY KEY (`physical_device_test_id`)
);

CREATE TABLE `physical_device_type` (
  `physical_device_type_id` INT NOT NULL AUTO_INCREMENT,
  `physical_device_type_name` VARCHAR(255),
  `physical_device_type_desc` VARCHAR(255),
  `nvs_code` VARCHAR(255),
  `physical_device_cat_node_id` CHAR(36) NOT NULL,
  `sensor_interface_cat_node_id` CHAR(36) NOT NULL,
  `has_subtype_table` TINYINT(1) NOT NULL,
  `sentence_label_id` INT,
  PRIMARY KEY (`physical_device_type_id`)
);

CREATE TABLE `port` (
  `port_id` INT NOT NULL AUTO_INCREMENT,
  `country_id` INT NOT NULL,
  `state_code` VARCHAR(8),
  `reference_geographic_point_id` INT NOT NULL,
  `port_name` VARCHAR(64),
  `address` VARCHAR(255),
  `us_city` VARCHAR(255),
  `ms_time_zone_id` INT NOT NULL,
  PRIMARY KEY (`port_id`)
);

CREATE TABLE `precision_ref` (
  `numeric_precision` TINYINT UNSIGNED NOT NULL,
  PRIMARY KEY (`numeric_precision`)
);

CREATE TABLE `press_adjusted_to_sea_level` (
  `press_adjusted_to_sea_level_id` INT NOT NULL AUTO_INCREMENT,
  `press_adjusted_to_sea_level_name` VARCHAR(255),
  `press_adjusted_to_sea_level_desc` VARCHAR(255),
  PRIMARY KEY (`press_adjusted_to_sea_level_id`)
);

CREATE TABLE `quality_alert` (
  `quality_alert_id` CHAR(36) NOT NULL,
  `quality_alert_type_id` INT NOT NULL,
  `quality_definition_id` CHAR(36) NOT NULL,
  `alert_parameter` LONGTEXT,
  PRIMARY KEY (`quality_alert_id`)
);

CREATE TABLE `quality_alert_log` (
  `quality_alert_log_id` INT NOT NULL AUTO_INCREMENT,
  `quality_alert_id` CHAR(36),
  `timestamp` DATETIME(6) NOT NULL,
  PRIMARY KEY (`quality_alert_log_id`)
);

CREATE TABLE `quality_alert_type` (
  `quality_alert_type_id` INT NOT NULL AUTO_INCREMENT,
  `quality_alert_type_name` VARCHAR(255),
  `description` VARCHAR(2000),
  PRIMARY KEY (`quality_alert_type_id`)
);

CREATE TABLE `quality_data_field_def` (
  `quality_data_field_def_id` CHAR(36) NOT NULL,
  `ship_id` INT NOT NULL,
  `quality_definition_id` CHAR(36) NOT NULL,
  `data_field_cat_id` INT NOT NULL,
  `data_field_position` SMALLINT NOT NULL,
  `display_name` VARCHAR(64),
  `calc_result_name` VARCHAR(64),
  `units_id` INT NOT NULL,
  `other_units` VARCHAR(128),
  `is_eligible_base_field` TINYINT(1) NOT NULL,
  `numeric_precision` TINYINT UNSIGNED,
  `display_order` SMALLINT NOT NULL,
  `latitude_format_id` INT,
  `longitude_format_id` INT,
  `datetime_value_format_id` INT,
  `time_value_format_id` INT,
  `comment` VARCHAR(2000),
  `description` VARCHAR(2000),
  `keywords` VARCHAR(256),
  PRIMARY KEY (`quality_data_field_def_id`)
);

CREATE TABLE `quality_default_range` (
  `quality_default_range_id` INT NOT NULL AUTO_INCREMENT,
  `data_field_cat_id` INT NOT NULL,
  `units_id` INT NOT NULL,
  `lower_bound` DOUBLE NOT NULL,
  `upper_bound` DOUBLE NOT NULL,
  `comments` VARCHAR(255),
  PRIMARY KEY (`quality_default_range_id`)
);

CREATE TABLE `quality_definition` (
  `quality_definition_id` CHAR(36) NOT NULL,
  `quality_function_id` INT NOT NULL,
  `quality_expression` LONGTEXT,
  `display_name` VARCHAR(64),
  `ship_id` INT NOT NULL,
  `is_system` TINYINT(1) NOT NULL,
  `is_enabled` TINYINT(1) NOT NULL,
  `is_logged` TINYINT(1) NOT NULL,
  `display_order` SMALLINT NOT NULL,
  `comment` VARCHAR(2000),
  `description` VARCHAR(2000),
  `keywords` VARCHAR(256),
  PRIMARY KEY (`quality_definition_id`)
);

CREATE TABLE `quality_definition_data_field` (
  `quality_definition_data_field_id` INT NOT NULL AUTO_INCREMENT,
  `quality_function_id` INT NOT NULL,
  `result_data_field_position` SMALLINT NOT NULL,
  `display_name` VARCHAR(64),
  `units_id` INT NOT NULL,
  PRIMARY KEY (`quality_definition_data_field_id`)
);

CREATE TABLE `quality_function` (
  `quality_function_id` INT NOT NULL AUTO_INCREMENT,
  `quality_function_name` VARCHAR(255),
  `description` VARCHAR(2000),
  PRIMARY KEY (`quality_function_id`)
);

CREATE TABLE `quality_function_argument` (
  `quality_function_argument_id` CHAR(36) NOT NULL,
  `quality_definition_id` CHAR(36) NOT NULL,
  `quality_function_parameter_id` INT NOT NULL,
  `quality_argument_value` LONGTEXT,
  `units_id` INT NOT NULL,
  `quality_severity_id` INT,
  PRIMARY KEY (`quality_function_argument_id`)
);

CREATE TABLE `quality_function_parameter` (
  `quality_function_parameter_id` INT NOT NULL AUTO_INCREMENT,
  `quality_function_id` INT NOT NULL,
  `quality_parameter_name` VARCHAR(255),
  `display_name` VARCHAR(64),
  `quality_parameter_position` SMALLINT NOT NULL,
  `description` VARCHAR(2000),
  `quality_input_category_id` INT NOT NULL,
  `match_field_units` TINYINT(1) NOT NULL,
  `units_id` INT NOT NULL,
  `is_severity_dependent` TINYINT(1) NOT NULL,
  PRIMARY KEY (`quality_function_parameter_id`)
);

CREATE TABLE `quality_input_category` (
  `quality_input_category_id` INT NOT NULL AUTO_INCREMENT,
  `quality_input_category_name` VARCHAR(255),
  `description` VARCHAR(2000),
  PRIMARY KEY (`quality_input_category_id`)
);

CREATE TABLE `quality_log` (
  `quality_log_id` INT NOT NULL AUTO_INCREMENT,
  `quality_function_id` INT NOT NULL,
  `quality_definition_id` CHAR(36) NOT NULL,
  `timestamp` DATETIME(6) NOT NULL,
  `log_value` VARCHAR(4096),
  `quality_severity_id` INT NOT NULL,
  `message_id` BIGINT UNSIGNED,
  `message_value` VARCHAR(4096),
  PRIMARY KEY (`quality_log_id`)
);

CREATE TABLE `quality_parameter` (
  `quality_parameter_id` CHAR(36) NOT NULL,
  `quality_function_parameter_id` INT,
  `quality_definition_id` CHAR(36) NOT NULL,
  `quality_parameter_name` VARCHAR(255),
  `parameter_input_id` CHAR(36) NOT NULL,
  `quality_input_category_id` INT NOT NULL,
  PRIMARY KEY (`quality_parameter_id`)
);

CREATE TABLE `quality_severity` (
  `quality_severity_id` INT NOT NULL AUTO_INCREMENT,
  `quality_severity_name` VARCHAR(255),
  `description` VARCHAR(2000),
  PRIMARY KEY (`quality_severity_id`)
);

CREATE TABLE `radiometer_direction` (
  `radiometer_direction_id` INT NOT NULL AUTO_INCREMENT,
  `radiometer_direction_name` VARCHAR(255),
  `radiometer_direction_desc` VARCHAR(255),
  PRIMARY KEY (`radiometer_direction_id`)
);

CREATE TABLE `ref_data_source_history` (
  `ref_data_source_history_id` CHAR(36) NOT NULL,
  `data_field_cat_id` INT NOT NULL,
  `as_of_timestamp` DATETIME(6) NOT NULL,
  `ref_data_source_setting_reason_id` INT NOT NULL,
  `ref_message_def_id` CHAR(36),
  `ref_data_field_def_id` CHAR(36),
  `ref_data_source_setting_notes` VARCHAR(255),
  PRIMARY KEY (`ref_data_source_history_id`)
);

CREATE TABLE `ref_data_source_setting_reason` (
  `ref_data_source_setting_reason_id` INT NOT NULL AUTO_INCREMENT,
  `setting_reason_name` VARCHAR(255),
  PRIMARY KEY (`ref_data_source_setting_reason_id`)
);

CREATE TABLE `reference_geographic_point` (
  `reference_geographic_point_id` INT NOT NULL AUTO_INCREMENT,
  `latitude` DOUBLE NOT NULL,
  `longitude` DOUBLE NOT NULL,
  PRIMARY KEY (`reference_geographic_point_id`)
);

CREATE TABLE `reference_template` (
  `reference_template_id` INT NOT NULL AUTO_INCREMENT,
  `template_type_id` INT NOT NULL,
  `template_name` VARCHAR(255),
  `template_xml` LONGTEXT,
  `is_auto_install_all_ships` TINYINT(1) NOT NULL,
  `is_auto_install_dalmelia_ships` TINYINT(1) NOT NULL,
  `description` VARCHAR(2000),
  `keywords` VARCHAR(256),
  PRIMARY KEY (`reference_template_id`)
);

CREATE TABLE `rest_api_action` (
  `trigger_action_id` CHAR(36) NOT NULL,
  `is_post` TINYINT(1) NOT NULL,
  `url` LONGTEXT,
  `data_to_post` LONGTEXT,
  `is_retry_implemented` TINYINT(1) NOT NULL,
  `retries` INT NOT NULL,
  `retry_pause` INT NOT NULL,
  `is_retry_pause_increased` TINYINT(1) NOT NULL,
  PRIMARY KEY (`trigger_action_id`)
);

CREATE TABLE `role` (
  `role_id` CHAR(36) NOT NULL,
  `role_name` VARCHAR(256),
  `is_user_assignable` TINYINT(1) NOT NULL,
  PRIMARY KEY (`role_id`)
);

CREATE TABLE `sensor_interface` (
  `sensor_interface_id` CHAR(36) NOT NULL,
  `sensor_interface_type_id` INT NOT NULL,
  `ship_id` INT NOT NULL,
  `display_name` VARCHAR(64),
  `is_enabled` TINYINT(1) NOT NULL,
  `display_order` SMALLINT NOT NULL,
  `comment` VARCHAR(2000),
  `description` VARCHAR(2000),
  `keywords` VARCHAR(256),
  PRIMARY KEY (`sensor_interface_id`),
  UNIQUE KEY `sensor_interface_uc1` (`display_name`, `ship_id`)
);

CREATE TABLE `sensor_interface_type` (
  `sensor_interface_type_id` INT NOT NULL AUTO_INCREMENT,
  `sensor_interface_type_name` VARCHAR(255),
  `sensor_interface_type_desc` VARCHAR(255),
  PRIMARY KEY (`sensor_interface_type_id`)
);

CREATE TABLE `sentence_label` (
  `sentence_label_id` INT NOT NULL AUTO_INCREMENT,
  `sentence_label_value` VARCHAR(255),
  `sentence_label_desc` VARCHAR(255),
  PRIMARY KEY (`sentence_label_id`)
);

CREATE TABLE `sentence_label_start_char_ref` (
  `sentence_label_start_char` VARCHAR(8) NOT NULL,
  PRIMARY KEY (`sentence_label_start_char`)
);

CREATE TABLE `sentence_label_talker` (
  `sentence_label_talker_id` INT NOT NULL AUTO_INCREMENT,
  `label_talker_code` VARCHAR(255),
  `label_talker_desc` VARCHAR(255),
  PRIMARY KEY (`sentence_label_talker_id`)
);

CREATE TABLE `sentence_label_type` (
  `sentence_label_type_id` INT NOT NULL AUTO_INCREMENT,
  `label_type` VARCHAR(255),
  `label_type_desc` VARCHAR(255),
  PRIMARY KEY (`sentence_label_type_id`)
);

CREATE TABLE `service_action` (
  `trigger_action_id` CHAR(36) NOT NULL,
  `is_service_start` TINYINT(1) NOT NULL,
  `service_name` VARCHAR(255),
  `timeout_ms` INT NOT NULL,
  PRIMARY KEY (`trigger_action_id`)
);

CREATE TABLE `ship` (
  `ship_id` INT NOT NULL AUTO_INCREMENT,
  `ship_code` VARCHAR(16),
  `ship_name` VARCHAR(255),
  `moc_id` INT,
  `decommissioned_date` DATETIME(6),
  `working_configuration_status_id` INT NOT NULL,
  `updated_xml_release_id` CHAR(36),
  `updated_release_timestamp` DATETIME(6),
  `call_sign` VARCHAR(255),
  `imo_number` INT,
  `vessel_type_code` VARCHAR(16),
  `home_port_id` INT,
  `web_site_url` VARCHAR(255),
  `length_overall` DOUBLE,
  `beam` DOUBLE,
  `freeboard` DOUBLE,
  `draft` DOUBLE,
  `cargo_height` DOUBLE,
  `side_view_photo_file_id` CHAR(36),
  `side_view_photo_submit_date` DATETIME(6),
  `schematic_top_view_file_id` CHAR(36),
  `schematic_top_view_submit_date` DATETIME(6),
  `schematic_side_view_file_id` CHAR(36),
  `schematic_side_view_submit_date` DATETIME(6),
  `schematic_bow_view_file_id` CHAR(36),
  `schematic_bow_view_submit_date` DATETIME(6),
  `schematic_stern_view_file_id` CHAR(36),
  `schematic_stern_view_submit_date` DATETIME(6),
  `samos_recruiting_country_id` INT,
  `samos_operating_country_id` INT,
  `samos_date_of_recruitment` DATETIME(6),
  `samos_data_reporting_interval` INT,
  `samos_other_data_exchanges` VARCHAR(255),
  `samos_home_inst_name` VARCHAR(255),
  `samos_home_inst_address` VARCHAR(255),
  `samos_data_contact_name` VARCHAR(255),
  `samos_data_contact_email` VARCHAR(255),
  `samos_data_contact_phone` VARCHAR(255),
  `samos_data_contact_fax` VARCHAR(255),
  `samos_tech1_name` VARCHAR(255),
  `samos_tech1_email` VARCHAR(255),
  `samos_tech2_name` VARCHAR(255),
  `samos_tech2_email` VARCHAR(255),
  `samos_alt_contact1_email` VARCHAR(255),
  `samos_alt_contact2_email` VARCHAR(255),
  PRIMARY KEY (`ship_id`)
);

CREATE TABLE `ship_code_alias` (
  `ship_code` VARCHAR(16) NOT NULL,
  `ship_id` INT NOT NULL,
  PRIMARY KEY (`ship_code`)
);

CREATE TABLE `state` (
  `state_code` VARCHAR(8) NOT NULL,
  `state_name` VARCHAR(255),
  PRIMARY KEY (`state_code`)
);

CREATE TABLE `stop_bits` (
  `stop_bits_id` INT NOT NULL AUTO_INCREMENT,
  `stop_bits_name` VARCHAR(255),
  `stop_bits_desc` VARCHAR(255),
  `priority` SMALLINT NOT NULL,
  PRIMARY KEY (`stop_bits_id`)
);

CREATE TABLE `template` (
  `template_id` CHAR(36) NOT NULL,
  `template_type_id` INT NOT NULL,
  `ship_id` INT NOT NULL,
  `template_name` VARCHAR(255),
  `template_xml` LONGTEXT,
  `needs_review` TINYINT(1) NOT NULL,
  `last_used_date` DATETIME(6),
  `rec_end_date` DATETIME(6),
  `comment` VARCHAR(2000),
  `description` VARCHAR(2000),
  `keywords` VARCHAR(256),
  `owner_id` CHAR(36) NOT NULL,
  `other_permission_id` INT NOT NULL,
  PRIMARY KEY (`template_id`)
);

CREATE TABLE `template_callarel_file` (
  `template_id` CHAR(36) NOT NULL,
  `callarel_file_id` CHAR(36) NOT NULL,
  PRIMARY KEY (`template_id`, `callarel_file_id`)
);

CREATE TABLE `template_type` (
  `template_type_id` INT NOT NULL AUTO_INCREMENT,
  `template_type_name` VARCHAR(255),
  `template_type_desc` VARCHAR(255),
  `template_model_type` VARCHAR(255),
  `template_model_assembly` VARCHAR(255),
  `template_viewmodel_type` VARCHAR(255),
  `template_viewmodel_assembly` VARCHAR(255),
  `is_widget_layoutable` TINYINT(1) NOT NULL,
  PRIMARY KEY (`template_type_id`)
);

CREATE TABLE `time_server` (
  `physical_device_id` CHAR(36) NOT NULL,
  `time_server_protocol_id` INT NOT NULL,
  `protocol_version` VARCHAR(30),
  `ip_address` VARCHAR(255),
  PRIMARY KEY (`physical_device_id`)
);

CREATE TABLE `time_server_acq_offset` (
  `time_server_acq_offset_id` BIGINT UNSIGNED NOT NULL AUTO_INCREMENT,
  `physical_device_id` CHAR(36) NOT NULL,
  `acq_timestamp` DATETIME(6) NOT NULL,
  `time_server_timestamp` DATETIME(6) NOT NULL,
  PRIMARY KEY (`time_server_acq_offset_id`)
);

CREATE TABLE `time_server_protocol` (
  `time_server_protocol_id` INT NOT NULL AUTO_INCREMENT,
  `time_server_protocol_name` VARCHAR(255),
  `time_server_protocol_desc` VARCHAR(255),
  PRIMARY KEY (`time_server_protocol_id`)
);

CREATE TABLE `time_value_format` (
  `time_value_format_id` INT NOT NULL AUTO_INCREMENT,
  `time_value_format_name` VARCHAR(255),
  `time_value_format_desc` VARCHAR(255),
  `dotnet_format_string` VARCHAR(255),
  PRIMARY KEY (`time_value_format_id`)
);

CREATE TABLE `trigger_action` (
  `trigger_action_id` CHAR(36) NOT NULL,
  `ship_id` INT NOT NULL,
  `trigger_action_type_id` INT NOT NULL,
  `action_name` VARCHAR(255),
  `action_desc` VARCHAR(255),
  PRIMARY KEY (`trigger_action_id`)
);

CREATE TABLE `trigger_action_type` (
  `trigger_action_type_id` INT NOT NULL AUTO_INCREMENT,
  `trigger_action_type_name` VARCHAR(255),
  `trigger_action_type_desc` VARCHAR(255),
  PRIMARY KEY (`trigger_action_type_id`)
);

CREATE TABLE `units` (
  `units_id` INT NOT NULL AUTO_INCREMENT,
  `units_name` VARCHAR(255),
  `units_symbol` VARCHAR(255),
  `units_aliases` VARCHAR(255),
  `units_desc` VARCHAR(255),
  `units_type_id` INT NOT NULL,
  PRIMARY KEY (`units_id`)
);

CREATE TABLE `units_type` (
  `units_type_id` INT NOT NULL AUTO_INCREMENT,
  `units_type_name` VARCHAR(255),
  `units_type_desc` VARCHAR(255),
  PRIMARY KEY (`units_type_id`)
);

CREATE TABLE `user` (
  `user_id` CHAR(36) NOT NULL,
  `user_name` VARCHAR(256),
  `password_hash` VARCHAR(256),
  `email` VARCHAR(256),
  `security_stamp` VARCHAR(256),
  `email_confirmed` TINYINT(1) NOT NULL,
  `lockout_end_date` DATETIME(6),
  `lockout_enabled` TINYINT(1) NOT NULL,
  `access_failed_count` INT NOT NULL,
  `last_login_time` DATETIME(6),
  PRIMARY KEY (`user_id`)
);

CREATE TABLE `user_claim` (
  `claim_id` BIGINT NOT NULL AUTO_INCREMENT,
  `user_id` CHAR(36) NOT NULL,
  `claim_type` VARCHAR(256),
  `claim_value` VARCHAR(256),
  PRIMARY KEY (`claim_id`)
);

CREATE TABLE `user_editable_ref_mapping` (
  `ref_mapping_id` INT NOT NULL AUTO_INCREMENT,
  `ref_table_name` VARCHAR(64),
  `ref_value` VARCHAR(255),
  `mapped_pattern` VARCHAR(255),
  PRIMARY KEY (`ref_mapping_id`)
);

CREATE TABLE `user_editable_ref_table` (
  `ref_table_name` VARCHAR(64) NOT NULL,
  `table_pk_column_name` VARCHAR(255),
  `table_value_column_name` VARCHAR(255),
  PRIMARY KEY (`ref_table_name`)
);

CREATE TABLE `user_geographic_point` (
  `user_geographic_point_id` CHAR(36) NOT NULL,
  `latitude` DOUBLE NOT NULL,
  `longitude` DOUBLE NOT NULL,
  PRIMARY KEY (`user_geographic_point_id`)
);

CREATE TABLE `user_login` (
  `user_id` CHAR(36) NOT NULL,
  `login_provider` VARCHAR(128) NOT NULL,
  `provider_key` VARCHAR(128) NOT NULL,
  PRIMARY KEY (`user_id`, `login_provider`, `provider_key`)
);

CREATE TABLE `user_role` (
  `user_role_id` SMALLINT NOT NULL AUTO_INCREMENT,
  `user_id` CHAR(36) NOT NULL,
  `role_id` CHAR(36) NOT NULL,
  PRIMARY KEY (`user_role_id`)
);

CREATE TABLE `user_setting` (
  `user_setting_id` SMALLINT NOT NULL AUTO_INCREMENT,
  `user_id` CHAR(36),
  `user_setting_key` VARCHAR(255),
  `user_setting_value` LONGTEXT,
  PRIMARY KEY (`user_setting_id`)
);

CREATE TABLE `vessel_type` (
  `vessel_type_code` VARCHAR(16) NOT NULL,
  `vessel_type_name` VARCHAR(255),
  PRIMARY KEY (`vessel_type_code`)
);

CREATE TABLE `wind_dir_convention` (
  `wind_dir_convention_id` INT NOT NULL AUTO_INCREMENT,
  `wind_dir_convention_name` VARCHAR(255),
  `wind_dir_convention_desc` VARCHAR(255),
  PRIMARY KEY (`wind_dir_convention_id`)
);

ALTER TABLE `calculation_function` ADD CONSTRAINT `fk_calculation_function_function_category_id` FOREIGN KEY (`function_category_id`) REFERENCES `calculation_function_category` (`function_category_id`);
ALTER TABLE `calculation_function_argument` ADD CONSTRAINT `fk_calculation_function_argument_function_parameter_id` FOREIGN KEY (`function_parameter_id`) REFERENCES `calculation_function_parameter` (`function_parameter_id`);
ALTER TABLE `calculation_function_argument` ADD CONSTRAINT `fk_calculation_function_argument_message_definition_id` FOREIGN KEY (`message_definition_id`) REFERENCES `derived_message_def` (`message_definition_id`);
ALTER TABLE `calculation_function_argument` ADD CONSTRAINT `fk_calculation_function_argument_units_id` FOREIGN KEY (`units_id`) REFERENCES `units` (`units_id`);
ALTER TABLE `calculation_function_parameter` ADD CONSTRAINT `fk_calculation_function_parameter_data_field_cat_id` FOREIGN KEY (`data_field_cat_id`) REFERENCES `data_field_category` (`data_field_cat_id`);
ALTER TABLE `calculation_function_parameter` ADD CONSTRAINT `fk_calculation_function_parameter_function_id` FOREIGN KEY (`function_id`) REFERENCES `calculation_function` (`function_id`);
ALTER TABLE `calculation_function_parameter` ADD CONSTRAINT `fk_calculation_function_parameter_units_type_id` FOREIGN KEY (`units_type_id`) REFERENCES `units_type` (`units_type_id`);
ALTER TABLE `calculation_parameter` ADD CONSTRAINT `fk_calculation_parameter_data_field_def_id` FOREIGN KEY (`data_field_def_id`) REFERENCES `data_field_definition` (`data_field_def_id`);
ALTER TABLE `calculation_parameter` ADD CONSTRAINT `fk_calculation_parameter_function_parameter_id` FOREIGN KEY (`function_parameter_id`) REFERENCES `calculation_function_parameter` (`function_parameter_id`);
ALTER TABLE `calculation_parameter` ADD CONSTRAINT `fk_calculation_parameter_message_definition_id` FOREIGN KEY (`message_definition_id`) REFERENCES `derived_message_def` (`message_definition_id`);
ALTER TABLE `calculation_template` ADD CONSTRAINT `fk_calculation_template_message_type_id` FOREIGN KEY (`message_type_id`) REFERENCES `message_type` (`message_type_id`);
ALTER TABLE `calculation_template` ADD CONSTRAINT `fk_calculation_template_source_ship_id` FOREIGN KEY (`source_ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `calculation_template_parameter` ADD CONSTRAINT `fk_calculation_template_parameter_calculation_template_id` FOREIGN KEY (`calculation_template_id`) REFERENCES `calculation_template` (`calculation_template_id`);
ALTER TABLE `calculation_template_parameter` ADD CONSTRAINT `fk_calculation_template_parameter_parameter_data_field_cat_id` FOREIGN KEY (`parameter_data_field_cat_id`) REFERENCES `data_field_category` (`data_field_cat_id`);
ALTER TABLE `calculation_template_result` ADD CONSTRAINT `fk_calculation_template_result_calculation_template_id` FOREIGN KEY (`calculation_template_id`) REFERENCES `calculation_template` (`calculation_template_id`);
ALTER TABLE `calculation_template_result` ADD CONSTRAINT `fk_calculation_template_result_data_field_cat_id` FOREIGN KEY (`data_field_cat_id`) REFERENCES `data_field_category` (`data_field_cat_id`);
ALTER TABLE `callarel_file` ADD CONSTRAINT `fk_callarel_file_file_data_sha1_hash` FOREIGN KEY (`file_data_sha1_hash`) REFERENCES `file_data` (`file_data_sha1_hash`);
ALTER TABLE `callarel_file` ADD CONSTRAINT `fk_callarel_file_thumbnail_data_sha1_hash` FOREIGN KEY (`thumbnail_data_sha1_hash`) REFERENCES `file_data` (`file_data_sha1_hash`);
ALTER TABLE `com_interface` ADD CONSTRAINT `fk_com_interface_baud_rate` FOREIGN KEY (`baud_rate`) REFERENCES `baud_rate_ref` (`baud_rate`);
ALTER TABLE `com_interface` ADD CONSTRAINT `fk_com_interface_data_bits` FOREIGN KEY (`data_bits`) REFERENCES `data_bits_ref` (`data_bits`);
ALTER TABLE `com_interface` ADD CONSTRAINT `fk_com_interface_flow_control_id` FOREIGN KEY (`flow_control_id`) REFERENCES `flow_control` (`flow_control_id`);
ALTER TABLE `com_interface` ADD CONSTRAINT `fk_com_interface_parity_id` FOREIGN KEY (`parity_id`) REFERENCES `parity` (`parity_id`);
ALTER TABLE `com_interface` ADD CONSTRAINT `fk_com_interface_sensor_interface_id` FOREIGN KEY (`sensor_interface_id`) REFERENCES `sensor_interface` (`sensor_interface_id`);
ALTER TABLE `com_interface` ADD CONSTRAINT `fk_com_interface_stop_bits_id` FOREIGN KEY (`stop_bits_id`) REFERENCES `stop_bits` (`stop_bits_id`);
ALTER TABLE `config_model_template` ADD CONSTRAINT `fk_config_model_template_config_model_template_type_id` FOREIGN KEY (`config_model_template_type_id`) REFERENCES `config_model_template_type` (`config_model_template_type_id`);
ALTER TABLE `config_model_template` ADD CONSTRAINT `fk_config_model_template_sentence_label_id` FOREIGN KEY (`sentence_label_id`) REFERENCES `sentence_label` (`sentence_label_id`);
ALTER TABLE `config_model_template` ADD CONSTRAINT `fk_config_model_template_sentence_label_type_id` FOREIGN KEY (`sentence_label_type_id`) REFERENCES `sentence_label_type` (`sentence_label_type_id`);
ALTER TABLE `config_release_file_archive` ADD CONSTRAINT `fk_config_release_file_archive_archive_file_data_sha1_hash` FOREIGN KEY (`archive_file_data_sha1_hash`) REFERENCES `file_data` (`file_data_sha1_hash`);
ALTER TABLE `config_release_file_archive` ADD CONSTRAINT `fk_config_release_file_archive_archive_thumbnail_data_sha1_hash` FOREIGN KEY (`archive_thumbnail_data_sha1_hash`) REFERENCES `file_data` (`file_data_sha1_hash`);
ALTER TABLE `configuration_xml_release` ADD CONSTRAINT `fk_configuration_xml_release_config_xml_schema_def_id` FOREIGN KEY (`config_xml_schema_def_id`) REFERENCES `config_xml_schema_def` (`config_xml_schema_def_id`);
ALTER TABLE `configuration_xml_release` ADD CONSTRAINT `fk_configuration_xml_release_ship_id` FOREIGN KEY (`ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `country` ADD CONSTRAINT `fk_country_sovereign_country_id` FOREIGN KEY (`sovereign_country_id`) REFERENCES `country` (`country_id`);
ALTER TABLE `cruise_activity` ADD CONSTRAINT `fk_cruise_activity_cruise_activity_type_id` FOREIGN KEY (`cruise_activity_type_id`) REFERENCES `cruise_activity_type` (`cruise_activity_type_id`);
ALTER TABLE `cruise_activity` ADD CONSTRAINT `fk_cruise_activity_port_id` FOREIGN KEY (`port_id`) REFERENCES `port` (`port_id`);
ALTER TABLE `cruise_activity` ADD CONSTRAINT `fk_cruise_activity_ship_id` FOREIGN KEY (`ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `cruise_activity` ADD CONSTRAINT `fk_cruise_activity_user_geographic_point_id` FOREIGN KEY (`user_geographic_point_id`) REFERENCES `user_geographic_point` (`user_geographic_point_id`);
ALTER TABLE `custom_message_action` ADD CONSTRAINT `fk_custom_message_action_template_id` FOREIGN KEY (`template_id`) REFERENCES `template` (`template_id`);
ALTER TABLE `custom_message_action` ADD CONSTRAINT `fk_custom_message_action_trigger_action_id` FOREIGN KEY (`trigger_action_id`) REFERENCES `trigger_action` (`trigger_action_id`);
ALTER TABLE `data_field_category` ADD CONSTRAINT `fk_data_field_category_data_hub_source_units_id` FOREIGN KEY (`data_hub_source_units_id`) REFERENCES `units` (`units_id`);
ALTER TABLE `data_field_category_units_type` ADD CONSTRAINT `fk_data_field_category_units_type_data_field_cat_id` FOREIGN KEY (`data_field_cat_id`) REFERENCES `data_field_category` (`data_field_cat_id`);
ALTER TABLE `data_field_category_units_type` ADD CONSTRAINT `fk_data_field_category_units_type_units_type_id` FOREIGN KEY (`units_type_id`) REFERENCES `units_type` (`units_type_id`);
ALTER TABLE `data_field_definition` ADD CONSTRAINT `fk_data_field_definition_data_field_cat_id` FOREIGN KEY (`data_field_cat_id`) REFERENCES `data_field_category` (`data_field_cat_id`);
ALTER TABLE `data_field_definition` ADD CONSTRAINT `fk_data_field_definition_data_field_type_id` FOREIGN KEY (`data_field_type_id`) REFERENCES `data_field_type` (`data_field_type_id`);
ALTER TABLE `data_field_definition` ADD CONSTRAINT `fk_data_field_definition_datetime_value_format_id` FOREIGN KEY (`datetime_value_format_id`) REFERENCES `datetime_value_format` (`datetime_value_format_id`);
ALTER TABLE `data_field_definition` ADD CONSTRAINT `fk_data_field_definition_latitude_format_id` FOREIGN KEY (`latitude_format_id`) REFERENCES `latitude_format` (`latitude_format_id`);
ALTER TABLE `data_field_definition` ADD CONSTRAINT `fk_data_field_definition_longitude_format_id` FOREIGN KEY (`longitude_format_id`) REFERENCES `longitude_format` (`longitude_format_id`);
ALTER TABLE `data_field_definition` ADD CONSTRAINT `fk_data_field_definition_message_definition_id` FOREIGN KEY (`message_definition_id`) REFERENCES `message_definition` (`message_definition_id`);
ALTER TABLE `data_field_definition` ADD CONSTRAINT `fk_data_field_definition_numeric_precision` FOREIGN KEY (`numeric_precision`) REFERENCES `precision_ref` (`numeric_precision`);
ALTER TABLE `data_field_definition` ADD CONSTRAINT `fk_data_field_definition_press_adjusted_to_sea_level_id` FOREIGN KEY (`press_adjusted_to_sea_level_id`) REFERENCES `press_adjusted_to_sea_level` (`press_adjusted_to_sea_level_id`);
ALTER TABLE `data_field_definition` ADD CONSTRAINT `fk_data_field_definition_radiometer_direction_id` FOREIGN KEY (`radiometer_direction_id`) REFERENCES `radiometer_direction` (`radiometer_direction_id`);
ALTER TABLE `data_field_definition` ADD CONSTRAINT `fk_data_field_definition_ship_id` FOREIGN KEY (`ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `data_field_definition` ADD CONSTRAINT `fk_data_field_definition_time_value_format_id` FOREIGN KEY (`time_value_format_id`) REFERENCES `time_value_format` (`time_value_format_id`);
ALTER TABLE `data_field_definition` ADD CONSTRAINT `fk_data_field_definition_units_id` FOREIGN KEY (`units_id`) REFERENCES `units` (`units_id`);
ALTER TABLE `data_field_definition` ADD CONSTRAINT `fk_data_field_definition_wind_dir_convention_id` FOREIGN KEY (`wind_dir_convention_id`) REFERENCES `wind_dir_convention` (`wind_dir_convention_id`);
ALTER TABLE `delimited_data_field_code_translation` ADD CONSTRAINT `fk_delimited_data_field_code_translation_data_field_def_id` FOREIGN KEY (`data_field_def_id`) REFERENCES `delimited_data_field_def` (`data_field_def_id`);
ALTER TABLE `delimited_data_field_def` ADD CONSTRAINT `fk_delimited_data_field_def_data_field_def_id` FOREIGN KEY (`data_field_def_id`) REFERENCES `data_field_definition` (`data_field_def_id`);
ALTER TABLE `derived_data_field_def` ADD CONSTRAINT `fk_derived_data_field_def_data_field_def_id` FOREIGN KEY (`data_field_def_id`) REFERENCES `data_field_definition` (`data_field_def_id`);
ALTER TABLE `derived_message_def` ADD CONSTRAINT `fk_derived_message_def_function_id` FOREIGN KEY (`function_id`) REFERENCES `calculation_function` (`function_id`);
ALTER TABLE `derived_message_def` ADD CONSTRAINT `fk_derived_message_def_message_definition_id` FOREIGN KEY (`message_definition_id`) REFERENCES `message_definition` (`message_definition_id`);
ALTER TABLE `derived_message_def` ADD CONSTRAINT `fk_derived_message_def_sentence_label_id` FOREIGN KEY (`sentence_label_id`) REFERENCES `sentence_label` (`sentence_label_id`);
ALTER TABLE `detected_message` ADD CONSTRAINT `fk_detected_message_baud_rate` FOREIGN KEY (`baud_rate`) REFERENCES `baud_rate_ref` (`baud_rate`);
ALTER TABLE `detected_message` ADD CONSTRAINT `fk_detected_message_data_bits` FOREIGN KEY (`data_bits`) REFERENCES `data_bits_ref` (`data_bits`);
ALTER TABLE `detected_message` ADD CONSTRAINT `fk_detected_message_flow_control_id` FOREIGN KEY (`flow_control_id`) REFERENCES `flow_control` (`flow_control_id`);
ALTER TABLE `detected_message` ADD CONSTRAINT `fk_detected_message_parity_id` FOREIGN KEY (`parity_id`) REFERENCES `parity` (`parity_id`);
ALTER TABLE `detected_message` ADD CONSTRAINT `fk_detected_message_sentence_label_id` FOREIGN KEY (`sentence_label_id`) REFERENCES `sentence_label` (`sentence_label_id`);
ALTER TABLE `detected_message` ADD CONSTRAINT `fk_detected_message_stop_bits_id` FOREIGN KEY (`stop_bits_id`) REFERENCES `stop_bits` (`stop_bits_id`);
ALTER TABLE `device_image` ADD CONSTRAINT `fk_device_image_callarel_file_id` FOREIGN KEY (`callarel_file_id`) REFERENCES `callarel_file` (`callarel_file_id`);
ALTER TABLE `device_image` ADD CONSTRAINT `fk_device_image_physical_device_id` FOREIGN KEY (`physical_device_id`) REFERENCES `physical_device` (`physical_device_id`);
ALTER TABLE `device_image` ADD CONSTRAINT `fk_device_image_ship_id` FOREIGN KEY (`ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `device_installation` ADD CONSTRAINT `fk_device_installation_physical_device_id` FOREIGN KEY (`physical_device_id`) REFERENCES `physical_device` (`physical_device_id`);
ALTER TABLE `device_installation` ADD CONSTRAINT `fk_device_installation_sensor_interface_id` FOREIGN KEY (`sensor_interface_id`) REFERENCES `sensor_interface` (`sensor_interface_id`);
ALTER TABLE `email_action` ADD CONSTRAINT `fk_email_action_trigger_action_id` FOREIGN KEY (`trigger_action_id`) REFERENCES `trigger_action` (`trigger_action_id`);
ALTER TABLE `email_action_callarel_file` ADD CONSTRAINT `fk_email_action_callarel_file_callarel_file_id` FOREIGN KEY (`callarel_file_id`) REFERENCES `callarel_file` (`callarel_file_id`);
ALTER TABLE `email_action_callarel_file` ADD CONSTRAINT `fk_email_action_callarel_file_trigger_action_id` FOREIGN KEY (`trigger_action_id`) REFERENCES `email_action` (`trigger_action_id`);
ALTER TABLE `event_action` ADD CONSTRAINT `fk_event_action_template_id` FOREIGN KEY (`template_id`) REFERENCES `template` (`template_id`);
ALTER TABLE `event_action` ADD CONSTRAINT `fk_event_action_trigger_action_id` FOREIGN KEY (`trigger_action_id`) REFERENCES `trigger_action` (`trigger_action_id`);
ALTER TABLE `event_data_store` ADD CONSTRAINT `fk_event_data_store_template_id` FOREIGN KEY (`template_id`) REFERENCES `template` (`template_id`);
ALTER TABLE `event_diagnostics_log` ADD CONSTRAINT `fk_event_diagnostics_log_event_id` FOREIGN KEY (`event_id`) REFERENCES `event_data_store` (`event_id`);
ALTER TABLE `event_global_metadata_item` ADD CONSTRAINT `fk_event_global_metadata_item_event_global_metadata_datatype_id` FOREIGN KEY (`event_global_metadata_datatype_id`) REFERENCES `event_global_metadata_datatype` (`event_global_metadata_datatype_id`);
ALTER TABLE `event_global_metadata_value` ADD CONSTRAINT `fk_event_global_metadata_value_event_global_metadata_item_id` FOREIGN KEY (`event_global_metadata_item_id`) REFERENCES `event_global_metadata_item` (`event_global_metadata_item_id`);
ALTER TABLE `event_metaitem_summary_source` ADD CONSTRAINT `fk_event_metaitem_summary_source_event_metaitem_value_id` FOREIGN KEY (`event_metaitem_value_id`) REFERENCES `event_metaitem_value` (`event_metaitem_value_id`);
ALTER TABLE `event_metaitem_value` ADD CONSTRAINT `fk_event_metaitem_value_event_id` FOREIGN KEY (`event_id`) REFERENCES `event_data_store` (`event_id`);
ALTER TABLE `event_output_value` ADD CONSTRAINT `fk_event_output_value_event_id` FOREIGN KEY (`event_id`) REFERENCES `event_data_store` (`event_id`);
ALTER TABLE `event_trigger_record` ADD CONSTRAINT `fk_event_trigger_record_event_id` FOREIGN KEY (`event_id`) REFERENCES `event_data_store` (`event_id`);
ALTER TABLE `fixed_data_field_def` ADD CONSTRAINT `fk_fixed_data_field_def_data_field_def_id` FOREIGN KEY (`data_field_def_id`) REFERENCES `data_field_definition` (`data_field_def_id`);
ALTER TABLE `gis_trigger_def` ADD CONSTRAINT `fk_gis_trigger_def_gis_trigger_type_id` FOREIGN KEY (`gis_trigger_type_id`) REFERENCES `gis_trigger_type` (`gis_trigger_type_id`);
ALTER TABLE `gis_trigger_def` ADD CONSTRAINT `fk_gis_trigger_def_port_id` FOREIGN KEY (`port_id`) REFERENCES `port` (`port_id`);
ALTER TABLE `gis_trigger_def` ADD CONSTRAINT `fk_gis_trigger_def_ship_id` FOREIGN KEY (`ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `gis_trigger_def` ADD CONSTRAINT `fk_gis_trigger_def_user_geographic_point_id` FOREIGN KEY (`user_geographic_point_id`) REFERENCES `user_geographic_point` (`user_geographic_point_id`);
ALTER TABLE `gis_trigger_def_action` ADD CONSTRAINT `fk_gis_trigger_def_action_gis_trigger_def_id` FOREIGN KEY (`gis_trigger_def_id`) REFERENCES `gis_trigger_def` (`gis_trigger_def_id`);
ALTER TABLE `gis_trigger_def_action` ADD CONSTRAINT `fk_gis_trigger_def_action_gis_trigger_direction_id` FOREIGN KEY (`gis_trigger_direction_id`) REFERENCES `gis_trigger_direction` (`gis_trigger_direction_id`);
ALTER TABLE `gis_trigger_def_action` ADD CONSTRAINT `fk_gis_trigger_def_action_trigger_action_id` FOREIGN KEY (`trigger_action_id`) REFERENCES `trigger_action` (`trigger_action_id`);
ALTER TABLE `ignored_com_port` ADD CONSTRAINT `fk_ignored_com_port_ignore_port_reason_id` FOREIGN KEY (`ignore_port_reason_id`) REFERENCES `ignore_port_reason` (`ignore_port_reason_id`);
ALTER TABLE `instrument_mast_photo` ADD CONSTRAINT `fk_instrument_mast_photo_callarel_file_id` FOREIGN KEY (`callarel_file_id`) REFERENCES `callarel_file` (`callarel_file_id`);
ALTER TABLE `instrument_mast_photo` ADD CONSTRAINT `fk_instrument_mast_photo_ship_id` FOREIGN KEY (`ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `label_extender` ADD CONSTRAINT `fk_label_extender_message_definition_id` FOREIGN KEY (`message_definition_id`) REFERENCES `nmea_message_def` (`message_definition_id`);
ALTER TABLE `logging_control_action` ADD CONSTRAINT `fk_logging_control_action_trigger_action_id` FOREIGN KEY (`trigger_action_id`) REFERENCES `trigger_action` (`trigger_action_id`);
ALTER TABLE `manual_interface` ADD CONSTRAINT `fk_manual_interface_sensor_interface_id` FOREIGN KEY (`sensor_interface_id`) REFERENCES `sensor_interface` (`sensor_interface_id`);
ALTER TABLE `manufacturer` ADD CONSTRAINT `fk_manufacturer_other_model_id` FOREIGN KEY (`other_model_id`) REFERENCES `model` (`model_id`);
ALTER TABLE `mark_cruise_leg_action` ADD CONSTRAINT `fk_mark_cruise_leg_action_trigger_action_id` FOREIGN KEY (`trigger_action_id`) REFERENCES `trigger_action` (`trigger_action_id`);
ALTER TABLE `math_function_parameter` ADD CONSTRAINT `fk_math_function_parameter_math_function_id` FOREIGN KEY (`math_function_id`) REFERENCES `math_function` (`math_function_id`);
ALTER TABLE `math_function_parameter` ADD CONSTRAINT `fk_math_function_parameter_units_type_id` FOREIGN KEY (`units_type_id`) REFERENCES `units_type` (`units_type_id`);
ALTER TABLE `message_definition` ADD CONSTRAINT `fk_message_definition_message_type_id` FOREIGN KEY (`message_type_id`) REFERENCES `message_type` (`message_type_id`);
ALTER TABLE `message_definition` ADD CONSTRAINT `fk_message_definition_sensor_interface_id` FOREIGN KEY (`sensor_interface_id`) REFERENCES `sensor_interface` (`sensor_interface_id`);
ALTER TABLE `message_definition` ADD CONSTRAINT `fk_message_definition_ship_id` FOREIGN KEY (`ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `message_definition` ADD CONSTRAINT `fk_message_definition_termination_character_id` FOREIGN KEY (`termination_character_id`) REFERENCES `ascii_character` (`ascii_character_id`);
ALTER TABLE `message_definition_delimiter` ADD CONSTRAINT `fk_message_definition_delimiter_ascii_character_id` FOREIGN KEY (`ascii_character_id`) REFERENCES `ascii_character` (`ascii_character_id`);
ALTER TABLE `message_definition_delimiter` ADD CONSTRAINT `fk_message_definition_delimiter_message_definition_id` FOREIGN KEY (`message_definition_id`) REFERENCES `message_definition` (`message_definition_id`);
ALTER TABLE `model` ADD CONSTRAINT `fk_model_manufacturer_id` FOREIGN KEY (`manufacturer_id`) REFERENCES `manufacturer` (`manufacturer_id`);
ALTER TABLE `model` ADD CONSTRAINT `fk_model_physical_device_type_id` FOREIGN KEY (`physical_device_type_id`) REFERENCES `physical_device_type` (`physical_device_type_id`);
ALTER TABLE `netcdf_export_queue` ADD CONSTRAINT `fk_netcdf_export_queue_netcdf_export_format_id` FOREIGN KEY (`netcdf_export_format_id`) REFERENCES `netcdf_export_format` (`netcdf_export_format_id`);
ALTER TABLE `netcdf_export_queue` ADD CONSTRAINT `fk_netcdf_export_queue_netcdf_export_queue_parent_id` FOREIGN KEY (`netcdf_export_queue_parent_id`) REFERENCES `netcdf_export_queue` (`netcdf_export_queue_id`);
ALTER TABLE `netcdf_export_queue` ADD CONSTRAINT `fk_netcdf_export_queue_netcdf_export_status_id` FOREIGN KEY (`netcdf_export_status_id`) REFERENCES `netcdf_export_status` (`netcdf_export_status_id`);
ALTER TABLE `netcdf_export_queue` ADD CONSTRAINT `fk_netcdf_export_queue_netcdf_export_type_id` FOREIGN KEY (`netcdf_export_type_id`) REFERENCES `netcdf_export_type` (`netcdf_export_type_id`);
ALTER TABLE `netcdf_export_results` ADD CONSTRAINT `fk_netcdf_export_results_netcdf_export_queue_id` FOREIGN KEY (`netcdf_export_queue_id`) REFERENCES `netcdf_export_queue` (`netcdf_export_queue_id`);
ALTER TABLE `netcdf_export_results` ADD CONSTRAINT `fk_netcdf_export_results_netcdf_export_status_id` FOREIGN KEY (`netcdf_export_status_id`) REFERENCES `netcdf_export_status` (`netcdf_export_status_id`);
ALTER TABLE `network_interface` ADD CONSTRAINT `fk_network_interface_network_protocol_id` FOREIGN KEY (`network_protocol_id`) REFERENCES `network_protocol` (`network_protocol_id`);
ALTER TABLE `network_interface` ADD CONSTRAINT `fk_network_interface_sensor_interface_id` FOREIGN KEY (`sensor_interface_id`) REFERENCES `sensor_interface` (`sensor_interface_id`);
ALTER TABLE `nmea_message_def` ADD CONSTRAINT `fk_nmea_message_def_message_definition_id` FOREIGN KEY (`message_definition_id`) REFERENCES `message_definition` (`message_definition_id`);
ALTER TABLE `nmea_message_def` ADD CONSTRAINT `fk_nmea_message_def_sentence_label_id` FOREIGN KEY (`sentence_label_id`) REFERENCES `sentence_label` (`sentence_label_id`);
ALTER TABLE `physical_device` ADD CONSTRAINT `fk_physical_device_location_id` FOREIGN KEY (`location_id`) REFERENCES `location` (`location_id`);
ALTER TABLE `physical_device` ADD CONSTRAINT `fk_physical_device_manufacturer_id` FOREIGN KEY (`manufacturer_id`) REFERENCES `manufacturer` (`manufacturer_id`);
ALTER TABLE `physical_device` ADD CONSTRAINT `fk_physical_device_meas_ref_system_id` FOREIGN KEY (`meas_ref_system_id`) REFERENCES `meas_ref_system` (`meas_ref_system_id`);
ALTER TABLE `physical_device` ADD CONSTRAINT `fk_physical_device_model_id` FOREIGN KEY (`model_id`) REFERENCES `model` (`model_id`);
ALTER TABLE `physical_device` ADD CONSTRAINT `fk_physical_device_parent_physical_device_id` FOREIGN KEY (`parent_physical_device_id`) REFERENCES `physical_device` (`physical_device_id`);
ALTER TABLE `physical_device` ADD CONSTRAINT `fk_physical_device_physical_device_type_id` FOREIGN KEY (`physical_device_type_id`) REFERENCES `physical_device_type` (`physical_device_type_id`);
ALTER TABLE `physical_device` ADD CONSTRAINT `fk_physical_device_ship_id` FOREIGN KEY (`ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `physical_device_calibration` ADD CONSTRAINT `fk_physical_device_calibration_calibration_file_id` FOREIGN KEY (`calibration_file_id`) REFERENCES `callarel_file` (`callarel_file_id`);
ALTER TABLE `physical_device_calibration` ADD CONSTRAINT `fk_physical_device_calibration_physical_device_id` FOREIGN KEY (`physical_device_id`) REFERENCES `physical_device` (`physical_device_id`);
ALTER TABLE `physical_device_test` ADD CONSTRAINT `fk_physical_device_test_physical_device_id` FOREIGN KEY (`physical_device_id`) REFERENCES `physical_device` (`physical_device_id`);
ALTER TABLE `physical_device_type` ADD CONSTRAINT `fk_physical_device_type_sentence_label_id` FOREIGN KEY (`sentence_label_id`) REFERENCES `sentence_label` (`sentence_label_id`);
ALTER TABLE `port` ADD CONSTRAINT `fk_port_country_id` FOREIGN KEY (`country_id`) REFERENCES `country` (`country_id`);
ALTER TABLE `port` ADD CONSTRAINT `fk_port_ms_time_zone_id` FOREIGN KEY (`ms_time_zone_id`) REFERENCES `ms_time_zone` (`ms_time_zone_id`);
ALTER TABLE `port` ADD CONSTRAINT `fk_port_reference_geographic_point_id` FOREIGN KEY (`reference_geographic_point_id`) REFERENCES `reference_geographic_point` (`reference_geographic_point_id`);
ALTER TABLE `port` ADD CONSTRAINT `fk_port_state_code` FOREIGN KEY (`state_code`) REFERENCES `state` (`state_code`);
ALTER TABLE `quality_alert` ADD CONSTRAINT `fk_quality_alert_quality_alert_type_id` FOREIGN KEY (`quality_alert_type_id`) REFERENCES `quality_alert_type` (`quality_alert_type_id`);
ALTER TABLE `quality_alert` ADD CONSTRAINT `fk_quality_alert_quality_definition_id` FOREIGN KEY (`quality_definition_id`) REFERENCES `quality_definition` (`quality_definition_id`);
ALTER TABLE `quality_alert_log` ADD CONSTRAINT `fk_quality_alert_log_quality_alert_id` FOREIGN KEY (`quality_alert_id`) REFERENCES `quality_alert` (`quality_alert_id`);
ALTER TABLE `quality_data_field_def` ADD CONSTRAINT `fk_quality_data_field_def_data_field_cat_id` FOREIGN KEY (`data_field_cat_id`) REFERENCES `data_field_category` (`data_field_cat_id`);
ALTER TABLE `quality_data_field_def` ADD CONSTRAINT `fk_quality_data_field_def_datetime_value_format_id` FOREIGN KEY (`datetime_value_format_id`) REFERENCES `datetime_value_format` (`datetime_value_format_id`);
ALTER TABLE `quality_data_field_def` ADD CONSTRAINT `fk_quality_data_field_def_latitude_format_id` FOREIGN KEY (`latitude_format_id`) REFERENCES `latitude_format` (`latitude_format_id`);
ALTER TABLE `quality_data_field_def` ADD CONSTRAINT `fk_quality_data_field_def_longitude_format_id` FOREIGN KEY (`longitude_format_id`) REFERENCES `longitude_format` (`longitude_format_id`);
ALTER TABLE `quality_data_field_def` ADD CONSTRAINT `fk_quality_data_field_def_numeric_precision` FOREIGN KEY (`numeric_precision`) REFERENCES `precision_ref` (`numeric_precision`);
ALTER TABLE `quality_data_field_def` ADD CONSTRAINT `fk_quality_data_field_def_quality_definition_id` FOREIGN KEY (`quality_definition_id`) REFERENCES `quality_definition` (`quality_definition_id`);
ALTER TABLE `quality_data_field_def` ADD CONSTRAINT `fk_quality_data_field_def_ship_id` FOREIGN KEY (`ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `quality_data_field_def` ADD CONSTRAINT `fk_quality_data_field_def_time_value_format_id` FOREIGN KEY (`time_value_format_id`) REFERENCES `time_value_format` (`time_value_format_id`);
ALTER TABLE `quality_data_field_def` ADD CONSTRAINT `fk_quality_data_field_def_units_id` FOREIGN KEY (`units_id`) REFERENCES `units` (`units_id`);
ALTER TABLE `quality_default_range` ADD CONSTRAINT `fk_quality_default_range_data_field_cat_id` FOREIGN KEY (`data_field_cat_id`) REFERENCES `data_field_category` (`data_field_cat_id`);
ALTER TABLE `quality_default_range` ADD CONSTRAINT `fk_quality_default_range_units_id` FOREIGN KEY (`units_id`) REFERENCES `units` (`units_id`);
ALTER TABLE `quality_definition` ADD CONSTRAINT `fk_quality_definition_quality_function_id` FOREIGN KEY (`quality_function_id`) REFERENCES `quality_function` (`quality_function_id`);
ALTER TABLE `quality_definition` ADD CONSTRAINT `fk_quality_definition_ship_id` FOREIGN KEY (`ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `quality_definition_data_field` ADD CONSTRAINT `fk_quality_definition_data_field_quality_function_id` FOREIGN KEY (`quality_function_id`) REFERENCES `quality_function` (`quality_function_id`);
ALTER TABLE `quality_definition_data_field` ADD CONSTRAINT `fk_quality_definition_data_field_units_id` FOREIGN KEY (`units_id`) REFERENCES `units` (`units_id`);
ALTER TABLE `quality_function_argument` ADD CONSTRAINT `fk_quality_function_argument_quality_definition_id` FOREIGN KEY (`quality_definition_id`) REFERENCES `quality_definition` (`quality_definition_id`);
ALTER TABLE `quality_function_argument` ADD CONSTRAINT `fk_quality_function_argument_quality_function_parameter_id` FOREIGN KEY (`quality_function_parameter_id`) REFERENCES `quality_function_parameter` (`quality_function_parameter_id`);
ALTER TABLE `quality_function_argument` ADD CONSTRAINT `fk_quality_function_argument_quality_severity_id` FOREIGN KEY (`quality_severity_id`) REFERENCES `quality_severity` (`quality_severity_id`);
ALTER TABLE `quality_function_argument` ADD CONSTRAINT `fk_quality_function_argument_units_id` FOREIGN KEY (`units_id`) REFERENCES `units` (`units_id`);
ALTER TABLE `quality_function_parameter` ADD CONSTRAINT `fk_quality_function_parameter_quality_function_id` FOREIGN KEY (`quality_function_id`) REFERENCES `quality_function` (`quality_function_id`);
ALTER TABLE `quality_function_parameter` ADD CONSTRAINT `fk_quality_function_parameter_quality_input_category_id` FOREIGN KEY (`quality_input_category_id`) REFERENCES `quality_input_category` (`quality_input_category_id`);
ALTER TABLE `quality_function_parameter` ADD CONSTRAINT `fk_quality_function_parameter_units_id` FOREIGN KEY (`units_id`) REFERENCES `units` (`units_id`);
ALTER TABLE `quality_log` ADD CONSTRAINT `fk_quality_log_quality_definition_id` FOREIGN KEY (`quality_definition_id`) REFERENCES `quality_definition` (`quality_definition_id`);
ALTER TABLE `quality_log` ADD CONSTRAINT `fk_quality_log_quality_function_id` FOREIGN KEY (`quality_function_id`) REFERENCES `quality_function` (`quality_function_id`);
ALTER TABLE `quality_log` ADD CONSTRAINT `fk_quality_log_quality_severity_id` FOREIGN KEY (`quality_severity_id`) REFERENCES `quality_severity` (`quality_severity_id`);
ALTER TABLE `quality_parameter` ADD CONSTRAINT `fk_quality_parameter_quality_definition_id` FOREIGN KEY (`quality_definition_id`) REFERENCES `quality_definition` (`quality_definition_id`);
ALTER TABLE `quality_parameter` ADD CONSTRAINT `fk_quality_parameter_quality_function_parameter_id` FOREIGN KEY (`quality_function_parameter_id`) REFERENCES `quality_function_parameter` (`quality_function_parameter_id`);
ALTER TABLE `quality_parameter` ADD CONSTRAINT `fk_quality_parameter_quality_input_category_id` FOREIGN KEY (`quality_input_category_id`) REFERENCES `quality_input_category` (`quality_input_category_id`);
ALTER TABLE `ref_data_source_history` ADD CONSTRAINT `fk_ref_data_source_history_data_field_cat_id` FOREIGN KEY (`data_field_cat_id`) REFERENCES `data_field_category` (`data_field_cat_id`);
ALTER TABLE `ref_data_source_history` ADD CONSTRAINT `fk_ref_data_source_history_ref_data_source_setting_reason_id` FOREIGN KEY (`ref_data_source_setting_reason_id`) REFERENCES `ref_data_source_setting_reason` (`ref_data_source_setting_reason_id`);
ALTER TABLE `reference_template` ADD CONSTRAINT `fk_reference_template_template_type_id` FOREIGN KEY (`template_type_id`) REFERENCES `template_type` (`template_type_id`);
ALTER TABLE `rest_api_action` ADD CONSTRAINT `fk_rest_api_action_trigger_action_id` FOREIGN KEY (`trigger_action_id`) REFERENCES `trigger_action` (`trigger_action_id`);
ALTER TABLE `sensor_interface` ADD CONSTRAINT `fk_sensor_interface_sensor_interface_type_id` FOREIGN KEY (`sensor_interface_type_id`) REFERENCES `sensor_interface_type` (`sensor_interface_type_id`);
ALTER TABLE `sensor_interface` ADD CONSTRAINT `fk_sensor_interface_ship_id` FOREIGN KEY (`ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `service_action` ADD CONSTRAINT `fk_service_action_trigger_action_id` FOREIGN KEY (`trigger_action_id`) REFERENCES `trigger_action` (`trigger_action_id`);
ALTER TABLE `ship` ADD CONSTRAINT `fk_ship_home_port_id` FOREIGN KEY (`home_port_id`) REFERENCES `port` (`port_id`);
ALTER TABLE `ship` ADD CONSTRAINT `fk_ship_moc_id` FOREIGN KEY (`moc_id`) REFERENCES `moc_ref` (`moc_id`);
ALTER TABLE `ship` ADD CONSTRAINT `fk_ship_samos_operating_country_id` FOREIGN KEY (`samos_operating_country_id`) REFERENCES `country` (`country_id`);
ALTER TABLE `ship` ADD CONSTRAINT `fk_ship_samos_recruiting_country_id` FOREIGN KEY (`samos_recruiting_country_id`) REFERENCES `country` (`country_id`);
ALTER TABLE `ship` ADD CONSTRAINT `fk_ship_schematic_bow_view_file_id` FOREIGN KEY (`schematic_bow_view_file_id`) REFERENCES `callarel_file` (`callarel_file_id`);
ALTER TABLE `ship` ADD CONSTRAINT `fk_ship_schematic_side_view_file_id` FOREIGN KEY (`schematic_side_view_file_id`) REFERENCES `callarel_file` (`callarel_file_id`);
ALTER TABLE `ship` ADD CONSTRAINT `fk_ship_schematic_stern_view_file_id` FOREIGN KEY (`schematic_stern_view_file_id`) REFERENCES `callarel_file` (`callarel_file_id`);
ALTER TABLE `ship` ADD CONSTRAINT `fk_ship_schematic_top_view_file_id` FOREIGN KEY (`schematic_top_view_file_id`) REFERENCES `callarel_file` (`callarel_file_id`);
ALTER TABLE `ship` ADD CONSTRAINT `fk_ship_side_view_photo_file_id` FOREIGN KEY (`side_view_photo_file_id`) REFERENCES `callarel_file` (`callarel_file_id`);
ALTER TABLE `ship` ADD CONSTRAINT `fk_ship_vessel_type_code` FOREIGN KEY (`vessel_type_code`) REFERENCES `vessel_type` (`vessel_type_code`);
ALTER TABLE `ship_code_alias` ADD CONSTRAINT `fk_ship_code_alias_ship_id` FOREIGN KEY (`ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `template` ADD CONSTRAINT `fk_template_other_permission_id` FOREIGN KEY (`other_permission_id`) REFERENCES `permission` (`permission_id`);
ALTER TABLE `template` ADD CONSTRAINT `fk_template_owner_id` FOREIGN KEY (`owner_id`) REFERENCES `user` (`user_id`);
ALTER TABLE `template` ADD CONSTRAINT `fk_template_ship_id` FOREIGN KEY (`ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `template` ADD CONSTRAINT `fk_template_template_type_id` FOREIGN KEY (`template_type_id`) REFERENCES `template_type` (`template_type_id`);
ALTER TABLE `template_callarel_file` ADD CONSTRAINT `fk_template_callarel_file_callarel_file_id` FOREIGN KEY (`callarel_file_id`) REFERENCES `callarel_file` (`callarel_file_id`);
ALTER TABLE `template_callarel_file` ADD CONSTRAINT `fk_template_callarel_file_template_id` FOREIGN KEY (`template_id`) REFERENCES `template` (`template_id`);
ALTER TABLE `time_server` ADD CONSTRAINT `fk_time_server_physical_device_id` FOREIGN KEY (`physical_device_id`) REFERENCES `physical_device` (`physical_device_id`);
ALTER TABLE `time_server` ADD CONSTRAINT `fk_time_server_time_server_protocol_id` FOREIGN KEY (`time_server_protocol_id`) REFERENCES `time_server_protocol` (`time_server_protocol_id`);
ALTER TABLE `trigger_action` ADD CONSTRAINT `fk_trigger_action_ship_id` FOREIGN KEY (`ship_id`) REFERENCES `ship` (`ship_id`);
ALTER TABLE `trigger_action` ADD CONSTRAINT `fk_trigger_action_trigger_action_type_id` FOREIGN KEY (`trigger_action_type_id`) REFERENCES `trigger_action_type` (`trigger_action_type_id`);
ALTER TABLE `units` ADD CONSTRAINT `fk_units_units_type_id` FOREIGN KEY (`units_type_id`) REFERENCES `units_type` (`units_type_id`);
ALTER TABLE `user_claim` ADD CONSTRAINT `fk_user_claim_user_id` FOREIGN KEY (`user_id`) REFERENCES `user` (`user_id`);
ALTER TABLE `user_editable_ref_mapping` ADD CONSTRAINT `fk_user_editable_ref_mapping_ref_table_name` FOREIGN KEY (`ref_table_name`) REFERENCES `user_editable_ref_table` (`ref_table_name`);
ALTER TABLE `user_login` ADD CONSTRAINT `fk_user_login_user_id` FOREIGN KEY (`user_id`) REFERENCES `user` (`user_id`);
ALTER TABLE `user_role` ADD CONSTRAINT `fk_user_role_role_id` FOREIGN KEY (`role_id`) REFERENCES `role` (`role_id`);
ALTER TABLE `user_role` ADD CONSTRAINT `fk_user_role_user_id` FOREIGN KEY (`user_id`) REFERENCES `user` (`user_id`);
ALTER TABLE `user_setting` ADD CONSTRAINT `fk_user_setting_user_id` FOREIGN KEY (`user_id`) REFERENCES `user` (`user_id`);

-- Stored procedures: the function imports of callarelEntities, plus get_qaqc_messages (071) and
-- delete_event_data (054). Columns are table-qualified where a parameter has the same name.
-- Id lists are quoted CSV strings ('id1','id2'), matched with FIND_IN_SET; '' ignores none and
-- '*' (or NULL, '') includes all.
DELIMITER $$

CREATE PROCEDURE app_logs_cleanup(IN days_to_keep INT, IN source_app VARCHAR(255))
BEGIN
  DELETE FROM app_log WHERE (days_to_keep IS NULL OR app_log.`timestamp` < UTC_TIMESTAMP() - INTERVAL days_to_keep DAY)
    AND (source_app IS NULL OR app_log.source_app = source_app);
  DELETE FROM app_error_log WHERE (days_to_keep IS NULL OR app_error_log.`timestamp` < UTC_TIMESTAMP() - INTERVAL days_to_keep DAY)
    AND (source_app IS NULL OR app_error_log.source_app = source_app);
END$$

CREATE PROCEDURE clear_orphaned_file_data()
BEGIN
  DELETE FROM file_data
  WHERE NOT EXISTS (SELECT 1 FROM callarel_file f WHERE f.file_data_sha1_hash = file_data.file_data_sha1_hash OR f.thumbnail_data_sha1_hash = file_data.file_data_sha1_hash)
    AND NOT EXISTS (SELECT 1 FROM config_release_file_archive a WHERE a.archive_file_data_sha1_hash = file_data.file_data_sha1_hash OR a.archive_thumbnail_data_sha1_hash = file_data.file_data_sha1_hash);
END$$

CREATE PROCEDURE get_messages(IN messageDefId CHAR(36), IN start_timestamp DATETIME(6), IN end_timestamp DATETIME(6))
BEGIN
  SELECT m.message_id, m.`timestamp`, m.message_definition_id, m.message_value FROM message m
  WHERE m.message_definition_id = messageDefId AND m.`timestamp` BETWEEN start_timestamp AND end_timestamp
  ORDER BY m.`timestamp`, m.message_id;
END$$

CREATE PROCEDURE get_all_messages(IN start_timestamp DATETIME(6), IN end_timestamp DATETIME(6))
BEGIN
  SELECT m.message_id, m.`timestamp`, m.message_definition_id, m.message_value FROM message m
  WHERE m.`timestamp` BETWEEN start_timestamp AND end_timestamp
  ORDER BY m.`timestamp`, m.message_id;
END$$

-- Messages of the category's reference data source, each taken from the source that was in force
-- (latest ref_data_source_history row at or before the message) when it was received.
CREATE PROCEDURE get_reference_messages_for_cat(IN data_field_cat_id INT, IN start_timestamp DATETIME(6), IN end_timestamp DATETIME(6))
BEGIN
  SELECT m.message_id, m.`timestamp`, m.message_definition_id, m.message_value
  FROM message m JOIN ref_data_source_history h ON h.ref_message_def_id = m.message_definition_id
  WHERE h.data_field_cat_id = data_field_cat_id AND m.`timestamp` BETWEEN start_timestamp AND end_timestamp
    AND h.as_of_timestamp <= m.`timestamp`
    AND NOT EXISTS (SELECT 1 FROM ref_data_source_history h2 WHERE h2.data_field_cat_id = h.data_field_cat_id
                    AND h2.as_of_timestamp > h.as_of_timestamp AND h2.as_of_timestamp <= m.`timestamp`)
  ORDER BY m.`timestamp`, m.message_id;
END$$

-- schema_name names the database holding the collected data; every table here is in callarel.
CREATE PROCEDURE clear_collected_data_prior_to(IN cutoff_timestamp DATETIME(6), IN schema_name VARCHAR(64))
BEGIN
  DELETE FROM quality_alert_log WHERE `timestamp` < cutoff_timestamp;
  DELETE FROM quality_log WHERE `timestamp` < cutoff_timestamp;
  DELETE FROM time_server_acq_offset WHERE acq_timestamp < cutoff_timestamp;
  DELETE FROM message WHERE `timestamp` < cutoff_timestamp;
END$$

CREATE PROCEDURE get_messages_for_day(IN for_day DATETIME(6), IN message_definition_id CHAR(36), IN order_by_timestamp TINYINT(1))
BEGIN
  SELECT m.message_id, m.`timestamp`, m.message_definition_id, m.message_value FROM message m
  WHERE m.message_definition_id = message_definition_id
    AND m.`timestamp` >= DATE(for_day) AND m.`timestamp` < DATE(for_day) + INTERVAL 1 DAY
  ORDER BY CASE WHEN order_by_timestamp THEN m.`timestamp` END, m.message_id;
END$$

-- The id of the row of a user-editable reference table whose value column holds the entered value,
-- or the value a user_editable_ref_mapping pattern maps it to. Table and column names come from
-- user_editable_ref_table; the value is a statement parameter.
CREATE PROCEDURE get_reference_id_from_user_value(IN ref_table_name VARCHAR(64), IN user_value VARCHAR(255))
BEGIN
  DECLARE pk_column, value_column VARCHAR(255);
  DECLARE mapped_value VARCHAR(255);
  SELECT t.table_pk_column_name, t.table_value_column_name INTO pk_column, value_column
  FROM user_editable_ref_table t WHERE t.ref_table_name = ref_table_name;
  SET mapped_value = (SELECT mp.ref_value FROM user_editable_ref_mapping mp
                      WHERE mp.ref_table_name = ref_table_name AND user_value LIKE mp.mapped_pattern
                      ORDER BY mp.ref_mapping_id LIMIT 1);
  SET @ref_value = COALESCE(mapped_value, user_value);
  SET @ref_sql = CONCAT('SELECT `', pk_column, '` FROM `', ref_table_name, '` WHERE `', value_column, '` = ? LIMIT 1');
  PREPARE ref_stmt FROM @ref_sql;
  EXECUTE ref_stmt USING @ref_value;
  DEALLOCATE PREPARE ref_stmt;
END$$

-- exclude_ignored leaves out messages and COM ports whose ignore period has not ended.
CREATE PROCEDURE get_detected_messages(IN exclude_ignored TINYINT(1), IN now_timestamp DATETIME(6))
BEGIN
  SELECT d.* FROM detected_message d
  WHERE NOT exclude_ignored
     OR ((d.ignore_until IS NULL OR d.ignore_until < now_timestamp)
         AND NOT EXISTS (SELECT 1 FROM ignored_com_port p WHERE p.com_port = d.com_port AND p.ignore_until >= now_timestamp))
  ORDER BY d.com_port, d.detected_message_id;
END$$

CREATE PROCEDURE get_ignored_detected_messages(IN now_timestamp DATETIME(6))
BEGIN
  SELECT d.* FROM detected_message d WHERE d.ignore_until >= now_timestamp ORDER BY d.com_port, d.detected_message_id;
END$$

-- com_ports is a comma-separated list of port numbers, e.g. '3, 5'.
CREATE PROCEDURE delete_detected_messages(IN com_ports VARCHAR(1024))
BEGIN
  DELETE FROM detected_message WHERE FIND_IN_SET(detected_message.com_port, REPLACE(com_ports, ' ', '')) > 0;
END$$

-- include_ignored = 0 keeps the message records that carry an ignore_until date.
CREATE PROCEDURE delete_nmea_detected_messages(IN com_port INT, IN sentence_label_id INT, IN include_ignored TINYINT(1))
BEGIN
  DELETE FROM detected_message WHERE detected_message.com_port = com_port AND detected_message.sentence_label_id = sentence_label_id
    AND (include_ignored OR detected_message.ignore_until IS NULL);
END$$

CREATE PROCEDURE delete_unknown_detected_messages(IN com_port INT)
BEGIN
  DELETE FROM detected_message WHERE detected_message.com_port = com_port AND detected_message.sentence_label_id IS NULL;
END$$

CREATE PROCEDURE delete_expired_ignored_com_ports(IN now_timestamp DATETIME(6))
BEGIN
  DELETE FROM ignored_com_port WHERE ignore_until < now_timestamp;
END$$

CREATE PROCEDURE delete_expired_ignored_messages(IN now_timestamp DATETIME(6))
BEGIN
  DELETE FROM detected_message WHERE ignore_until < now_timestamp;
END$$

CREATE PROCEDURE message_is_ignored_for_autodetect(IN com_port INT, IN sentence_label_id INT, IN now_timestamp DATETIME(6))
BEGIN
  SELECT EXISTS (SELECT 1 FROM ignored_com_port p WHERE p.com_port = com_port AND p.ignore_until >= now_timestamp)
      OR EXISTS (SELECT 1 FROM detected_message d WHERE d.com_port = com_port AND d.sentence_label_id <=> sentence_label_id
                 AND d.ignore_until >= now_timestamp) AS is_ignored;
END$$

-- Before new detections of a message are stored, the earlier ones that are not ignored go.
CREATE PROCEDURE cleanup_for_detected_msg_insert(IN com_port INT, IN sentence_label_id INT)
BEGIN
  DELETE FROM detected_message WHERE detected_message.com_port = com_port
    AND detected_message.sentence_label_id <=> sentence_label_id AND detected_message.ignore_until IS NULL;
END$$

-- Removes the ship's working configuration: sensor interfaces, message and data field
-- definitions, physical devices and everything they own.
CREATE PROCEDURE clear_working_configuration(IN ship_id INT)
BEGIN
  DELETE c FROM calculation_function_argument c JOIN message_definition m ON m.message_definition_id = c.message_definition_id WHERE m.ship_id = ship_id;
  DELETE c FROM calculation_parameter c JOIN message_definition m ON m.message_definition_id = c.message_definition_id WHERE m.ship_id = ship_id;
  DELETE c FROM calculation_parameter c JOIN data_field_definition f ON f.data_field_def_id = c.data_field_def_id WHERE f.ship_id = ship_id;
  DELETE t FROM delimited_data_field_code_translation t JOIN data_field_definition f ON f.data_field_def_id = t.data_field_def_id WHERE f.ship_id = ship_id;
  DELETE s FROM delimited_data_field_def s JOIN data_field_definition f ON f.data_field_def_id = s.data_field_def_id WHERE f.ship_id = ship_id;
  DELETE s FROM derived_data_field_def s JOIN data_field_definition f ON f.data_field_def_id = s.data_field_def_id WHERE f.ship_id = ship_id;
  DELETE s FROM fixed_data_field_def s JOIN data_field_definition f ON f.data_field_def_id = s.data_field_def_id WHERE f.ship_id = ship_id;
  DELETE FROM data_field_definition WHERE data_field_definition.ship_id = ship_id;
  DELETE x FROM label_extender x JOIN message_definition m ON m.message_definition_id = x.message_definition_id WHERE m.ship_id = ship_id;
  DELETE s FROM nmea_message_def s JOIN message_definition m ON m.message_definition_id = s.message_definition_id WHERE m.ship_id = ship_id;
  DELETE s FROM derived_message_def s JOIN message_definition m ON m.message_definition_id = s.message_definition_id WHERE m.ship_id = ship_id;
  DELETE s FROM message_definition_delimiter s JOIN message_definition m ON m.message_definition_id = s.message_definition_id WHERE m.ship_id = ship_id;
  DELETE FROM message_definition WHERE message_definition.ship_id = ship_id;
  DELETE s FROM com_interface s JOIN sensor_interface i ON i.sensor_interface_id = s.sensor_interface_id WHERE i.ship_id = ship_id;
  DELETE s FROM manual_interface s JOIN sensor_interface i ON i.sensor_interface_id = s.sensor_interface_id WHERE i.ship_id = ship_id;
  DELETE s FROM network_interface s JOIN sensor_interface i ON i.sensor_interface_id = s.sensor_interface_id WHERE i.ship_id = ship_id;
  DELETE s FROM device_installation s JOIN sensor_interface i ON i.sensor_interface_id = s.sensor_interface_id WHERE i.ship_id = ship_id;
  DELETE s FROM device_installation s JOIN physical_device d ON d.physical_device_id = s.physical_device_id WHERE d.ship_id = ship_id;
  DELETE FROM sensor_interface WHERE sensor_interface.ship_id = ship_id;
  DELETE FROM device_image WHERE device_image.ship_id = ship_id;
  DELETE s FROM physical_device_calibration s JOIN physical_device d ON d.physical_device_id = s.physical_device_id WHERE d.ship_id = ship_id;
  DELETE s FROM physical_device_test s JOIN physical_device d ON d.physical_device_id = s.physical_device_id WHERE d.ship_id = ship_id;
  DELETE s FROM time_server s JOIN physical_device d ON d.physical_device_id = s.physical_device_id WHERE d.ship_id = ship_id;
  UPDATE physical_device SET parent_physical_device_id = NULL WHERE physical_device.ship_id = ship_id;
  DELETE FROM physical_device WHERE physical_device.ship_id = ship_id;
END$$

-- The name and display name of a message, data field or sensor interface, as the ship's latest
-- configuration release holding it recorded them, as an XML fragment; NULL if no release has it.
CREATE PROCEDURE get_sensor_name(IN ship_id_in INT, IN message_or_data_field_def_id VARCHAR(64))
BEGIN
  DECLARE release_xml LONGTEXT;
  SET @sensor_id = message_or_data_field_def_id;
  SET release_xml = (SELECT r.configuration_xml FROM configuration_xml_release r
                     WHERE r.ship_id = ship_id_in AND LOCATE(message_or_data_field_def_id, r.configuration_xml) > 0
                     ORDER BY r.release_timestamp DESC LIMIT 1);
  SELECT CASE WHEN release_xml IS NOT NULL THEN CONCAT('<sensor><name>',
    ExtractValue(release_xml, '//*[@message_definition_id=$@sensor_id or @data_field_def_id=$@sensor_id or @sensor_interface_id=$@sensor_id]/name'),
    '</name><display_name>',
    ExtractValue(release_xml, '//*[@message_definition_id=$@sensor_id or @data_field_def_id=$@sensor_id or @sensor_interface_id=$@sensor_id]/display_name'),
    '</display_name></sensor>') END AS sensor_xml;
END$$

CREATE PROCEDURE get_qaqc_summary_by_definition(IN cutoff_timestamp DATETIME(6), IN ignored_quality_definition_ids TEXT)
BEGIN
  SELECT d.quality_definition_id, f.quality_function_name AS function_name, d.display_name,
         (SELECT COUNT(*) FROM quality_log l WHERE l.quality_definition_id = d.quality_definition_id
            AND l.`timestamp` >= cutoff_timestamp AND l.quality_severity_id = 3) AS error_count,
         (SELECT COUNT(*) FROM quality_log l WHERE l.quality_definition_id = d.quality_definition_id
            AND l.`timestamp` >= cutoff_timestamp AND l.quality_severity_id = 2) AS warning_count,
         last_log.quality_severity_id AS last_severity_id, last_log.`timestamp` AS last_transition_timestamp
  FROM quality_definition d
  JOIN quality_function f ON f.quality_function_id = d.quality_function_id
  LEFT JOIN quality_log last_log ON last_log.quality_log_id =
       (SELECT l.quality_log_id FROM quality_log l WHERE l.quality_definition_id = d.quality_definition_id
          AND l.`timestamp` >= cutoff_timestamp ORDER BY l.`timestamp` DESC, l.quality_log_id DESC LIMIT 1)
  WHERE NOT FIND_IN_SET(CONCAT('''', d.quality_definition_id, ''''), IFNULL(ignored_quality_definition_ids, ''))
  ORDER BY d.display_order, d.display_name;
END$$

-- The message a quality definition watches: that of the data field its first parameter reads, or the
-- message itself that it reads (input category 1, Message: Timeout, NMEACheck). The QAQC procedures
-- below reach a finding's message this way (live findings carry message_id 0).
CREATE FUNCTION quality_definition_message_id(def_id CHAR(36)) RETURNS CHAR(36) READS SQL DATA
  RETURN (SELECT IFNULL(f.message_definition_id, qp.parameter_input_id) FROM quality_parameter qp
          LEFT JOIN data_field_definition f ON f.data_field_def_id = qp.parameter_input_id
          WHERE qp.quality_definition_id = def_id AND (f.data_field_def_id IS NOT NULL OR qp.quality_input_category_id = 1)
          ORDER BY qp.quality_function_parameter_id LIMIT 1)$$

-- Per message and quality definition: the counts of warnings (severity 2) and errors (3) and the
-- hours spent in each, a log row's severity lasting until the definition's next row (or now).
CREATE PROCEDURE get_qaqc_summary(IN cutoff_timestamp DATETIME(6), IN ignored_quality_definition_ids TEXT)
BEGIN
  SELECT t.message_definition_id, t.quality_definition_id,
         MAX(t.last_severity_id) AS last_severity_id, MAX(t.`timestamp`) AS last_transition_timestamp,
         SUM(t.quality_severity_id = 2) AS warning_count, SUM(t.quality_severity_id = 3) AS error_count,
         IFNULL(SUM(CASE WHEN t.quality_severity_id = 2 THEN TIMESTAMPDIFF(SECOND, t.`timestamp`, t.until_timestamp) END), 0) / 3600 AS total_warning_time_hours,
         IFNULL(SUM(CASE WHEN t.quality_severity_id = 3 THEN TIMESTAMPDIFF(SECOND, t.`timestamp`, t.until_timestamp) END), 0) / 3600 AS total_error_time_hours
  FROM (SELECT l.*,
               IFNULL(LEAD(l.`timestamp`) OVER (PARTITION BY l.quality_definition_id ORDER BY l.`timestamp`, l.quality_log_id), UTC_TIMESTAMP(6)) AS until_timestamp,
               FIRST_VALUE(l.quality_severity_id) OVER (PARTITION BY l.quality_definition_id ORDER BY l.`timestamp` DESC, l.quality_log_id DESC) AS last_severity_id,
               quality_definition_message_id(l.quality_definition_id) AS message_definition_id
        FROM quality_log l
        WHERE l.`timestamp` >= cutoff_timestamp
          AND NOT FIND_IN_SET(CONCAT('''', l.quality_definition_id, ''''), IFNULL(ignored_quality_definition_ids, ''))) t
  WHERE t.message_definition_id IS NOT NULL
  GROUP BY t.message_definition_id, t.quality_definition_id;
END$$

CREATE PROCEDURE get_qaqc_for_message(IN cutoff_timestamp DATETIME(6), IN ignored_quality_definition_ids TEXT, IN message_definition_ids TEXT, IN data_field_def_ids TEXT)
BEGIN
  SELECT t.* FROM (
    SELECT l.quality_log_id, l.`timestamp`, l.quality_definition_id, d.display_name, l.quality_function_id, l.quality_severity_id,
           quality_definition_message_id(l.quality_definition_id) AS message_definition_id,
           (SELECT qp.parameter_input_id FROM quality_parameter qp JOIN data_field_definition f ON f.data_field_def_id = qp.parameter_input_id
             WHERE qp.quality_definition_id = l.quality_definition_id ORDER BY qp.quality_function_parameter_id LIMIT 1) AS data_field_def_id,
           l.message_value, l.log_value
    FROM quality_log l
    JOIN quality_definition d ON d.quality_definition_id = l.quality_definition_id
    WHERE l.`timestamp` >= cutoff_timestamp
      AND NOT FIND_IN_SET(CONCAT('''', l.quality_definition_id, ''''), IFNULL(ignored_quality_definition_ids, ''))) t
  WHERE (IFNULL(message_definition_ids, '') IN ('', '*') OR FIND_IN_SET(CONCAT('''', t.message_definition_id, ''''), message_definition_ids))
    AND (IFNULL(data_field_def_ids, '') IN ('', '*') OR FIND_IN_SET(CONCAT('''', t.data_field_def_id, ''''), data_field_def_ids))
  ORDER BY t.`timestamp`, t.quality_log_id;
END$$

-- Quality function 7 is the time source monitor; its log value holds the measured offset.
CREATE PROCEDURE get_qaqc_timeserver_history(IN cutoff_timestamp DATETIME(6), IN ignored_quality_definition_ids TEXT)
BEGIN
  SELECT l.quality_log_id, l.log_value AS data_as_string, l.`timestamp`, l.quality_severity_id, l.quality_definition_id, d.display_name,
         l.quality_function_id,
         (SELECT qp.parameter_input_id FROM quality_parameter qp JOIN physical_device p ON p.physical_device_id = qp.parameter_input_id
           WHERE qp.quality_definition_id = l.quality_definition_id LIMIT 1) AS physical_device_id,
         l.message_value
  FROM quality_log l JOIN quality_definition d ON d.quality_definition_id = l.quality_definition_id
  WHERE l.quality_function_id = 7 AND l.`timestamp` >= cutoff_timestamp
    AND NOT FIND_IN_SET(CONCAT('''', l.quality_definition_id, ''''), IFNULL(ignored_quality_definition_ids, ''))
  ORDER BY l.`timestamp`, l.quality_log_id;
END$$

CREATE PROCEDURE get_qaqc_history(IN cutoff_timestamp DATETIME(6), IN ignored_quality_definition_ids TEXT, IN message_definition_ids TEXT, IN data_field_def_ids TEXT)
BEGIN
  SELECT t.quality_log_id, t.data_as_string, t.`timestamp`, t.quality_severity_id, t.quality_definition_id, t.display_name,
         t.quality_function_id, t.message_definition_id, t.message_id, t.message_value
  FROM (
    SELECT l.quality_log_id, l.log_value AS data_as_string, l.`timestamp`, l.quality_severity_id, l.quality_definition_id, d.display_name,
           l.quality_function_id, quality_definition_message_id(l.quality_definition_id) AS message_definition_id,
           l.message_id, l.message_value,
           (SELECT qp.parameter_input_id FROM quality_parameter qp JOIN data_field_definition f ON f.data_field_def_id = qp.parameter_input_id
             WHERE qp.quality_definition_id = l.quality_definition_id ORDER BY qp.quality_function_parameter_id LIMIT 1) AS data_field_def_id
    FROM quality_log l
    JOIN quality_definition d ON d.quality_definition_id = l.quality_definition_id
    WHERE l.`timestamp` >= cutoff_timestamp
      AND NOT FIND_IN_SET(CONCAT('''', l.quality_definition_id, ''''), IFNULL(ignored_quality_definition_ids, ''))) t
  WHERE (IFNULL(message_definition_ids, '') IN ('', '*') OR FIND_IN_SET(CONCAT('''', t.message_definition_id, ''''), message_definition_ids))
    AND (IFNULL(data_field_def_ids, '') IN ('', '*') OR FIND_IN_SET(CONCAT('''', t.data_field_def_id, ''''), data_field_def_ids))
  ORDER BY t.`timestamp`, t.quality_log_id;
END$$

-- The next messages after the token (the last message_id handed out; '' or NULL starts at the
-- first), at most take_limit_in of them; new_token_out is the last id returned, or the old token.
CREATE PROCEDURE get_qaqc_messages(IN processed_token_in VARCHAR(64), IN take_limit_in INT, OUT new_token_out VARCHAR(64))
BEGIN
  DECLARE last_id BIGINT UNSIGNED DEFAULT CAST(IFNULL(NULLIF(processed_token_in, ''), '0') AS UNSIGNED);
  DECLARE batch_last_id BIGINT UNSIGNED;
  SET batch_last_id = (SELECT MAX(b.message_id) FROM (SELECT m.message_id FROM message m WHERE m.message_id > last_id
                                                      ORDER BY m.message_id LIMIT take_limit_in) b);
  SELECT m.message_definition_id, m.message_id, m.message_value, m.`timestamp` FROM message m
  WHERE m.message_id > last_id AND m.message_id <= IFNULL(batch_last_id, last_id) ORDER BY m.message_id;
  SET new_token_out = CAST(IFNULL(batch_last_id, last_id) AS CHAR);
END$$

-- temp_data_only = 1 removes only the running values of an event (meta item values with their
-- summary sources, output values); 0 removes the event and all its records.
CREATE PROCEDURE delete_event_data(IN event_id_in CHAR(36), IN temp_data_only TINYINT(1))
BEGIN
  DELETE s FROM event_metaitem_summary_source s JOIN event_metaitem_value v ON v.event_metaitem_value_id = s.event_metaitem_value_id
  WHERE v.event_id = event_id_in;
  DELETE FROM event_metaitem_value WHERE event_id = event_id_in;
  DELETE FROM event_output_value WHERE event_id = event_id_in;
  IF NOT temp_data_only THEN
    DELETE FROM event_trigger_record WHERE event_id = event_id_in;
    DELETE FROM event_diagnostics_log WHERE event_id = event_id_in;
    DELETE FROM event_data_store WHERE event_id = event_id_in;
  END IF;
END$$

DELIMITER ;

-- Reference rows: the lookup rows the code reads whole, by name or by fixed id, one ship, and the
-- administrator (user admin, password Callarel-admin1, stored as an ASP.NET Identity 2 hash).
-- Ids 0 are real ids in some lookup tables.
SET SESSION sql_mode = CONCAT(@@sql_mode, ',NO_AUTO_VALUE_ON_ZERO');

INSERT INTO app_configuration (app_configuration_id, configuration_timestamp, database_version, configuration_comments) VALUES
  (161, UTC_TIMESTAMP(6), '20231016-1', 'Database created by db/callarel.sql.');

INSERT INTO config_xml_schema_def (config_xml_schema_def_id, xml_schema_definition, xml_schema_version, xml_schema_description, is_current_schema_version) VALUES
  (1, '<xs:schema xmlns:xs="http://www.w3.org/2001/XMLSchema"><xs:element name="device_configuration"><xs:complexType><xs:sequence><xs:any minOccurs="0" maxOccurs="unbounded" processContents="skip"/></xs:sequence><xs:anyAttribute processContents="skip"/></xs:complexType></xs:element></xs:schema>',
   '1.0', 'Device configuration XML', 1);

INSERT INTO ship (ship_id, ship_code, ship_name, working_configuration_status_id) VALUES (1, 'SHIP1', 'Ship One', 0);

INSERT INTO app_settings (setting_key, setting_value) VALUES
  ('CurrentShipID', '1'),
  ('DefaultCALLARELFolder', '/var/lib/callarel'),
  ('DatabaseServerName', 'localhost'),
  ('ShoreWebBaseUrl', 'http://127.0.0.1/'),
  ('NCEI.FTP.Host', '127.0.0.1'),
  ('SMTP.Host', '127.0.0.1'),
  ('SMTP.Port', '25'),
  -- Raw file names: 0 is the date first (AppSettingsRepository.GetOutputFileName).
  ('OutputFileNameFormat', '0'),
  ('SubsystemEnabled_FSDB', 'False'),
  ('SubsystemEnabled_NCEI', 'False'),
  ('SubsystemEnabled_SAMOS', 'False'),
  ('SubsystemEnabled_TSG', 'False'),
  -- The installer's choice (042); the Scheduler (072) starts the tasks of this role.
  ('ServerSetupType', 'SingleMachine');

-- Ids as 015 TemplateRightsForUser (1 reads, 2 writes) and 020 (2 ReadWrite) use them; a template
-- with no other-users permission stores 0.
INSERT INTO permission (permission_id, permission_name) VALUES (0, 'None'), (1, 'Read'), (2, 'ReadWrite');

-- System, Developer and Administrator keep the ids 020 (EditableTemplateRepository) checks for.
INSERT INTO role (role_id, role_name, is_user_assignable) VALUES
  ('00000000-5c55-0000-7653-000000000000', 'System', 0),
  ('00000000-5c55-0000-7653-000000000010', 'Developer', 1),
  ('00000000-5c55-0000-7653-000000000020', 'Scientist', 1),
  ('00000000-5c55-0000-7653-000000000030', 'Technician', 1),
  ('00000000-5c55-0000-7653-000000000040', 'Operator', 1),
  ('00000000-5c55-0000-7653-000000000050', 'Administrator', 1);

INSERT INTO `user` (user_id, user_name, password_hash, email, security_stamp, email_confirmed, lockout_enabled, access_failed_count) VALUES
  ('0a9b8c7d-0001-4000-8000-000000000001', 'admin', 'AFwvDpp7MdTIahng87LXRY6Vjno1tw3YazC4gIcdZH7/PF1F9NfnD0MvpHYuY/rSNA==',
   'admin@localhost', '3c5e7a91-2b4d-4f60-8e1a-9d0c2b4f6a81', 1, 0, 0),
-- The system account (ReferenceModel.SYSTEM_Account_UserID) owns system templates; it has no password.
  ('c1492d44-41e9-47e2-b8fc-ee7a1908c708', 'system', NULL, NULL, '8f0e2d4c-6b1a-4e39-9c57-1a2b3c4d5e6f', 0, 0, 0);
INSERT INTO user_role (user_id, role_id) VALUES
  ('c1492d44-41e9-47e2-b8fc-ee7a1908c708', '00000000-5c55-0000-7653-000000000000'),
  ('0a9b8c7d-0001-4000-8000-000000000001', '00000000-5c55-0000-7653-000000000000'),
  ('0a9b8c7d-0001-4000-8000-000000000001', '00000000-5c55-0000-7653-000000000010'),
  ('0a9b8c7d-0001-4000-8000-000000000001', '00000000-5c55-0000-7653-000000000050');

INSERT INTO sensor_interface_type (sensor_interface_type_id, sensor_interface_type_name, sensor_interface_type_desc) VALUES
  (1, 'COM', 'A sensor on a serial (COM) port that sends data on its own.'),
  (2, 'Polled COM', 'A sensor on a serial (COM) port that sends data when prompted.'),
  (3, 'Network', 'A sensor that sends data over the network.'),
  (4, 'Manual', 'Data entered by hand.'),
  (5, 'Derived', 'Data calculated from other data.'),
  (6, 'SAMOS Derived', 'Averages calculated for SAMOS.');
INSERT INTO message_type (message_type_id, message_type_name, message_type_desc) VALUES
  (1, 'NMEA 0183', 'An NMEA 0183 sentence.'), (2, 'Delimited', 'Fields separated by delimiters.'),
  (3, 'Fixed', 'Fields at fixed character positions.'), (4, 'Derived', 'A calculated message.');
INSERT INTO data_field_type (data_field_type_id, data_field_type_name, data_field_type_desc) VALUES
  (1, 'Fixed', 'A field at fixed character positions.'), (2, 'Delimited', 'A field by its position between delimiters.'),
  (3, 'Derived', 'A calculated field.');

-- Angle 2 (048/049/046 directions), Temperature 26 (046 UnitsTypes), Time Duration 27 (049 SAMOS time spans).
INSERT INTO units_type (units_type_id, units_type_name) VALUES
  (0, 'None'), (1, 'Other'), (2, 'Angle'), (3, 'Speed'), (5, 'Pressure'), (6, 'Conductivity'),
  (7, 'Precipitation Rate'), (26, 'Temperature'), (27, 'Time Duration');
-- Ids as CALLAREL.Units.UnitsConverterCollection (043) and the SAMOS averages (049) use them.
INSERT INTO units (units_id, units_name, units_symbol, units_type_id) VALUES
  (1, 'Other', 'Other', 1), (2, 'None', 'None', 0), (4, 'degree', 'deg', 2),
  (5, 'kilometer per hour', 'km/h', 3), (6, 'knot', 'kn', 3), (7, 'meter per second', 'm/s', 3),
  (8, 'centimeter per second', 'cm/s', 3), (9, 'meter per minute', 'm/min', 3), (10, 'foot per second', 'ft/s', 3),
  (11, 'foot per minute', 'ft/min', 3), (14, 'degree Celsius', 'degC', 26), (15, 'degree Fahrenheit', 'degF', 26),
  (16, 'degree Rankine', 'degR', 26), (17, 'bar', 'bar', 5), (18, 'millibar', 'mbar', 5), (19, 'decibar', 'dbar', 5),
  (20, 'hectopascal', 'hPa', 5), (21, 'kilopascal', 'kPa', 5), (22, 'pound (force) per square inch', 'psi', 5),
  (23, 'millisiemens per centimeter', 'mS/cm', 6), (24, 'siemens per meter', 'S/m', 6),
  (25, 'microsiemens per centimeter', 'uS/cm', 6), (26, 'millimeter per hour', 'mm/h', 7), (27, 'inch per hour', 'in/h', 7),
  (34, 'kelvin', 'K', 26), (73, 'second', 's', 27);

-- Data field categories: the names 066 (DataFieldParserFactory), 015 and 048 compare against, at the
-- ids the code fixes: 2 speed over ground, 6/7 latitude/longitude (061 GISDataManager, 048, 049),
-- 13 Time (025, 040), 16/17 true wind (013), 19/20/21 the "other" items (048 ReferenceModel),
-- 32 for an unknown name (048 DataFieldDefinitionModel), 33 the geographic point (003, 009, 061).
-- Data hub sources where the code reads a category's source: GIS (2, 6, 7, 33; 059 fixes those of
-- 6 and 7) and the TSG sea surface temperature (056); SAMOS designators the SAMOS code reads (049):
-- the code's own for date, time and wind, the SAMOS format's for the scalar categories it averages.
INSERT INTO data_field_category (data_field_cat_id, data_field_cat_name, data_hub_source_id, samos_designator) VALUES
  (1, 'Depth', NULL, NULL), (2, 'Speed Over Ground', '09d7f090-c3b8-456a-b69f-50d09670fd49', 'PL_SPD'),
  (3, 'Course Over Ground True', NULL, NULL), (4, 'Course Over Ground Magnetic', NULL, NULL), (5, 'Heading True', NULL, NULL),
  (6, 'Latitude', '852829d4-26e1-4edf-8797-f8eae03e6b64', NULL), (7, 'Longitude', 'b53a7df4-17a3-4308-970d-9a1867926834', NULL),
  (8, 'Heading Magnetic', NULL, NULL), (9, 'Datetime', NULL, 'DT'), (10, 'Atmospheric Pressure', NULL, 'P'),
  (11, 'Air Temperature', NULL, 'T'), (12, 'Relative Humidity', NULL, 'RH'), (13, 'Time', NULL, 'TM'),
  (14, 'Relative Wind Direction', NULL, 'WD'), (15, 'Relative Wind Speed', NULL, 'WS'),
  (16, 'True Wind Direction', NULL, 'TI'), (17, 'True Wind Speed', NULL, 'TW'),
  (18, 'Sea Surface Temperature', 'e48e4834-a99d-4684-b871-2659599512f7', 'TS'), (19, 'Other -- Integer', NULL, NULL), (20, 'Other -- Decimal', NULL, NULL),
  (21, 'Other', NULL, NULL), (22, 'Wet Bulb Temperature', NULL, NULL), (23, 'Dew Point Temperature', NULL, 'TD'),
  (24, 'Speed Over Water', NULL, NULL), (25, 'Water Temperature', NULL, NULL), (26, 'Water Conductivity', NULL, 'CNDC'),
  (27, 'Water Salinity', NULL, 'SSPS'), (28, 'Shortwave Radiation', NULL, 'RAD_SW'), (29, 'Longwave Radiation', NULL, 'RAD_LW'),
  (30, 'Rain Rate', NULL, 'RRATE'), (31, 'Count', NULL, NULL), (32, 'Unspecified', NULL, NULL),
  (33, 'Geographic Point', 'db542e85-b12b-4df4-9069-a91cd6ed59a6', NULL), (34, 'Specific Humidity', NULL, 'SPH'), (35, 'Bearing True', NULL, NULL),
  (36, 'Bearing Magnetic', NULL, NULL), (37, 'Water Speed', NULL, NULL), (38, 'Sound Velocity', NULL, NULL);
-- Standard units of a category, by units type.
INSERT INTO data_field_category_units_type (data_field_cat_id, units_type_id) VALUES
  (2, 3), (15, 3), (17, 3), (24, 3), (37, 3),
  (3, 2), (4, 2), (5, 2), (8, 2), (14, 2), (16, 2), (35, 2), (36, 2),
  (10, 5), (11, 26), (18, 26), (22, 26), (23, 26), (25, 26), (26, 6), (30, 7);
-- Format names as 066 DataFieldParserFactory parses them; 1 is the one derived fields use (049, 078).
INSERT INTO latitude_format (latitude_format_id, latitude_format_name, priority) VALUES
  (1, 'Decimal Degrees', 1), (2, 'Degrees-Minutes', 2), (3, 'Degrees-Minutes-Seconds', 3);
INSERT INTO longitude_format (longitude_format_id, longitude_format_name, priority) VALUES
  (1, 'Decimal Degrees', 1), (2, 'Degrees-Minutes', 2), (3, 'Degrees-Minutes-Seconds', 3);
INSERT INTO datetime_value_format (datetime_value_format_id, datetime_value_format_name, dotnet_format_string) VALUES
  (1, 'ddMMyy', 'ddMMyy'), (2, 'MMddyy', 'MMddyy'), (3, 'yyyyddd', 'yyyyddd');
-- TimeSpan formats (066 TimeSpanCategoryDataParser), '|' between them.
INSERT INTO time_value_format (time_value_format_id, time_value_format_name, dotnet_format_string) VALUES
  (1, 'HHmmss.f', 'hhmmss|hhmmss\\.f|hhmmss\\.ff|hhmmss\\.fff');
INSERT INTO precision_ref (numeric_precision) VALUES (0), (1), (2), (3), (4), (5), (6), (7), (8), (9), (10);
INSERT INTO press_adjusted_to_sea_level (press_adjusted_to_sea_level_id, press_adjusted_to_sea_level_name) VALUES (1, 'Unknown'), (2, 'Yes'), (3, 'No');
INSERT INTO radiometer_direction (radiometer_direction_id, radiometer_direction_name) VALUES (1, 'Unknown'), (2, 'Upward'), (3, 'Downward');
-- The wind direction conventions 048 DataFieldDefinitionModel asks for (FROM or TO which the wind blows)
-- and 039 DeviceMetaInformation records (toward or from).
INSERT INTO wind_dir_convention (wind_dir_convention_id, wind_dir_convention_name, wind_dir_convention_desc) VALUES
  (1, 'From', 'The direction from which the wind is blowing'), (2, 'Toward', 'The direction toward which the wind is blowing');
-- Names as 047 SensorInterfaceFactory opens them; id 3 is UDP Broadcast, as 048 NetworkInterfaceModel reads it.
INSERT INTO network_protocol (network_protocol_id, network_protocol_name) VALUES (1, 'UDP'), (2, 'TCP'), (3, 'UDP Broadcast');
INSERT INTO time_server_protocol (time_server_protocol_id, time_server_protocol_name) VALUES (1, 'NTP');
-- Delimiters and terminators by their ASCII code, which is also their id (048 MessageDefinitionModel
-- stores the id as the code).
INSERT INTO ascii_character (ascii_character_id, character_name, char_ascii_code) VALUES
  (9, 'Tab', 9), (10, 'LF', 10), (13, 'CR', 13), (32, 'Space', 32), (44, ',', 44), (59, ';', 59);

-- Serial settings: the ids 027 maps System.IO.Ports values to.
INSERT INTO parity (parity_id, parity_name, priority) VALUES (1, 'Odd', 2), (2, 'Even', 3), (3, 'None', 1), (4, 'Mark', 4), (5, 'Space', 5);
INSERT INTO stop_bits (stop_bits_id, stop_bits_name, priority) VALUES (1, '1', 1), (2, '2', 2), (3, '1.5', 3);
INSERT INTO flow_control (flow_control_id, flow_control_name, priority) VALUES
  (1, 'None', 1), (2, 'Request-to-Send (RTS)', 2), (3, 'XON/XOFF', 3), (4, 'RTS and XON/XOFF', 4);
INSERT INTO baud_rate_ref (baud_rate, priority) VALUES
  (4800, 1), (9600, 2), (19200, 3), (38400, 4), (57600, 5), (115200, 6), (2400, 7), (1200, 8);
INSERT INTO data_bits_ref (data_bits, priority) VALUES (8, 1), (7, 2), (6, 3), (5, 4);
INSERT INTO ignore_port_reason (ignore_port_reason_id, ignore_reason) VALUES
  (1, 'Ignored by user'), (2, 'In use'), (3, 'Locked by template');

INSERT INTO sentence_label (sentence_label_id, sentence_label_value, sentence_label_desc) VALUES (1, 'Other', 'Other');
-- The derived sentence label the configuration models read by fixed id (048/049).
INSERT INTO sentence_label (sentence_label_id, sentence_label_value, sentence_label_desc) VALUES (2, '$DERIV', 'Derived'), (3, '$GPGLL', 'Geographic position');
-- Proprietary sentences, which the configuration editor lets a sensor interface hold any number of
-- (078 CFE ConfigModel Add, CALLAREL.Core.Enums.SentenceLabel.Proprietary).
INSERT INTO sentence_label (sentence_label_id, sentence_label_value, sentence_label_desc) VALUES (4, '$P', 'Proprietary');
INSERT INTO sentence_label_type (sentence_label_type_id, label_type, label_type_desc) VALUES (1, 'GLL', 'Geographic position');
INSERT INTO config_model_template_type (config_model_template_type_id, config_model_template_type_name, config_model_template_type_desc) VALUES (1, 'NMEA Message Definition', 'NMEA 0183 message definition');
-- GLL fields; the optional FAA mode indicator (position 7) is added only when a sample sentence has it.
-- Latitude and longitude take their hemisphere from positions 2 and 4 (lat_lon_direction_field_position,
-- which 066 reads as "value,N|S|E|W"), so the template has no separate direction fields to conflict with them.
INSERT INTO config_model_template (config_model_template_id, config_model_template_type_id, template_name, template_desc, template_xml, sentence_label_type_id, sentence_label_id) VALUES
  (1, 1, 'GLL', 'Geographic position, latitude / longitude', '<config_model_template><has_optional_faa_mode_ind>true</has_optional_faa_mode_ind><message_definition><name>-$GPGLL</name><message_type>NMEA 0183</message_type><display_name>[Message Definition Display Name]</display_name><field_delimiters><delimiter_ascii_code>44</delimiter_ascii_code></field_delimiters><is_enabled>1</is_enabled><is_logged>0</is_logged><termination_character><termination_char_ascii_code>10</termination_char_ascii_code></termination_character><is_relay_via_udp_broadcast>0</is_relay_via_udp_broadcast><display_order>1</display_order><sentence_label>$GPGLL</sentence_label><other_sentence_label /><is_extended_label>0</is_extended_label><data_field_definition data_field_def_id="a5ae3ded-5e24-477d-8827-ebe6d7d82e66"><name>-[Message Definition Display Name] Latitude</name><data_field_type>Delimited</data_field_type><display_name>[Message Definition Display Name] Latitude</display_name><data_field_category>Latitude</data_field_category><other_data_field_category /><units>None</units><other_units /><latitude_format>Degrees-Minutes</latitude_format><is_eligible_base_data_field>0</is_eligible_base_data_field><is_included_as_ref_data_source_for_cat>1</is_included_as_ref_data_source_for_cat><reference_order_in_cat>999</reference_order_in_cat><is_excluded_from_samos>0</is_excluded_from_samos><display_order>1</display_order><data_field_position>1</data_field_position><lat_lon_direction_field_position>2</lat_lon_direction_field_position></data_field_definition><data_field_definition data_field_def_id="d89d6457-2aa0-49e8-b811-ef3eb4ab0a73"><name>-[Message Definition Display Name] Longitude</name><data_field_type>Delimited</data_field_type><display_name>[Message Definition Display Name] Longitude</display_name><data_field_category>Longitude</data_field_category><other_data_field_category /><units>None</units><other_units /><longitude_format>Degrees-Minutes</longitude_format><is_eligible_base_data_field>0</is_eligible_base_data_field><is_included_as_ref_data_source_for_cat>1</is_included_as_ref_data_source_for_cat><reference_order_in_cat>999</reference_order_in_cat><is_excluded_from_samos>0</is_excluded_from_samos><display_order>3</display_order><data_field_position>3</data_field_position><lat_lon_direction_field_position>4</lat_lon_direction_field_position></data_field_definition><data_field_definition data_field_def_id="72836a5d-0fbe-45f9-b554-48c5d9f3c4ca"><name>-[Message Definition Display Name] Time</name><data_field_type>Delimited</data_field_type><display_name>[Message Definition Display Name] Time</display_name><data_field_category>Time</data_field_category><other_data_field_category /><units>None</units><other_units /><time_value_format>HHmmss.f</time_value_format><is_eligible_base_data_field>0</is_eligible_base_data_field><is_included_as_ref_data_source_for_cat>1</is_included_as_ref_data_source_for_cat><reference_order_in_cat>999</reference_order_in_cat><is_excluded_from_samos>0</is_excluded_from_samos><display_order>5</display_order><data_field_position>5</data_field_position></data_field_definition><data_field_definition data_field_def_id="a197c01a-c033-4ca0-a36e-de70e0dd46d7"><name>-[Message Definition Display Name] Status</name><data_field_type>Delimited</data_field_type><display_name>[Message Definition Display Name] Status</display_name><data_field_category>Other</data_field_category><other_data_field_category /><units>None</units><other_units /><is_eligible_base_data_field>0</is_eligible_base_data_field><is_included_as_ref_data_source_for_cat>1</is_included_as_ref_data_source_for_cat><reference_order_in_cat>999</reference_order_in_cat><is_excluded_from_samos>0</is_excluded_from_samos><display_order>6</display_order><data_field_position>6</data_field_position></data_field_definition><data_field_definition data_field_def_id="0502a433-ed98-4f90-84c5-196678309045"><name>-[Message Definition Display Name] Mode Indicator</name><data_field_type>Delimited</data_field_type><display_name>[Message Definition Display Name] Mode Indicator</display_name><data_field_category>Other</data_field_category><other_data_field_category /><units>None</units><other_units /><is_eligible_base_data_field>0</is_eligible_base_data_field><is_included_as_ref_data_source_for_cat>1</is_included_as_ref_data_source_for_cat><reference_order_in_cat>999</reference_order_in_cat><is_excluded_from_samos>0</is_excluded_from_samos><display_order>7</display_order><data_field_position>7</data_field_position></data_field_definition></message_definition></config_model_template>', 1, NULL);
-- Physical device types: 23 Time Server (078 QAQC time sources), GNSS by name (048 validation);
-- the TSG instruments, their maker and models at the ids 056 (Constants) selects them by.
INSERT INTO physical_device_type (physical_device_type_id, physical_device_type_name, physical_device_cat_node_id, sensor_interface_cat_node_id, has_subtype_table) VALUES
  (1, 'Other', '2d6b1f30-0001-4000-8000-000000000001', '2d6b1f30-0002-4000-8000-000000000001', 0),
  (3, 'SBE 45', '2d6b1f30-0001-4000-8000-000000000003', '2d6b1f30-0002-4000-8000-000000000003', 0),
  (4, 'SBE 38', '2d6b1f30-0001-4000-8000-000000000004', '2d6b1f30-0002-4000-8000-000000000004', 0),
  (5, 'GNSS', '2d6b1f30-0001-4000-8000-000000000005', '2d6b1f30-0002-4000-8000-000000000005', 0),
  (23, 'Time Server', '2d6b1f30-0001-4000-8000-000000000023', '2d6b1f30-0002-4000-8000-000000000023', 1);
INSERT INTO manufacturer (manufacturer_id, manufacturer_name) VALUES (1, 'Other'), (2, 'Sea-Bird Electronics, Inc.');
INSERT INTO model (model_id, manufacturer_id, physical_device_type_id, model_name) VALUES
  (1, 1, 1, 'Other'), (2, 2, 3, 'TSG'), (3, 2, 3, 'SBE 45'), (4, 2, 4, 'SBE 38'), (5, 2, 1, 'Other');
UPDATE manufacturer SET other_model_id = 1 WHERE manufacturer_id = 1;
UPDATE manufacturer SET other_model_id = 5 WHERE manufacturer_id = 2;
INSERT INTO user_editable_ref_table (ref_table_name, table_pk_column_name, table_value_column_name) VALUES
  ('data_field_category', 'data_field_cat_id', 'data_field_cat_name'), ('units', 'units_id', 'units_name'),
  ('sentence_label', 'sentence_label_id', 'sentence_label_value'), ('physical_device_type', 'physical_device_type_id', 'physical_device_type_name'),
  ('manufacturer', 'manufacturer_id', 'manufacturer_name'), ('model', 'model_id', 'model_name');

-- Derived calculations: categories and functions as 046 (Contract.cs FunctionCategory and
-- CalculationFunction) numbers them, category names as 046 compares them, function names as the
-- 021 methods the expressions call (078 compares them); the parameters 049 (SAMOS averages) and
-- 046 (15, the relative wind direction of TrueWind) use by id.
INSERT INTO calculation_function_category (function_category_id, function_category_name) VALUES
  (1, 'statistical'), (2, 'vector'), (3, 'statistical sample'), (4, 'polar statistical'), (5, 'polar statistical sample'), (6, 'array');
INSERT INTO calculation_function (function_id, function_category_id, function_name, display_name) VALUES
  (1, 1, 'Average', 'Average'), (2, 3, 'Average', 'Average (samples)'), (3, 4, 'PolarAverage', 'Polar Average'),
  (4, 5, 'PolarAverage', 'Polar Average (samples)'), (5, 2, 'TrueWind', 'True Wind'), (6, 2, 'VectorAverage', 'Vector Average'),
  (7, 2, 'VectorAverage', 'Vector Average (samples)'), (8, 1, 'StandardDeviation', 'Standard Deviation'),
  (9, 3, 'StandardDeviation', 'Standard Deviation (samples)'), (10, 1, 'Kurtosis', 'Kurtosis'), (11, 3, 'Kurtosis', 'Kurtosis (samples)'),
  (12, 1, 'Skewness', 'Skewness'), (13, 3, 'Skewness', 'Skewness (samples)'), (14, 1, 'PearsonCorrelation', 'Pearson Correlation'),
  (15, 3, 'PearsonCorrelation', 'Pearson Correlation (samples)'), (16, 1, 'Min', 'Minimum'), (17, 3, 'Min', 'Minimum (samples)'),
  (18, 1, 'Max', 'Maximum'), (19, 3, 'Max', 'Maximum (samples)'), (20, 1, 'SeaLevelPressure', 'Sea Level Pressure'),
  (21, 1, 'HeatIndex', 'Heat Index'), (22, 1, 'LinearEquation', 'Linear Equation');
INSERT INTO calculation_function_parameter (function_parameter_id, function_id, parameter_name, parameter_position, units_type_id, is_series, is_datafield, display_name) VALUES
  (1, 1, 'series', 1, 1, 1, 1, 'Series'), (2, 1, 'timeSpan', 2, 27, 0, 0, 'Time Span'), (3, 1, 'timeSpanUnits', 3, 0, 0, 0, 'Time Span Units'),
  (4, 2, 'series', 1, 1, 1, 1, 'Series'), (5, 2, 'sampleSize', 2, 0, 0, 0, 'Sample Size'),
  (6, 3, 'series', 1, 2, 1, 1, 'Series'), (7, 3, 'timeSpan', 2, 27, 0, 0, 'Time Span'), (8, 3, 'timeSpanUnits', 3, 0, 0, 0, 'Time Span Units'),
  (9, 4, 'series', 1, 2, 1, 1, 'Series'), (10, 4, 'sampleSize', 2, 0, 0, 0, 'Sample Size'),
  (11, 5, 'sog', 1, 3, 0, 1, 'Speed over ground'), (12, 5, 'cog', 2, 2, 0, 1, 'Course over ground'), (13, 5, 'heading', 3, 2, 0, 1, 'Heading'),
  (14, 5, 'relativeWindSpeed', 4, 3, 0, 1, 'Relative wind speed'), (15, 5, 'relativeWindDirection', 5, 2, 0, 1, 'Relative wind direction'),
  (16, 6, 'magnitude', 1, 1, 1, 1, 'Series magnitude'), (17, 6, 'direction', 2, 2, 1, 1, 'Series direction name');
INSERT INTO ref_data_source_setting_reason (ref_data_source_setting_reason_id, setting_reason_name) VALUES
  (1, 'Configuration Publish'), (2, 'Message Failover'), (3, 'Failed Message Restoration');

-- Quality control: ids as the enums of 040 (QualityFunctions, QualitySeverities, QualityInputCategories, QualityAlertTypes).
INSERT INTO quality_function (quality_function_id, quality_function_name) VALUES
  (1, 'Sync'), (2, 'Range'), (3, 'Delta'), (4, 'Timeout'), (5, 'Custom'), (6, 'NMEACheck'), (7, 'Timesource');
INSERT INTO quality_severity (quality_severity_id, quality_severity_name) VALUES (0, 'Initialized'), (1, 'Normal'), (2, 'Warning'), (3, 'Error');
INSERT INTO quality_input_category (quality_input_category_id, quality_input_category_name) VALUES
  (0, 'NotDefined'), (1, 'Message'), (2, 'DataField'), (3, 'Number'), (4, 'String'), (5, 'QualityDataField'), (6, 'Custom'),
  (7, 'TimeoutDuration'), (8, 'TimeServer');
INSERT INTO quality_alert_type (quality_alert_type_id, quality_alert_type_name) VALUES
  (1, 'SMS'), (2, 'Email'), (3, 'PopUp'), (4, 'Audible'), (5, 'Visual'), (6, 'TCP');

-- NetCDF export: ids as the enums of 064.
INSERT INTO netcdf_export_status (netcdf_export_status_id, status) VALUES
  (1, 'Ready'), (2, 'Processing'), (3, 'CompletedSuccessfully'), (4, 'CompletedWithException'), (5, 'WaitingOnChildren'), (6, 'Cancelled');
INSERT INTO netcdf_export_type (netcdf_export_type_id, type) VALUES (1, 'User'), (2, 'Stream'), (3, 'System'), (4, 'Child');
INSERT INTO netcdf_export_format (netcdf_export_format_id, name) VALUES (1, 'NetCDF'), (2, 'RawFile');

-- Display templates: the model and view model classes of 015 (id 5 events, 9 screen layouts, 22 custom
-- messages; widgets from 24; 078 takes type 10 for a screen layout window, which has no template).
INSERT INTO template_type (template_type_id, template_type_name, template_model_type, template_model_assembly, template_viewmodel_type, template_viewmodel_assembly, is_widget_layoutable) VALUES
  (1, 'Real Time Display', 'CALLAREL.TemplateManagerModel.TemplateModels.RealTimeDisplayTemplate', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.RealTimeDisplayTemplateViewModel', 'CALLAREL.TemplateManagerModel', 1),
  (2, 'Data Display', 'CALLAREL.TemplateManagerModel.TemplateModels.DataDisplayTemplate', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.DataDisplayTemplateViewModel', 'CALLAREL.TemplateManagerModel', 1),
  (3, 'Chart', 'CALLAREL.TemplateManagerModel.TemplateModels.ChartTemplate', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.Charts.ChartControl', 'CALLAREL.TemplateManagerModel', 1),
  (4, 'Radial Gauge', 'CALLAREL.TemplateManagerModel.TemplateModels.RadialGaugeTemplate', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.Gauges.RadialGaugeControl', 'CALLAREL.TemplateManagerModel', 1),
  (5, 'Event', 'CALLAREL.TemplateManagerModel.TemplateModels.EventTemplate', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.EventTemplateViewModel', 'CALLAREL.TemplateManagerModel', 0),
  (6, 'Manual Interface', 'CALLAREL.TemplateManagerModel.TemplateModels.ManualInterfaceTemplate', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.ManualInterfaceViewModel', 'CALLAREL.TemplateManagerModel', 0),
  (7, 'Linear Gauge', 'CALLAREL.TemplateManagerModel.TemplateModels.LinearGaugeTemplate', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.Gauges.LinearGaugeControl', 'CALLAREL.TemplateManagerModel', 1),
  (8, 'Numeric Gauge', 'CALLAREL.TemplateManagerModel.TemplateModels.NumericGaugeTemplate', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.Gauges.NumericGaugeControl', 'CALLAREL.TemplateManagerModel', 1),
  (9, 'Screen Layout', 'CALLAREL.TemplateManagerModel.TemplateModels.ScreenLayout', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.ScreenLayoutViewModel', 'CALLAREL.TemplateManagerModel', 0),
  (12, 'Geo Tracker', 'CALLAREL.TemplateManagerModel.TemplateModels.GeoTrackerTemplate', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.GeoTrackerViewModel', 'CALLAREL.TemplateManagerModel', 1),
  (11, 'Widget Group', 'CALLAREL.TemplateManagerModel.TemplateModels.WidgetGroup', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.WidgetGroupViewModel', 'CALLAREL.TemplateManagerModel', 0),
  (22, 'Custom Message', 'CALLAREL.TemplateManagerModel.TemplateModels.CustomMessageTemplate', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel', 'CALLAREL.TemplateManagerModel', 0),
  (24, 'Radial Gauge Widget', 'CALLAREL.TemplateManagerModel.TemplateModels.RadialGaugeWidgetTemplate', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.RadialGaugeWidget', 'CALLAREL.TemplateManagerModel', 1),
  (25, 'Linear Gauge Widget', 'CALLAREL.TemplateManagerModel.TemplateModels.LinearGaugeWidgetTemplate', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.LinearGaugeWidget', 'CALLAREL.TemplateManagerModel', 1),
  (26, 'Numeric Gauge Widget', 'CALLAREL.TemplateManagerModel.TemplateModels.NumericGaugeWidgetTemplate', 'CALLAREL.TemplateManagerModel', 'CALLAREL.TemplateManagerModel.ViewModels.NumericGaugeWidget', 'CALLAREL.TemplateManagerModel', 1);

-- Trigger actions as 075 (the action models) and 041 (GISTriggerRepository) number them; GIS trigger
-- types and directions as 061 GISTriggerMonitor tells them apart (2 and 5 have a reference port,
-- 3 a reference point, 1 and 4 the nearest port; direction 3 fires both ways).
INSERT INTO trigger_action_type (trigger_action_type_id, trigger_action_type_name) VALUES
  (1, 'Service'), (2, 'Event'), (3, 'Email'), (5, 'Custom Message'), (6, 'REST API'), (7, 'Logging Control'), (8, 'Mark Cruise Leg');
INSERT INTO gis_trigger_type (gis_trigger_type_id, gis_trigger_type_name) VALUES
  (1, 'Nearest Port'), (2, 'Port'), (3, 'Point'), (4, 'Arrive/Depart Any Port'), (5, 'Arrive/Depart Specific Port');
INSERT INTO gis_trigger_direction (gis_trigger_direction_id, trigger_direction_name) VALUES (1, 'Enter'), (2, 'Exit'), (3, 'Both');
-- Datatype names as 060 (EventLoggerRepository_MySQL) normalises the options by.
INSERT INTO event_global_metadata_datatype (event_global_metadata_datatype_id, datatype_name) VALUES (1, 'string'), (2, 'integer'), (3, 'decimal');
-- The country 006 (VesselProfileRepository_MySQL) shows home ports with states for.
INSERT INTO country (country_id, country_name, iso_alpha2_code, iso_alpha3_code, iso_numeric_code) VALUES (188, 'United States', 'US', 'USA', '840');
-- The two system-supplied logging control actions of ship 1 (011 reads them, never writes them).
INSERT INTO trigger_action (trigger_action_id, ship_id, trigger_action_type_id, action_name, action_desc) VALUES
  ('9d0c1f5e-2b7a-4c61-9a43-1f6f2f6d0a01', 1, 7, 'Start Logging', 'Starts ACQ and QAQC data logging'),
  ('9d0c1f5e-2b7a-4c61-9a43-1f6f2f6d0a02', 1, 7, 'Stop Logging', 'Stops ACQ and QAQC data logging');
INSERT INTO logging_control_action (trigger_action_id, is_start) VALUES
  ('9d0c1f5e-2b7a-4c61-9a43-1f6f2f6d0a01', 1), ('9d0c1f5e-2b7a-4c61-9a43-1f6f2f6d0a02', 0);
-- References the vessel profile and the port triggers pick from: a vessel type and a port.
INSERT INTO vessel_type (vessel_type_code, vessel_type_name) VALUES ('RV', 'Research Vessel');
INSERT INTO ms_time_zone (ms_time_zone_id, time_zone_info_id) VALUES (1, 'Hawaiian Standard Time');
INSERT INTO reference_geographic_point (reference_geographic_point_id, latitude, longitude) VALUES (1, 21.3069, -157.8583);
INSERT INTO port (port_id, country_id, reference_geographic_point_id, port_name, us_city, ms_time_zone_id) VALUES (1, 188, 1, 'Honolulu', 'Honolulu', 1);
-- Ship 1 is a DALMELIA vessel: its type and call sign are kept centrally, and the vessel profile requires them.
-- Its home port: the profile saves the port it shows (0 when the ship has none, which the port key refuses).
UPDATE ship SET vessel_type_code = 'RV', call_sign = 'WSHP1', home_port_id = 1 WHERE ship_id = 1;

-- ACQ (045 InputManager): minutes after a data hub client's last keep-alive before its data source
-- is no longer sent to the hub.
INSERT INTO app_settings (setting_key, setting_value) VALUES ('DataSource_KeepAlive_Timeout_Minutes', '15');

-- QAQC functions' parameters (040 PersistedFunctionParameters; names as the 069 *Argument
-- properties the generated checks set from the severity-dependent ones), and hertz for the
-- time source check's frequency (040 PersistantReferences.Units).
INSERT INTO units (units_id, units_name, units_symbol, units_type_id) VALUES (74, 'hertz', 'Hz', 1);
INSERT INTO quality_function_parameter (quality_function_parameter_id, quality_function_id, quality_parameter_name, display_name,
  quality_parameter_position, quality_input_category_id, match_field_units, units_id, is_severity_dependent) VALUES
  (1, 1, 'dataFieldID', 'Data field', 1, 2, 0, 2, 0), (12, 1, 'SyncString', 'Sync string', 2, 4, 0, 2, 1),
  (13, 1, 'SyncPosition', 'Sync position', 3, 3, 0, 2, 1),
  (2, 2, 'dataFieldID', 'Data field', 1, 2, 0, 2, 0), (3, 2, 'RangeLow', 'Range low', 2, 3, 1, 2, 1),
  (4, 2, 'RangeHigh', 'Range high', 3, 3, 1, 2, 1),
  (5, 3, 'dataFieldID', 'Data field', 1, 2, 0, 2, 0), (6, 3, 'DeltaLow', 'Delta low', 2, 3, 1, 2, 1),
  (7, 3, 'DeltaHigh', 'Delta high', 3, 3, 1, 2, 1),
  (8, 4, 'messageID', 'Message', 1, 1, 0, 2, 0), (9, 4, 'TimeoutLimitSeconds', 'Timeout', 2, 7, 0, 73, 1),
  (10, 6, 'messageID', 'Message', 1, 1, 0, 2, 0), (11, 6, 'MessageLabel', 'Message label', 2, 4, 0, 2, 1),
  (15, 7, 'timesource', 'Time source', 1, 8, 0, 2, 0), (16, 7, 'frequency', 'Frequency', 2, 3, 0, 74, 0),
  (17, 7, 'TimeLapseLimit', 'Time lapse limit', 3, 3, 0, 73, 1);

-- The NMEA field picker of the configuration editor (CFE ConfigModel GetNmeaMessageFieldSelector)
-- reads the template message's description element (left empty: a message built from the template
-- takes it as its own description).
UPDATE config_model_template SET template_xml = REPLACE(template_xml, '<message_definition><name>-$GPGLL</name>',
  '<message_definition><name>-$GPGLL</name><description></description>')
  WHERE config_model_template_id = 1;
