/*
 * Data shapes for NCEI submission tracking. NceiTrackingData holds per-ID counts and derives
 * ratios from them. NceiLoggedDay reads one day from a JSON token whose attribute-style keys carry
 * an "@" prefix and turns its latest submission result into flags. DateWithIssue pairs a date with
 * a database-presence flag.
 */
using System;
using System.Linq;
using NLog;
using Newtonsoft.Json.Linq;

namespace CALLAREL.DataDisseminationModel
{
    public class NceiTrackingData
    {
        public string ID { get; set; }
        public int Expected { get; set; }
        public int Received { get; set; }
        public int Published { get; set; }
        public int Corrupted { get; set; }
        public int? MeanDaysToPublish { get; set; }
        public int Missing { get; set; }
        /// <summary>
        /// The ratios are fractions from 0 to 1, not percentages; for example, Expected 30 and
        /// Received 27 give 0.9. Expected 0 returns 0 instead of the NaN or infinity that double
        /// division would give.
        /// </summary>
        public double ReceivedPercent    { get { return this.Expected == 0 ? 0 : (double)this.Received  / this.Expected; } }
        public double PublishedPercent   { get { return this.Expected == 0 ? 0 : (double)this.Published / this.Expected; } }
        public double CorruptedPercent   { get { return this.Expected == 0 ? 0 : (double)this.Corrupted / this.Expected; } }
        public double MissingPercent     { get { return this.Expected == 0 ? 0 : (double)this.Missing / this.Expected; } }
    }
    public class NceiLoggedDay
    {
        public DateTime Date { get; set; }
        public Boolean IsSubmitted { get; set; }
        public Boolean IsExpected { get; set; }
        public Boolean IsMissing { get; set; }
        public Boolean IsCorrupt { get; set; }
        public Boolean IsPublished { get; set; }
        public Boolean IsReceived { get; set; }
        public int DaysTillPublished { get; set; }
        /// <summary>
        /// Date, expected and missing are read outside the try block, so a token lacking them
        /// throws to the caller; only the submission-history parsing is guarded.
        /// </summary>
        public NceiLoggedDay(JToken day)
        {
            this.Date = day["@Date"].Value<DateTime>();
            this.IsExpected = day["@DataIsExpected"].Value<Boolean>();
            this.IsMissing = day["@DataIsMissing"].Value<Boolean>();
            try
            {
                if (day["DataSubmissionHistory"] != null && day["DataSubmissionHistory"].HasValues && day["DataSubmissionHistory"]["DataSubmission"] != null)
                {

                    var dataSubmissionDetails = day["DataSubmissionHistory"]["DataSubmission"].Children();
                    // DataSubmission may be a single object, whose children are JProperty, or an
                    // array, whose children are objects. For an array, the last entry's @result is
                    // taken as the current status; for example, Submitted then Published gives
                    // "Published".
                    string detailStatus = dataSubmissionDetails.Where(child => child is JProperty).Count() == 0 ? dataSubmissionDetails.Last()["@result"].Value<string>() : day["DataSubmissionHistory"]["DataSubmission"]["@result"].Value<string>() ;
                    
                    // At most one status flag is set; an unrecognised result leaves them all
                    // false.
                    switch(detailStatus)
                    {
                        case "Submitted":
                            this.IsSubmitted = true;
                            break;
                        case "Received":
                            this.IsReceived = true;
                            break;
                        case "Corrupted":
                            this.IsCorrupt = true;
                            break;
                        case "Published":
                            this.IsPublished = true;
                            DateTime firstDate = dataSubmissionDetails.First()["@date"].Value<DateTime>();
                            DateTime lastDate = dataSubmissionDetails.Last()["@date"].Value<DateTime>();
                            // Counts whole calendar days between the first and last submissions;
                            // for example, submitted on 3 March and published on 10 March gives 7.
                            this.DaysTillPublished = (int)(lastDate.Date-firstDate.Date).TotalDays;
                            break;
                    }
                }
            }
            catch(Exception ex)
            {
                // Date was set before the try block, so it is available for the log message.
                LogManager.GetCurrentClassLogger().Error(ex, "Error parsing SDAT JSON for NCEI Logged Day: " + this.Date.ToShortDateString());
            }
            
            
        }
    }
    public class DateWithIssue
    {
        public DateTime Date { get; set; }
        public Boolean IsInDatabase { get; set; }
    }
    
}
