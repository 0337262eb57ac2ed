/*
 * JSON endpoints of the DataHub area. Two actions build historical data sets through IDataManager:
 * one takes a full DatasetRequest, and the other builds a request for a single field from strings.
 * A third forwards an updated manual message, stamped with the current UTC time, to the
 * acquisition service over a WCF client and reports the result. Failures in the last two are
 * logged and returned with success false.
 */
using NLog;
using CALLAREL.ACQ.WCF;
using CALLAREL.DataManagerModel;
using CALLAREL.Parsing;
using System;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace CALLAREL.Web.Areas.DataHub.Controllers
{
    public class ApiController : Controller
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IDataManager _dataManager;

        public ApiController(IDataManager dm)
        {
            _dataManager = dm;
        }

        // POST: DataHub/API/RequestDataSet
        [HttpPost]
        public JsonResult RequestDataSet(DatasetRequest request)
        {
            // There is no try/catch here, so any exception from GenerateHistoricalDataSet goes to
            // the framework's error handling.
            var dataset = _dataManager.GenerateHistoricalDataSet(request);
            return Json(dataset);
        }

        // POST: DataHub/API/RequestSingleDataSet
        [HttpPost]
        public JsonResult RequestSingleDataSet(string startTime, string endTime, string interval, string fieldId)
        {
            try
            {
                // Guid.Parse, Convert.ToDateTime and Int32.Parse throw on malformed text. The
                // catch below logs the inputs, and the caller gets only "See logs".
                var sourceId = SourceIdFactory.DataField(Guid.Parse(fieldId), "");

                DatasetRequest request = new DatasetRequest()
                {
                    StartTime = Convert.ToDateTime(startTime).ToUniversalTime(),
                    EndTime = Convert.ToDateTime(endTime).ToUniversalTime(),
                    FieldIds = new[] { sourceId },
                    Interval = Int32.Parse(interval)
                };
                var dataset = _dataManager.GenerateHistoricalDataSet(request);
                return Json(dataset);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Something went wrong when requesting historical data set for: \n" +
                                  "[startTime : " + startTime + ", endTime : " + endTime + ", interval : " + interval + ", fieldId : " + fieldId + "]");
                return Json(new { success = false, msg = "See logs" });
            }
        }

        public async Task<JsonResult> UpdateManualMessage(Guid messageID, string messageData)
        {
            try
            {
                var timestamp = DateTime.UtcNow;
                using (var client = new ACQCommandClient())
                {
                    var updateResult = client.UpdateManualMessageAsync(messageID, messageData, timestamp);
                    await updateResult;
                    // updateResult has completed after the await, so reading Result does not
                    // block.
                    return Json(new { success = updateResult.Result, messageID = messageID });
                }
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex, "Error updating manual interface message for msgID:{0} with data {1}", messageID, messageData);
                return Json(new { success = false, messageID = messageID, Message = ex.Message });
            }
        }
    }
}
