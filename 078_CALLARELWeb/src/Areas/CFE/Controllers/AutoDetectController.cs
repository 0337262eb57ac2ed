/*
 * Serves an admin-only page that lists serial-port messages picked up by auto-detection, along
 * with the ports and messages that detection is currently ignoring. Every read or change action
 * rebuilds the same processing view model through getProcessingVM, so the page always reflects the
 * stored state after the change. That model joins three sources: detected messages cut down to the
 * newest per port and label, stored ignore records for messages and ports, and COM interfaces
 * enabled in the current device configuration. Starting and stopping detection goes through a WCF
 * client that is created per request. Each failure is logged and returned to the page as a JSON
 * object with success set to false.
 */
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEViewModels;
using CALLAREL.TemplateRepositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Web.Configuration;
using System.Web.Mvc;
using static System.Net.Mime.MediaTypeNames;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
  /// <summary>
  /// Controller for the auto-detect screen. Every action catches its own exceptions and answers
  /// with JSON instead of rethrowing, so the client script must check the success flag whenever it
  /// expects HTML.
  /// </summary>
  [AuthorizeAdminOnly]
  public class AutoDetectController : Controller
  {
    #region Private Fields

    private readonly IDetectedMessageRepository _detectedMessageRepository;
    private IDeviceConfigurationRepository _deviceConfigurationRepository;
    private IEditableTemplateRepository _editableTemplateRepository;
    /// <summary>
    /// One static logger shared by every request to this controller.
    /// </summary>
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    #endregion Private Fields

    #region Public Constructors

    /// <summary>
    /// The three repositories are supplied from outside and kept for the controller's lifetime.
    /// None of them is null-checked here, so a missing one only fails when an action uses it.
    /// </summary>
    public AutoDetectController(IDetectedMessageRepository detectedMessageRepository, IDeviceConfigurationRepository deviceConfigurationRepository, IEditableTemplateRepository editableTemplateRepository)
    {
      _detectedMessageRepository = detectedMessageRepository;
      _deviceConfigurationRepository = deviceConfigurationRepository;
      _editableTemplateRepository = editableTemplateRepository;
    }

    #endregion Public Constructors

    #region Private Methods

    /// <summary>
    /// Builds the whole screen model in this order: active messages, then ignored messages, then
    /// ignored ports, then ports held by enabled COM interfaces. Any repository or mapping
    /// exception propagates to the calling action, which turns it into a JSON error.
    /// </summary>
    private AutoDetectProcessingViewModel getProcessingVM()
    {
      _logger.Info("Getting the auto-detect processing view model.");
      
      List<AutoDetectModel.DetectedMessage> detectedMessages = _detectedMessageRepository.GetDetectedMessages(true),
                                            ignoredMessages = _detectedMessageRepository.GetIgnoredDetectedMessages();
      List<AutoDetectModel.IgnoredComPort> ignoredComPorts = _detectedMessageRepository.GetIgnoredComPorts();
      AutoDetectProcessingViewModel detectedVM = new AutoDetectProcessingViewModel();
      // Keeps only the newest message for each port and sentence-label pair before mapping, then
      // sorts the rows by port number.
      List<AutoDetectModel.DetectedMessage> distinctDetectMessages = getDistinctMessageType(detectedMessages);      
      detectedVM.Messages = distinctDetectMessages.Select(message => getDetectedMessageVM(message)).OrderBy(m => m.ComPortNo).ToList();

      // De-duplication runs before the IgnoreUntil filter. A pair is dropped completely when its
      // newest ignored message has no IgnoreUntil, even if an older one has a value.
      List<IgnoredItemViewModel> ignoredItems = getDistinctMessageType(ignoredMessages).Where(i => i.IgnoreUntil != null)
                                                                                       .Select(i => getIgnoredItemVM(i))
                                                                                       .ToList();
      IEnumerable<IgnoredItemViewModel> ignoredPortVMs = ignoredComPorts.Select(p => getIgnoredItemVM(p));
      ignoredItems.AddRange(ignoredPortVMs);
      ignoredItems.AddRange(getLockedByAcqItems());
      // OrderByDescending on a bool puts items the user may un-ignore (true) ahead of locked ones.
      // The ThenBy on ID mixes message IDs with port numbers, because port items use their port
      // number as their ID.
      detectedVM.IgnoredItems = ignoredItems.OrderByDescending(i => i.CanStopIgnoring).ThenBy(i => i.ID).ToList();
      return detectedVM;
    }

    /// <summary>
    /// Maps one detected message to a grid row. Parity, StopBits and FlowControl are dereferenced
    /// without null checks, so each must be present. SentenceLabel and ComInterface may be null.
    /// </summary>
    private DetectedMessageViewModel getDetectedMessageVM(AutoDetectModel.DetectedMessage message)
    {
      DetectedMessageViewModel detectedVM = new DetectedMessageViewModel();
      detectedVM.ID = message.ID;
      // Port 3 becomes "COM3". The raw number is also kept in ComPortNo, which is used for
      // sorting.
      detectedVM.ComPort = "COM" + message.ComPort.ToString();
      detectedVM.SentenceLabelID = message.SentenceLabel?.ID;
      detectedVM.SentenceLabel = message.SentenceLabel?.Name;
      // A labelled message reads as "Name:  Description" with two spaces between them. A message
      // without a label shows "Unknown".
      detectedVM.DisplayText = message.SentenceLabel == null ? "Unknown" : "" + message.SentenceLabel.Name + ":  " + message.SentenceLabel.Description;
      detectedVM.DetectedTimestamp = message.InsertTimestamp;
      detectedVM.Message = message.Message;
      detectedVM.MessageType = message.MessageType;
      detectedVM.MessageTypeAsString = message.MessageType.ToString();
      detectedVM.SensorInterfaceID = message.ComInterface?.ID;
      detectedVM.IgnoreUntil = message.IgnoreUntil;
      detectedVM.ComPortNo = message.ComPort;
      detectedVM.ParityID = message.Parity.ID;
      detectedVM.StopBitsID = message.StopBits.ID;
      detectedVM.BaudRate = message.BaudRate;
      detectedVM.DataBits = message.DataBits;
      detectedVM.FlowControlID = message.FlowControl.ID;
      // Builds a multi-line tooltip of the serial settings that were in use when the message was
      // detected. Entries are separated by Environment.NewLine, so the line breaks depend on the
      // server platform.
      detectedVM.SettingsDisplay = "Detection Settings:" + Environment.NewLine + "BaudRate: " + message.BaudRate.ToString() + "," + Environment.NewLine + "Parity: " + message.Parity.Name + "," + Environment.NewLine + "Stop Bits: " + message.StopBits.Name + "," + Environment.NewLine + "Data Bits: " + message.DataBits.ToString() + "," + Environment.NewLine + "Flow Control: " + message.FlowControl.Name;
      return detectedVM;
    }

    /// <summary>
    /// An ignored message is always user-removable (CanStopIgnoring true). Its reason text comes
    /// from the shared reference list at index 1, not from the message itself.
    /// </summary>
    private IgnoredItemViewModel getIgnoredItemVM(AutoDetectModel.DetectedMessage message)
    {
      RefModel ignoreMessageReason = ReferenceModel.Instance.IgnorePortReasons[1];
      IgnoredItemViewModel ignoredMessageVM = new IgnoredItemViewModel()
      {
        ID = message.ID,
        ItemType = "Message",
        ComPortNo = message.ComPort,
        SentenceLabelID = message.SentenceLabel?.ID,
        Name = "COM" + message.ComPort.ToString() + ":  " + (message.SentenceLabel == null ? "Unknown" : message.SentenceLabel.Name),
        IgnoreUntil = message.IgnoreUntil == ReferenceModel.MaxDateTimeValueMySql ? "Indefinitely" : message.IgnoreUntil?.ToString("yyyy-MM-dd HH:mm"),
        LastDetectedMessage = message.Message,
        IgnoreReason = ignoreMessageReason.Name,
        IgnoreReasonDescription = ignoreMessageReason.Description,
        CanStopIgnoring = true,
        StatusTooltip = message.IgnoreUntil == ReferenceModel.MaxDateTimeValueMySql ? "Message set to be ignored." : "Message set to be ignored until " + message.IgnoreUntil?.Date.ToString("d")
      };
      return ignoredMessageVM;
    }

    /// <summary>
    /// An ignored port takes its reason from its own record. The tooltip depends on whether a
    /// template has locked the port or the port was simply ignored until a date.
    /// </summary>
    private IgnoredItemViewModel getIgnoredItemVM(AutoDetectModel.IgnoredComPort port)
    {
      string statusToolTip = "";
      if (port.LockingTemplateID == null)
      {
        statusToolTip = port.IgnoreUntil == ReferenceModel.MaxDateTimeValueMySql ? "Port set to be ignored." : "Port set to be ignored until " + port.IgnoreUntil.Date.ToString("d");
      }
      else
      {
        // If the template lookup returns null, the null-conditionals give an empty type and name,
        // so the tooltip reads "Port in use by  ''".
        template existingTemplate = _editableTemplateRepository.GetTemplateWithType(port.LockingTemplateID.Value);
        statusToolTip = "Port in use by " + existingTemplate?.template_type.template_type_name + " '" + existingTemplate?.template_name + "'";
      }
      IgnoredItemViewModel ignoredMessageVM = new IgnoredItemViewModel()
      {
        ID = port.ComPort,
        ItemType = "Port",
        ComPortNo = port.ComPort,
        Name = "COM" + port.ComPort.ToString(),
        IgnoreUntil = port.IgnoreUntil == ReferenceModel.MaxDateTimeValueMySql ? "Indefinitely" : port.IgnoreUntil.ToString("yyyy-MM-dd HH:mm"),
        LastDetectedMessage = _detectedMessageRepository.GetLastDetectedMessage(port.ComPort),
        IgnoreReason = port.IgnoreReason.Name,
        IgnoreReasonDescription = port.IgnoreReason.Description,
        CanStopIgnoring = port.IgnoreReason.ID == 1,
        StatusTooltip = statusToolTip
      };
      return ignoredMessageVM;
    }

    /// <summary>
    /// Shows a port held by an enabled COM interface as ignored indefinitely and not removable. The
    /// reason text comes from reference index 2, and the tooltip names the interface.
    /// </summary>
    private IgnoredItemViewModel getIgnoredItemVM(ComInterfaceModel comInterface)
    {
      RefModel ignorePortReason = ReferenceModel.Instance.IgnorePortReasons[2];
      IgnoredItemViewModel ignoredMessageVM = new IgnoredItemViewModel()
      {
        ID = comInterface.ComPort,
        ItemType = "Port",
        ComPortNo = comInterface.ComPort,
        Name = "COM" + comInterface.ComPort.ToString(),
        IgnoreUntil = "Indefinitely",
        LastDetectedMessage = _detectedMessageRepository.GetLastDetectedMessage(comInterface.ComPort),
        IgnoreReason = ignorePortReason.Name,
        IgnoreReasonDescription = ignorePortReason.Description,
        CanStopIgnoring = false,
        StatusTooltip = "In use by COM Interface '" + comInterface.DisplayName + "'"
      };
      return ignoredMessageVM;
    }

    /// <summary>
    /// Walks the messages newest first and keeps the first one seen for each "COMn|label" key. For
    /// example, GGA on COM3 at 10:00 and 10:05 plus an unlabelled COM3 message at 10:02 give two
    /// results: the 10:05 GGA and the 10:02 message under the key "COM3|Unknown".
    /// </summary>
    private List<AutoDetectModel.DetectedMessage> getDistinctMessageType(List<AutoDetectModel.DetectedMessage> messages)
    {
      HashSet<string> comInterfaceLabelPairs = new HashSet<string>();
      List<AutoDetectModel.DetectedMessage> distinctMessages = new List<AutoDetectModel.DetectedMessage>();
      foreach (var message in messages.OrderByDescending(t => t.InsertTimestamp))
      {
        // Every unlabelled message on a port shares the "Unknown" key, so only the newest of them
        // survives.
        string comInterfaceSentenceLabelPair = "COM" + message.ComPort.ToString() + "|" + (message.SentenceLabel == null ? "Unknown" : message.SentenceLabel.Name);
        if (!comInterfaceLabelPairs.Contains(comInterfaceSentenceLabelPair))
        {
          distinctMessages.Add(message);
          comInterfaceLabelPairs.Add(comInterfaceSentenceLabelPair);
        }
      }
      return distinctMessages;
    }

    /// <summary>
    /// Returns an empty list when no device configuration is loaded, so the screen still renders
    /// without configuration data.
    /// </summary>
    private  List<IgnoredItemViewModel> getLockedByAcqItems()
    {
      if(_deviceConfigurationRepository.CurrentDeviceConfiguration == null)
      {
        return new List<IgnoredItemViewModel>();
      }
      // Only enabled ComInterfaceModel entries count. The type filter runs before Cast, so Cast
      // cannot throw on other model types.
      return _deviceConfigurationRepository.CurrentDeviceConfiguration.ConfigModels.Values
                                           .Where(m => m is ComInterfaceModel && m.IsEnabledAllOwners).Cast<ComInterfaceModel>()
                                           .Select(i => getIgnoredItemVM(i))
                                           .ToList();
    }

    #endregion Private Methods

    #region Public Methods

    /// <summary>
    /// Full-page entry point. On failure it returns JSON where the browser expected a page.
    /// </summary>
    public ActionResult Index()
    {
      try
      {
        AutoDetectProcessingViewModel vm = getProcessingVM();
        return View(vm);
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error getting auto-detect processing view.");
        return Json(new { message = "An error was encountered:  " + ex.Message, success = false });
      }
    }

    /// <summary>
    /// Returns only the _AutoDetect partial, so the client can refresh the panel without reloading
    /// the page.
    /// </summary>
    public ActionResult Process()
    {
      try
      {
        AutoDetectProcessingViewModel vm = getProcessingVM();
        return PartialView("_AutoDetect", vm);
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error getting auto-detect processing partial.");
        return Json(new { message = "An error was encountered:  " + ex.Message, success = false });
      }
    }

    /// <summary>
    /// Every mutating action below follows the same pattern: change the stored state, then rebuild
    /// the partial. If the change succeeds but the rebuild throws, the change is kept while the
    /// client receives an error.
    /// </summary>
    public ActionResult IgnoreMessage(int comPortNo, int sentenceLabelID, int noOfWeeks)
    {
      try
      {
        // noOfWeeks is passed on unchecked. Range validation, if any, is left to the repository.
        _detectedMessageRepository.SetMessageIgnored(comPortNo, sentenceLabelID, noOfWeeks);

        AutoDetectProcessingViewModel vm = getProcessingVM();
        return PartialView("_AutoDetect", vm);
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error setting detected messages on COM{0} with sentence label {1} to be auto-detect ignored.", comPortNo, sentenceLabelID);
        return Json(new { message = "An error was encountered:  " + ex.Message, success = false });
      }
    }

    public ActionResult IgnorePort(int comPortNo, int noOfWeeks)
    {
      try
      {
        _detectedMessageRepository.SetPortIgnoredByUser(comPortNo, noOfWeeks);
        AutoDetectProcessingViewModel vm = getProcessingVM();
        return PartialView("_AutoDetect", vm);
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error setting COM Port {0} to be auto-detect ignored.", comPortNo);
        return Json(new { message = "An error was encountered:  " + ex.Message, success = false });
      }
    }

    /// <summary>
    /// Lifts the ignore on a port and label pair, and the refreshed partial shows the result.
    /// </summary>
    public ActionResult StopIgnoringMessage(int comPortNo, int sentenceLabelID)
    {
      try
      {
        _detectedMessageRepository.StopIgnoringMessage(comPortNo, sentenceLabelID);
        AutoDetectProcessingViewModel vm = getProcessingVM();
        return PartialView("_AutoDetect", vm);
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error ending auto-detect ignoring of detected messages on COM{0} with sentence label {1}.", comPortNo, sentenceLabelID);
        return Json(new { message = "An error was encountered:  " + ex.Message, success = false });
      }
    }

    /// <summary>
    /// Removes the port's ignore record by port number, whatever the reason for the ignore.
    /// </summary>
    public ActionResult StopIgnoringPort(int comPortNo)
    {
      try
      {
        _detectedMessageRepository.DeleteIgnoredComPort(comPortNo);
        AutoDetectProcessingViewModel vm = getProcessingVM();
        return PartialView("_AutoDetect", vm);
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error ending auto-detect ignoring of COM Port {0}.", comPortNo);
        return Json(new { message = "An error was encountered:  " + ex.Message, success = false });
      }
    }

    /// <summary>
    /// Deletes stored messages for one port and sentence label, then redraws the panel.
    /// </summary>
    public ActionResult DeleteNmeaMessages(int comPortNo, int sentenceLabelID)
    {
      try
      {
        _detectedMessageRepository.DeleteNmeaMessages(comPortNo, sentenceLabelID);
        AutoDetectProcessingViewModel vm = getProcessingVM();
        return PartialView("_AutoDetect", vm);
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error deleting NMEA detected message on COM Port {0} with sentence label ID {1}", comPortNo, sentenceLabelID);
        return Json(new { message = "An error was encountered:  " + ex.Message, success = false });

      }
    }

    /// <summary>
    /// Deletes messages on the port that are treated as unknown. Only the port number is needed
    /// because these messages carry no label.
    /// </summary>
    public ActionResult DeleteUnknownMessages(int comPortNo)
    {
      try
      {
        _detectedMessageRepository.DeleteUnknownMessages(comPortNo);
        AutoDetectProcessingViewModel vm = getProcessingVM();
        return PartialView("_AutoDetect", vm);
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error setting COM Port {0} to be auto-detect ignored.", comPortNo);
        return Json(new { message = "An error was encountered:  " + ex.Message, success = false });
      }
    }

    /// <summary>
    /// Asks the detector service to scan one port. The JSON reply only confirms that the request
    /// was accepted, and scan progress is read separately through GridDetectionStatus_Read.
    /// </summary>
    public async Task<ActionResult> RunAutoDetect(int comPortNo, bool commonSettingsOnly)
    {
      var client = default(AutoDetect.WCF.AutoDetectCommandClient);
      // The service receives the port as a name such as "COM5", not as a number.
      var comPortName = "COM" + comPortNo.ToString();
      try
      {
        // Checking that the service is running first gives the user a clear message instead of a
        // connection timeout.
        client = new AutoDetect.WCF.AutoDetectCommandClient();
        // The service state is checked before the WCF call, so a stopped service gets a
        // clear message instead of a connection failure.
        if (!AutoDetect.WCF.AutoDetectCommandClient.IsServiceRunning())
        {
          return Json(new { message = "The CALLAREL Sensor Auto-Detector Service is not running.  The service must be running to detect messages on a port.", success = false });
        }
        await client.DetectOnInterfaceAsync(comPortName, commonSettingsOnly);
        // Close runs only after a successful call. Failure paths use Abort instead, because
        // calling Close on a faulted WCF channel throws.
        client.Close();
        return Json(new { success = true });
      }
      catch (EndpointNotFoundException ex)
      {
        _logger.Error(ex, $"Error starting auto-detection on {comPortName}: No Endpoint is listening at {client?.Endpoint?.Address}");
        client?.Abort();
        return Json(new { message = "Cannot run auto-detect on " + comPortName + ", the service is not found.", success = false });
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error starting auto-detection on " + comPortName);
        client?.Abort();
        return Json(new { message = "An error was encountered:  " + ex.Message, success = false });
      }
      finally
      {
        client = null;
      }
    }

    /// <summary>
    /// Same client pattern as RunAutoDetect, but it asks the service to stop detection on a single
    /// port.
    /// </summary>
    public async Task<ActionResult> StopAutoDetect(int comPortNo)
    {
      var client = default(AutoDetect.WCF.AutoDetectCommandClient);
      var comPortName = "COM" + comPortNo.ToString();
      try
      {
        client = new AutoDetect.WCF.AutoDetectCommandClient();
        if (!AutoDetect.WCF.AutoDetectCommandClient.IsServiceRunning())
        {
          return Json(new { message = "The CALLAREL Sensor Auto-Detector Service is not running.  The service must be running to perform this operation.", success = false });
        }
        _logger.Debug("Making WCF service call to stop Auto-Detection on " + comPortName);
        // The debug and trace logs around the call show whether a hang happened during the call or
        // during Close.
        await client.StopDetectionOnInterfaceAsync(comPortName);
        _logger.Trace("Closing the WCF client");
        client.Close();
        return Json(new { success = true });
      }
      catch (EndpointNotFoundException ex)
      {
        _logger.Error(ex, $"Error stopping auto-detection on {comPortName}: No Endpoint is listening at {client?.Endpoint?.Address}");
        client?.Abort();
        return Json(new { message = "Cannot stop auto-detect on " + comPortName + ", the service is not found.", success = false });
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error stopping auto-detection on " + comPortName);
        client?.Abort();
        return Json(new { message = "An error was encountered:  " + ex.Message, success = false });
      }
      finally
      {
        client = null;
      }
    }

    /// <summary>
    /// Starts detection on all of the machine's COM ports. commonSettingsOnly is passed to the
    /// service unchanged.
    /// </summary>
    public async Task<ActionResult> RunFullAutoDetect(bool commonSettingsOnly)
    {
      var client = default(AutoDetect.WCF.AutoDetectCommandClient);
      try
      {
        client = new AutoDetect.WCF.AutoDetectCommandClient();
        if (!AutoDetect.WCF.AutoDetectCommandClient.IsServiceRunning())
        {
          return Json(new { message = "The CALLAREL Sensor Auto-Detector Service is not running.  The service must be running to detect messages.", success = false });
        }
        await client.DetectAllAsync(commonSettingsOnly);
        client.Close();
        return Json(new { success = true });
      }
      catch (EndpointNotFoundException ex)
      {
        _logger.Error(ex, $"Error starting auto-detection on all of the machine's COM ports: No Endpoint is listening at {client?.Endpoint?.Address}");
        client?.Abort();
        return Json(new { message = "Cannot run auto-detect on all of the machine's COM ports, the service is not found.", success = false });
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error starting auto-detection on all of the machine's COM ports");
        client?.Abort();
        return Json(new { message = "An error was encountered:  " + ex.Message, success = false });
      }
      finally
      {
        client = null;
      }
    }

    /// <summary>
    /// Stops every running detection on the server, using the same service check, Close on success
    /// and Abort on failure.
    /// </summary>
    public async Task<ActionResult> StopFullAutoDetect()
    {
      var client = default(AutoDetect.WCF.AutoDetectCommandClient);
      try
      {
        client = new AutoDetect.WCF.AutoDetectCommandClient();
        if (!AutoDetect.WCF.AutoDetectCommandClient.IsServiceRunning())
        {
          return Json(new { message = "The CALLAREL Sensor Auto-Detector Service is not running.  The service must be running to perform this operation.", success = false });
        }
        _logger.Debug("Making WCF service call to stop Auto-Detection on the server.");
        await client.StopDetectionAsync();
        _logger.Trace("Closing the WCF client");
        client.Close();
        return Json(new { success = true });
      }
      catch (EndpointNotFoundException ex)
      {
        _logger.Error(ex, $"Error stopping auto-detection on the server: No Endpoint is listening at {client?.Endpoint?.Address}");
        client?.Abort();
        return Json(new { message = "Cannot stop auto-detect on the server, the service is not found.", success = false });
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error stopping auto-detection on the server" );
        client?.Abort();
        return Json(new { message = "An error was encountered:  " + ex.Message, success = false });
      }
      finally
      {
        client = null;
      }
    }

    /// <summary>
    /// Housekeeping that does not refresh the panel. Expired ignores for ports and messages are
    /// deleted before the general cleanup runs, so that step sees only ignores still in force.
    /// </summary>
    public ActionResult ClearDetectedMessages()
    {
      try
      {
        _detectedMessageRepository.DeleteExpiredIgnoredComPorts();
        _detectedMessageRepository.DeleteExpiredIgnoredMessages();
        _detectedMessageRepository.CleanupMessagesExceptIgnored();
        return Json(new { success = true });
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error clearing detected messages.");
        return Json(new { message = "An error was encountered:  " + ex.Message, success = false });
      }
    }

    /// <summary>
    /// Feeds the Kendo grid with per-port detection status. The request carries the grid's paging
    /// and sorting, which ToDataSourceResult applies.
    /// </summary>
    public JsonResult GridDetectionStatus_Read([DataSourceRequest] DataSourceRequest request)
    {
      List<AutoDetectStatusViewModel> statusVMs = new List<AutoDetectStatusViewModel>();
      try
      {
        // Substring(3) drops the "COM" prefix, so "COM12" becomes 12. Sorting on that number puts
        // COM2 before COM10.
        statusVMs = _detectedMessageRepository.GetAutoDetectionStatus().Select(s => new AutoDetectStatusViewModel()
        {
          ComPortNo = int.Parse(s.port_name.Substring(3)),
          ComPort = s.port_name,
          IsDetecting = s.is_detecting,
          Status = s.is_detecting ? "" : "Complete",
          StatusDetails = s.status_details,
          DetectionComplete = s.detection_complete
        }).OrderBy(s => s.ComPortNo)
          .ToList();
        return Json(statusVMs.ToDataSourceResult(request));
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error generating list of auto-detection status view models");
        // A parse or repository failure leaves statusVMs as the empty list created above, so the
        // grid shows no rows instead of an error.
        return Json(statusVMs.ToDataSourceResult(request));
      }
    }

    #endregion Public Methods
  }
}
