/*
 * Exposes MySQL stored procedures as typed methods on the EF context. Each method wraps its
 * arguments with P, which turns null into DBNull.Value. It passes them to Query when the procedure
 * returns rows, or to Execute otherwise. Both build the statement with CallText from the parameter
 * names, in argument order. For example, clear_working_configuration(7) sends "CALL
 * clear_working_configuration(@ship_id)" with @ship_id bound to 7.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MySql.Data.MySqlClient;

    /// <summary>
    /// The EDMX function imports: one method per stored procedure in db/callarel.sql. Result sets are
    /// read at the call, as ObjectResult was.
    /// </summary>
    public partial class callarelEntities
    {
        /// <summary>
        /// Returns the count that ExecuteSqlCommand reports for the CALL, not a value the procedure
        /// selects.
        /// </summary>
        public virtual int app_logs_cleanup(Nullable<int> days_to_keep, string source_app)
        {
            return Execute("app_logs_cleanup", P("days_to_keep", days_to_keep), P("source_app", source_app));
        }

        public virtual int clear_orphaned_file_data()
        {
            return Execute("clear_orphaned_file_data");
        }

        /// <summary>
        /// A Nullable&lt;DateTime&gt; with no value boxes to null, so P sends a missing start or
        /// end timestamp as SQL NULL.
        /// </summary>
        public virtual IEnumerable<message> get_messages(string messageDefId, Nullable<DateTime> start_timestamp, Nullable<DateTime> end_timestamp)
        {
            return Query<message>("get_messages", P("messageDefId", messageDefId), P("start_timestamp", start_timestamp), P("end_timestamp", end_timestamp));
        }

        public virtual IEnumerable<message> get_all_messages(Nullable<DateTime> start_timestamp, Nullable<DateTime> end_timestamp)
        {
            return Query<message>("get_all_messages", P("start_timestamp", start_timestamp), P("end_timestamp", end_timestamp));
        }

        public virtual IEnumerable<message> get_reference_messages_for_cat(Nullable<int> data_field_cat_id, Nullable<DateTime> start_timestamp, Nullable<DateTime> end_timestamp)
        {
            return Query<message>("get_reference_messages_for_cat", P("data_field_cat_id", data_field_cat_id), P("start_timestamp", start_timestamp), P("end_timestamp", end_timestamp));
        }

        public virtual int clear_collected_data_prior_to(Nullable<DateTime> cutoff_timestamp, string schema_name)
        {
            return Execute("clear_collected_data_prior_to", P("cutoff_timestamp", cutoff_timestamp), P("schema_name", schema_name));
        }

        /// <summary>
        /// order_by_timestamp is a nullable bool; an unset value reaches the procedure as NULL
        /// through P.
        /// </summary>
        public virtual IEnumerable<message> get_messages_for_day(Nullable<DateTime> for_day, string message_definition_id, Nullable<bool> order_by_timestamp)
        {
            return Query<message>("get_messages_for_day", P("for_day", for_day), P("message_definition_id", message_definition_id), P("order_by_timestamp", order_by_timestamp));
        }

        /// <summary>
        /// With a scalar element type, SqlQuery reads one column per result row, so this yields one
        /// nullable id per row, or an empty list when no row comes back.
        /// </summary>
        public virtual IEnumerable<Nullable<int>> get_reference_id_from_user_value(string ref_table_name, string user_value)
        {
            return Query<Nullable<int>>("get_reference_id_from_user_value", P("ref_table_name", ref_table_name), P("user_value", user_value));
        }

        /// <summary>
        /// The rows map onto detected_message by matching column names to property names.
        /// </summary>
        public virtual IEnumerable<detected_message> get_detected_messages(Nullable<bool> exclude_ignored, Nullable<DateTime> now_timestamp)
        {
            return Query<detected_message>("get_detected_messages", P("exclude_ignored", exclude_ignored), P("now_timestamp", now_timestamp));
        }

        public virtual IEnumerable<detected_message> get_ignored_detected_messages(Nullable<DateTime> now_timestamp)
        {
            return Query<detected_message>("get_ignored_detected_messages", P("now_timestamp", now_timestamp));
        }

        public virtual int delete_detected_messages(string com_ports)
        {
            return Execute("delete_detected_messages", P("com_ports", com_ports));
        }

        /// <summary>
        /// sentence_label_id and include_ignored may be left null; either one is then bound to
        /// NULL.
        /// </summary>
        public virtual int delete_nmea_detected_messages(Nullable<int> com_port, Nullable<int> sentence_label_id, Nullable<bool> include_ignored)
        {
            return Execute("delete_nmea_detected_messages", P("com_port", com_port), P("sentence_label_id", sentence_label_id), P("include_ignored", include_ignored));
        }

        public virtual int delete_unknown_detected_messages(Nullable<int> com_port)
        {
            return Execute("delete_unknown_detected_messages", P("com_port", com_port));
        }

        public virtual int delete_expired_ignored_com_ports(Nullable<DateTime> now_timestamp)
        {
            return Execute("delete_expired_ignored_com_ports", P("now_timestamp", now_timestamp));
        }

        public virtual int delete_expired_ignored_messages(Nullable<DateTime> now_timestamp)
        {
            return Execute("delete_expired_ignored_messages", P("now_timestamp", now_timestamp));
        }

        /// <summary>
        /// The answer comes back as a result set, so callers receive a sequence of nullable flags
        /// rather than a single bool.
        /// </summary>
        public virtual IEnumerable<Nullable<bool>> message_is_ignored_for_autodetect(Nullable<int> com_port, Nullable<int> sentence_label_id, Nullable<DateTime> now_timestamp)
        {
            return Query<Nullable<bool>>("message_is_ignored_for_autodetect", P("com_port", com_port), P("sentence_label_id", sentence_label_id), P("now_timestamp", now_timestamp));
        }

        public virtual int cleanup_for_detected_msg_insert(Nullable<int> com_port, Nullable<int> sentence_label_id)
        {
            return Execute("cleanup_for_detected_msg_insert", P("com_port", com_port), P("sentence_label_id", sentence_label_id));
        }

        public virtual int clear_working_configuration(Nullable<int> ship_id)
        {
            return Execute("clear_working_configuration", P("ship_id", ship_id));
        }

        public virtual IEnumerable<string> get_sensor_name(Nullable<int> ship_id_in, string message_or_data_field_def_id)
        {
            return Query<string>("get_sensor_name", P("ship_id_in", ship_id_in), P("message_or_data_field_def_id", message_or_data_field_def_id));
        }

        /// <summary>
        /// Result columns are matched to properties of the entity type by name, so the procedure's
        /// column names and the property names must agree.
        /// </summary>
        public virtual IEnumerable<get_qaqc_summary_by_definition_entity> get_qaqc_summary_by_definition(Nullable<DateTime> cutoff_timestamp, string ignored_quality_definition_ids)
        {
            return Query<get_qaqc_summary_by_definition_entity>("get_qaqc_summary_by_definition", P("cutoff_timestamp", cutoff_timestamp), P("ignored_quality_definition_ids", ignored_quality_definition_ids));
        }

        public virtual IEnumerable<get_qaqc_summary_result_entity> get_qaqc_summary(Nullable<DateTime> cutoff_timestamp, string ignored_quality_definition_ids)
        {
            return Query<get_qaqc_summary_result_entity>("get_qaqc_summary", P("cutoff_timestamp", cutoff_timestamp), P("ignored_quality_definition_ids", ignored_quality_definition_ids));
        }

        /// <summary>
        /// The four arguments become placeholders in this order: cutoff, ignored ids, message ids,
        /// then field ids.
        /// </summary>
        public virtual IEnumerable<get_qaqc_for_message_result_entity> get_qaqc_for_message(Nullable<DateTime> cutoff_timestamp, string ignored_quality_definition_ids, string message_definition_ids, string data_field_def_ids)
        {
            return Query<get_qaqc_for_message_result_entity>("get_qaqc_for_message", P("cutoff_timestamp", cutoff_timestamp), P("ignored_quality_definition_ids", ignored_quality_definition_ids),
                P("message_definition_ids", message_definition_ids), P("data_field_def_ids", data_field_def_ids));
        }

        public virtual IEnumerable<get_qaqc_timeserver_history_result_entity> get_qaqc_timeserver_history(Nullable<DateTime> cutoff_timestamp, string ignored_quality_definition_ids)
        {
            return Query<get_qaqc_timeserver_history_result_entity>("get_qaqc_timeserver_history", P("cutoff_timestamp", cutoff_timestamp), P("ignored_quality_definition_ids", ignored_quality_definition_ids));
        }

        public virtual IEnumerable<get_qaqc_history_result_entity> get_qaqc_history(Nullable<DateTime> cutoff_timestamp, string ignored_quality_definition_ids, string message_definition_ids, string data_field_def_ids)
        {
            return Query<get_qaqc_history_result_entity>("get_qaqc_history", P("cutoff_timestamp", cutoff_timestamp), P("ignored_quality_definition_ids", ignored_quality_definition_ids),
                P("message_definition_ids", message_definition_ids), P("data_field_def_ids", data_field_def_ids));
        }

        /// <summary>
        /// ToList runs the procedure and reads every row before returning. The command is therefore
        /// finished when the caller gets the list, and enumerating it twice does not call the
        /// database again.
        /// </summary>
        private IEnumerable<T> Query<T>(string procedure, params MySqlParameter[] parameters)
        {
            return Database.SqlQuery<T>(CallText(procedure, parameters), parameters).ToList();
        }

        /// <summary>
        /// By EF6 default, ExecuteSqlCommand starts a transaction when none is open, so each call
        /// commits on its own unless the caller opened one on this context.
        /// </summary>
        private int Execute(string procedure, params MySqlParameter[] parameters)
        {
            return Database.ExecuteSqlCommand(CallText(procedure, parameters), parameters);
        }

        private static string CallText(string procedure, MySqlParameter[] parameters)
        {
            return "CALL " + procedure + "(" + string.Join(", ", parameters.Select(p => "@" + p.ParameterName)) + ")";
        }

        private static MySqlParameter P(string name, object value)
        {
            return new MySqlParameter(name, value ?? DBNull.Value);
        }
    }
}
