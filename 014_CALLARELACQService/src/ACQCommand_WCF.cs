/*
 * Exposes the acquisition engine over WCF by forwarding each IACQCommand operation straight to the
 * container's ACQ singleton and returning its result unchanged. The handler holds no state besides
 * that reference, so validation, locking and failure handling all come from ACQ.
 * AcquisitionService resolves this class from the Unity container and gives that one instance to a
 * ServiceHost.
 */
using NLog;
using CALLAREL.ACQModel.WCF;
using CALLAREL.DataManager.Client.Consumer;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Unity;


namespace CALLAREL.ACQ.Service
{
  /// <summary>
  /// Single is required because AcquisitionService passes an already-built object to ServiceHost,
  /// which WCF accepts only for single-instance services. Multiple lets concurrent client calls
  /// reach the shared ACQ at the same time.
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
  public class ACQCommand_WCF : IACQCommand, IDisposable
  {
    private ACQ _instance;

    private Logger _logger = LogManager.GetCurrentClassLogger();

    #region c-tors

    public ACQCommand_WCF(IUnityContainer container)
    {
      _logger.Info("Creating new ACQ command handler");

      // ACQ is registered with a container-controlled lifetime, so this is the same object that
      // AcquisitionService resolves in OnStart.
      this._instance = container.Resolve<ACQ>();
    }

    #endregion

    #region IACQControlService implementation


    public IEnumerable<Guid> GetAutoTerminatedMessages()
    {
      return this._instance.GetAutoTerminatedMessages();
    }

    public bool RefreshSensorConfiguration()
    {
      return this._instance.RefreshSensorConfiguration();
    }

    public bool ResetDataMetrics()
    {
      return this._instance.ResetDataMetrics();
    }

    public bool StartLogging()
    {
      return this._instance.StartLogging();
    }

    public bool StopLogging()
    {
      return this._instance.StopLogging();
    }

    public string GetCurrentStateOfLogging()
    {
      return this._instance.GetCurrentStateOfLogging();
    }

    public bool UpdateManualMessage(Guid msgID, string data, DateTime timestamp)
    {
      return this._instance.UpdateManualMessage(msgID, data, timestamp);
    }

    public bool NewSensorConfigurationPublished(PublishedConfigurationArgs e)
    {
      return this._instance.NewSensorConfigurationPublished(e);
    }

    public bool FaultReferenceDataSources(IEnumerable<Guid> messageDefinitionsIds)
    {
      return this._instance.FaultReferenceDataSources(messageDefinitionsIds);
    }

    public bool RestoreReferenceDataSources(IEnumerable<Guid> messageDefinitionsIds)
    {
      return this._instance.RestoreReferenceDataSources(messageDefinitionsIds);
    }

    public bool OnQAQCOperationChange(int operation)
    {
      return this._instance.OnQAQCOperationChange(operation);
    }

    #endregion

    /// <summary>
    /// Only logs: the shared ACQ is not disposed here, because AcquisitionService.cleanUpService
    /// disposes it.
    /// </summary>
    public void Dispose()
    {
      _logger.Info("Disposing of ACQ command handler");
    }
  }
}
