using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.ElroDor.Helpers
{
    /// <summary>
    /// A helper class used when we add or update a user-editable reference value and
    /// we need to see if it matches an existing reference table entry.  The user enters
    /// the literal string value which we then "reconcile" to an existing reference table
    /// id value if one exists.
    /// </summary>
    class UserEnteredRefValue
    {
        /// <summary>
        /// Filled once by the static constructor; tables added to the reference model afterwards
        /// are not seen until the process restarts.
        /// </summary>
        private static readonly List<string> _userEditableRefTables = null;
        private static NLog.Logger _logger;

        /// <summary>
        /// static constructor - capture list of current editable ref tables
        /// </summary>
        static UserEnteredRefValue()
        {
            _logger = LogManager.GetCurrentClassLogger();

            // Distinct because several editable properties can share one reference table, and the
            // list is only used for membership checks.
            _userEditableRefTables = ReferenceModel.Instance.UserEditableRefProperties.Select(m => m.RefTableName).Distinct().ToList();
        }

        /// <summary>
        /// Instantiate and provide the parameters upon which the mapping should occur.
        /// </summary>
        /// <param name="refTableName">reference table name (must be one of the user-editable reference tables)</param>
        /// <param name="userEnteredValue">user entered string value as entered in UI / xml from ODBC call</param>
        public UserEnteredRefValue(string refTableName, string userEnteredValue)
        {
            // Rejects unknown table names before any database call, so a mapping is never
            // attempted against a table outside the editable set.
            if (!_userEditableRefTables.Contains(refTableName))
                throw new KeyNotFoundException("Table " + refTableName + " is not a user-editable reference table.");

            // Set before reconciling because reconcileEnteredValue sets it to true on failure;
            // assigning it afterwards would hide the error.
            this.IsErrorGettingMapping = false;
            this.RefTableName = refTableName;
            this.UserEnteredValue = userEnteredValue;

            // The database lookup runs in the constructor, so creating an instance always costs
            // one stored procedure call.
            this.MappedReferenceID = this.reconcileEnteredValue();
        }

        public string RefTableName { get; private set; }
        public string UserEnteredValue { get; private set; }
        public int? MappedReferenceID { get; private set; }
        public bool IsMapped => this.MappedReferenceID.HasValue;
        /// <summary>
        /// Distinguishes a failed lookup from a value that simply has no match; both leave
        /// MappedReferenceID null.
        /// </summary>
        public bool IsErrorGettingMapping { get; private set; }

        /// <summary>
        /// Reconcile the entered value used to the correct built-in ref id value
        /// used in CFE.  Call the stored procedure that does find the value the
        /// user enters, and the "real" reference value that it maps to.
        /// </summary>
        /// <returns>the corresponding CFE ref id value or null if not found</returns>
        private int? reconcileEnteredValue()
        {
            // call mysql stored procedure to obtain a reference id from a user value
            using (var dbEnt = new callarelEntities())
            {
                try
                {
                    // FirstOrDefault on a nullable result gives null when the procedure returns no
                    // rows, which callers read as unmapped.
                    return dbEnt.get_reference_id_from_user_value(this.RefTableName, this.UserEnteredValue).FirstOrDefault();
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed so the caller gets null instead of an
                    // exception; check this flag to tell the cases apart.
                    this.IsErrorGettingMapping = true;
                    _logger.Error(ex, $"Error getting a reference id from a user entered ref value.  RefTableName '{this.RefTableName}', UserEnteredValue '{this.UserEnteredValue}' -- returning null.");
                    return null;
                }
            }
        }
    }
}
