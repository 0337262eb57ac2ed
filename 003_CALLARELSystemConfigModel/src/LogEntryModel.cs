/*
 * Holds one log record: when, by whom, from which app, at which level, with message and exception
 * text.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.SystemConfigModel
{
    public class LogEntryModel
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int ID { get; set; }
        public DateTime Timestamp { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Labels this property "Source" wherever its display name is shown.
        /// </summary>
        [Display(Name = "Source")]
        public string SourceApp { get; set; }
        public string LogLevel { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }
    }
}
