/*
 * Computes one summary value for an event and returns it as text, reading values stored for
 * metaitems, outputs or a summary's recorded sensor sources. The calculation type chooses the
 * formula and the source type chooses which table the inputs come from. Numeric calculations
 * convert the stored strings to decimal degrees first. Durations subtract the earliest timestamp
 * from the latest. Distance calculations pass coordinate strings on to CoordinateHelper. Each call
 * opens and disposes its own entity context, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENVARIA.Common.Extensions;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.Common.Interfaces;
using CALLAREL.Exceptions;
using CALLAREL.Parsing.Observations;
using CALLAREL.TemplateManagerModel.ViewModels.Events;

namespace CALLAREL.EventLoggerRepositories
{
    public partial class EventLoggerRepository_MySQL : IEventLoggerRepository, IDisposable, ICleanupData
    {
        #region Public Methods

        /// <summary>
        /// Returns the summary as text and never throws; any failure is logged and returned as "-
        /// ERROR: message -", so callers must look for that text. The index arguments are used only
        /// for Output sources and must be passed for them.
        /// </summary>
        public string CalculateSummaryMI(Guid eventID, SummaryMetaItemViewModel vm, bool isSourceLatLon, int indexInOutput = Int32.MinValue, int index2InOutput = Int32.MinValue)
        {
            // Stays empty when no case matches the calculation type, so callers can get "" as well
            // as a value or error text.
            string retVal = "";

            // The lazy queries built below are enumerated only by Average, Max, Min, Sum or Count.
            // Those calls sit inside this block, so every query runs before the context is
            // disposed.
            using (callarelEntities callarelEntities = new callarelEntities())
            {
                try
                {
                    // Parse errors, bad token indexes, empty sequences and the pairing exception
                    // below all end up in the catch block rather than reaching the caller.
                    switch (vm.CalcType)
                    {
                        // The four numeric calculations share one fetch step and differ only in
                        // the final aggregate.
                        case SummaryMetaItemViewModel.SummaryMetaItemType.MinimumValue:
                        case SummaryMetaItemViewModel.SummaryMetaItemType.MaximumValue:
                        case SummaryMetaItemViewModel.SummaryMetaItemType.AverageValue:
                        case SummaryMetaItemViewModel.SummaryMetaItemType.PolarAverage:
                            //First get source values and convert to double values list
                            IEnumerable<double> sourceValues = null;
                            // If the source type matches none of the three cases, sourceValues
                            // stays null and the aggregate call throws ArgumentNullException,
                            // which the catch turns into error text.
                            switch (vm.SourceType)
                            {
                                case SummaryMetaItemViewModel.SummaryMetaItemSource.MetaItem:
                                    // The database filters the rows and returns the raw strings.
                                    // After AsEnumerable, the conversion to decimal degrees runs
                                    // in memory for each value.
                                    sourceValues = callarelEntities.event_metaitem_value.Where(curMIV => curMIV.event_id == eventID && curMIV.event_metaitem_id == vm.Source1.ID).Select(curMIV => curMIV.value).AsEnumerable().Select(curStrValue => CALLAREL.Parsing.Observations.CoordinateHelper.ConvertToDecimalDegrees(curStrValue));
                                    break;
                                case SummaryMetaItemViewModel.SummaryMetaItemSource.Output:
                                    // Each output value is split by DataParser and only the token
                                    // at indexInOutput is kept. With the default Int32.MinValue,
                                    // indexing the token array throws, so the summary comes back
                                    // as error text.
                                    IEnumerable<string> outputTokenStrValues = callarelEntities.event_output_value.Where(curOutputValue => curOutputValue.event_id == eventID && curOutputValue.event_output_id == vm.OutputID).Select(curOutputValue => curOutputValue.value).AsEnumerable().Select(curStrValue => CALLAREL.Parsing.Observations.DataParser.ParseOutputValue(curStrValue)[indexInOutput]);
                                    sourceValues = outputTokenStrValues.Select(curStrValue => CALLAREL.Parsing.Observations.CoordinateHelper.ConvertToDecimalDegrees(curStrValue));
                                    break;
                                case SummaryMetaItemViewModel.SummaryMetaItemSource.Sensor:
                                    // For sensor sources the summary's own value row is looked up
                                    // by vm.ID. The source rows recorded against that row with
                                    // source_index 1 are then read. If several value rows match,
                                    // FirstOrDefault takes one of them.
                                    event_metaitem_value sumMI = callarelEntities.event_metaitem_value.Where( curSMI => curSMI.event_id == eventID && curSMI.event_metaitem_id == vm.ID).FirstOrDefault();
                                    sourceValues = callarelEntities.event_metaitem_summary_source.Where(curMIV => curMIV.event_metaitem_value_id == sumMI.event_metaitem_value_id && curMIV.source_id == vm.Source1.ID && curMIV.source_index == 1).Select(curMIV => curMIV.value).AsEnumerable().Select(curStrValue => CALLAREL.Parsing.Observations.CoordinateHelper.ConvertToDecimalDegrees(curStrValue));
                                    break;
                            }
                            // Average, Max and Min over an empty sequence of doubles throw
                            // InvalidOperationException, so an event with no source rows yields
                            // error text here.
                            if (vm.CalcType == SummaryMetaItemViewModel.SummaryMetaItemType.AverageValue)
                                retVal = sourceValues.Average().ToString();
                            else if (vm.CalcType == SummaryMetaItemViewModel.SummaryMetaItemType.MaximumValue)
                                retVal = sourceValues.Max().ToString();
                            else if (vm.CalcType == SummaryMetaItemViewModel.SummaryMetaItemType.MinimumValue)
                                retVal = sourceValues.Min().ToString();
                            else if (vm.CalcType == SummaryMetaItemViewModel.SummaryMetaItemType.PolarAverage)
                            {
                                // Circular mean of angles in degrees. For 350 and 10, the mean
                                // cosine is about 0.985 and the mean sine is 0, so the result is 0
                                // rather than the arithmetic 180. Sum and Count each enumerate the
                                // lazy query again, which means four database reads. With no rows,
                                // 0/0 gives NaN, and the result is the text "NaN".
                                double radiansSum = sourceValues.Sum(a => Math.Cos(a * Math.PI / 180)) / sourceValues.Count();
                                double radiansSum2 = sourceValues.Sum(a => Math.Sin(a * Math.PI / 180)) / sourceValues.Count();
                                // Atan2 yields -180 to 180 degrees. For 190 and 230 the result is
                                // -150, not 210, because no wrap to 0–360 is applied.
                                retVal = (Math.Atan2(radiansSum2, radiansSum) * 180 / Math.PI).ToString();
                            }
                            break;
                        case SummaryMetaItemViewModel.SummaryMetaItemType.TimeDuration:
                            //Get the record range of date of the source
                            //First get source values and convert to date values list
                            DateTime earliestDate = DateTime.MinValue;
                            // These defaults are kept when the source type is neither MetaItem nor
                            // Output, such as Sensor. The result is then the span from
                            // DateTime.MinValue to DateTime.MaxValue.
                            DateTime latestDate = DateTime.MaxValue;
                            switch (vm.SourceType)
                            {
                                case SummaryMetaItemViewModel.SummaryMetaItemSource.MetaItem:
                                    //This means there is no lat/lon pair we want to use
                                    if (vm.Source2 == null || vm.Source2.ID == Guid.Empty)
                                    {
                                        // Minimum and maximum come from two separate queries over
                                        // the same filter, each run on the database.
                                        earliestDate = callarelEntities.event_metaitem_value.Where(curMIV => curMIV.event_id == eventID && curMIV.event_metaitem_id == vm.Source1.ID).Select(curMIV => curMIV.timestamp).Min();
                                        latestDate = callarelEntities.event_metaitem_value.Where(curMIV => curMIV.event_id == eventID && curMIV.event_metaitem_id == vm.Source1.ID).Select(curMIV => curMIV.timestamp).Max();
                                    }
                                    //This is where we have a lat/lon pair - need to use both
                                    else
                                    {
                                        // In the lat/lon pair case, the span runs from the earliest
                                        // Source1 timestamp to the latest Source2 timestamp.
                                        earliestDate = callarelEntities.event_metaitem_value.Where(curMIV => curMIV.event_id == eventID && curMIV.event_metaitem_id == vm.Source1.ID).Select(curMIV => curMIV.timestamp).Min();
                                        // If Source2's timestamps all precede Source1's, the span
                                        // comes out negative.
                                        latestDate = callarelEntities.event_metaitem_value.Where(curMIV => curMIV.event_id == eventID && curMIV.event_metaitem_id == vm.Source2.ID).Select(curMIV => curMIV.timestamp).Max();
                                    }
                                    break;
                                case SummaryMetaItemViewModel.SummaryMetaItemSource.Output:
                                    earliestDate = callarelEntities.event_output_value.Where(curOutputValue => curOutputValue.event_id == eventID && curOutputValue.event_output_id == vm.OutputID).Select(curOutputValue => curOutputValue.timestamp).Min();
                                    latestDate = callarelEntities.event_output_value.Where(curOutputValue => curOutputValue.event_id == eventID && curOutputValue.event_output_id == vm.OutputID).Select(curOutputValue => curOutputValue.timestamp).Max();
                                    break;
                            }

                            //Now do the duration calc based on the latest date - earliest date
                            retVal = (latestDate - earliestDate).ToString();
                            break;

                        // Ignores the source type and always reads metaitem values from Source1 to
                        // Source4, so all four must be set.
                        case SummaryMetaItemViewModel.SummaryMetaItemType.Rhumbline:

                            // Despite the variable names, ascending order plus FirstOrDefault
                            // picks the oldest Source1 and Source2 values. The descending queries
                            // below pick the newest Source3 and Source4 values. A source with no
                            // rows gives null, which is passed on unchanged.
                            string latestLatitudeDecimalDegrees = callarelEntities.event_metaitem_value.Where(curMIV => curMIV.event_id == eventID && curMIV.event_metaitem_id == vm.Source1.ID).OrderBy(curMIV => curMIV.timestamp).Select(curMIV => curMIV.value).FirstOrDefault();
                            string latestLongitudeDecimalDegrees = callarelEntities.event_metaitem_value.Where(curMIV => curMIV.event_id == eventID && curMIV.event_metaitem_id == vm.Source2.ID).OrderBy(curMIV => curMIV.timestamp).Select(curMIV => curMIV.value).FirstOrDefault();
                            string prevLatitudeDecimalDegrees = callarelEntities.event_metaitem_value.Where(curMIV => curMIV.event_id == eventID && curMIV.event_metaitem_id == vm.Source3.ID).OrderByDescending(curMIV => curMIV.timestamp).Select(curMIV => curMIV.value).FirstOrDefault();
                            string prevLongitudeDecimalDegrees = callarelEntities.event_metaitem_value.Where(curMIV => curMIV.event_id == eventID && curMIV.event_metaitem_id == vm.Source4.ID).OrderByDescending(curMIV => curMIV.timestamp).Select(curMIV => curMIV.value).FirstOrDefault();

                            retVal = CoordinateHelper.GetRhumblineDistance(latestLatitudeDecimalDegrees, latestLongitudeDecimalDegrees, prevLatitudeDecimalDegrees, prevLongitudeDecimalDegrees, true).ToString();
                            break;
                        case SummaryMetaItemViewModel.SummaryMetaItemType.TracklineLength:

                            // Each tuple holds the first coordinate in Item1 and the second in
                            // Item2. For a MetaItem source no case matches and the list stays
                            // empty.
                            List<Tuple<string, string>> allCurLatLonItems = new List<Tuple<string, string>>();

                            //Get the record range of date of the source
                            //First get source values and convert to date values list
                            switch (vm.SourceType)
                            {
                                case SummaryMetaItemViewModel.SummaryMetaItemSource.Output:
                                    // Rows are ordered by timestamp, so the trackline follows time
                                    // order. Both indexInOutput and index2InOutput must be valid
                                    // token positions for every row.
                                    IEnumerable<string[]> outputTokenValues = callarelEntities.event_output_value.Where(curOutputValue => curOutputValue.event_id == eventID && curOutputValue.event_output_id == vm.OutputID).OrderBy(curOutputValue => curOutputValue.timestamp).Select(curOutputValue => curOutputValue.value).AsEnumerable().Select(curStrValue => CALLAREL.Parsing.Observations.DataParser.ParseOutputValue(curStrValue));
                                    // ToList forces the whole query to run before the pairs are
                                    // built.
                                    allCurLatLonItems.AddRange(outputTokenValues.ToList().Select(curOutputValues => new Tuple<string, string>(curOutputValues[indexInOutput], curOutputValues[index2InOutput])).ToList());
                                    break;
                                case SummaryMetaItemViewModel.SummaryMetaItemSource.Sensor:

                                    event_metaitem_value sumMI = callarelEntities.event_metaitem_value.Where(curSMI => curSMI.event_id == eventID && curSMI.event_metaitem_id == vm.ID).FirstOrDefault();
                                    // Timestamps go through Truncate with TimeSpan.TicksPerSecond,
                                    // and both lists are adjusted the same way so they can be
                                    // matched at whole-second resolution. No ordering is applied
                                    // here, so the points keep the order the database returns.
                                    var firstMIValues = callarelEntities.event_metaitem_summary_source.Where(curMIV => curMIV.event_metaitem_value_id == sumMI.event_metaitem_value_id && curMIV.source_id == vm.Source1.ID && curMIV.source_index == 1).Select(dataItem => new { dataItem.timestamp, dataItem.value }).AsEnumerable().Select(dataItem => new { timestamp = dataItem.timestamp, decimalDegreesAsStr = dataItem.value }).AsEnumerable().Select(dataItem => new { timestamp = dataItem.timestamp.Truncate(TimeSpan.TicksPerSecond), decimalDegrees = CoordinateHelper.ConvertToDecimalDegrees(dataItem.decimalDegreesAsStr) }).ToList();
                                    var secondMIValues = callarelEntities.event_metaitem_summary_source.Where(curMIV => curMIV.event_metaitem_value_id == sumMI.event_metaitem_value_id && curMIV.source_id == vm.Source2.ID && curMIV.source_index == 2).Select(dataItem => new { dataItem.timestamp, dataItem.value }).AsEnumerable().Select(dataItem => new { timestamp = dataItem.timestamp, decimalDegreesAsStr = dataItem.value }).AsEnumerable().Select(dataItem => new { timestamp = dataItem.timestamp.Truncate(TimeSpan.TicksPerSecond), decimalDegrees = CoordinateHelper.ConvertToDecimalDegrees(dataItem.decimalDegreesAsStr) }).ToList();

                                    //Now loop through each Lat and pair it up with the corresponding Lon (same timestamp)
                                    foreach (var curLat in firstMIValues)
                                    {
                                        // Linear search for each latitude. If several longitudes
                                        // share the timestamp, the first one is used. Longitudes
                                        // without a matching latitude are dropped.
                                        var curLon = secondMIValues.FirstOrDefault(dataItem => dataItem.timestamp == curLat.timestamp);
                                        // One unmatched latitude throws, and the catch turns the
                                        // whole summary into error text rather than skipping the
                                        // point.
                                        if (curLon != null)
                                            allCurLatLonItems.Add(new Tuple<string, string>(curLat.decimalDegrees.ToString(), curLon.decimalDegrees.ToString()));
                                        else
                                            throw new EventLoggerException(string.Format("Error matching a Lat/Lon pair when calculating TracklineLength summary meta item for Latitude at timestamp: {0}", XmlHelpers.GetXmlDateTimeString(curLat.timestamp)), eventID, null);
                                    }
                                    break;
                            }

                            //Finally, get the trackline length, passing in all the curLatLonItems in a list of Tuple<string, string>
                            retVal = CALLAREL.Parsing.Observations.CoordinateHelper.GetTracklineDistance(allCurLatLonItems.ToArray()).ToString();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The full exception goes to the log, while the caller only receives its
                    // message.
                    _logger.Error(ex, "Error calculating summary meta item '{0}'!", vm.Name);
                    // For example, an empty numeric source produces "- ERROR: Sequence contains no
                    // elements -".
                    retVal = string.Format("- ERROR: {0} -", ex.Message);
                }
            }

            return retVal;
        }
        #endregion
    }
}
