/*
 * Runs the acquisition engine as a Windows service. OnStart resolves the ACQ singleton, opens a
 * WCF host around the resolved IACQCommand handler, then asks ACQ to start logging unless a stop
 * was persisted. OnStop and OnShutdown share one cleanup routine that disposes ACQ, closes the
 * host and disposes the container in that order.
 */
using System;
using System.ServiceProcess;
using System.ServiceModel;
using System.ComponentModel;
using System.Diagnostics;
using Unity;
using Unity.Resolution;
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.ACQModel.WCF;

namespace CALLAREL.ACQ.Service
{
  public class AcquisitionService : ServiceBase
  {
    private static readonly string LOGGING_STOPPED_SETTING_KEY = "Logging.Stopped";

    private Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Set in OnStart and nulled by cleanUpService; null means there is nothing left to dispose.
    /// </summary>
    private volatile ACQ _acqInstance;

    private IUnityContainer _container;

    /// <summary>
    /// No endpoints are added in code, so they come from the application configuration when the
    /// host opens.
    /// </summary>
    public ServiceHost _wcfServiceHost;

    private System.ComponentModel.IContainer components;

    public AcquisitionService()
    {
      _logger.Trace("Creating Acquisition service and Unity container.");

      // Without this, the service control manager would not call OnShutdown when Windows shuts
      // down.
      this.CanShutdown = true;

      // A lazily built, process-wide container, so ACQ and the WCF handler resolved from it share
      // the same singletons.
      _container = UnityConfig.GetConfiguredContainer();

      InitializeComponent();
    }

    protected override void OnStart(string[] args)
    {
      _logger.Info("Starting Acquisition Service.");

      try
      {
        //get ACQ instance
        this._acqInstance = _container.Resolve<ACQ>();

        _logger.Trace("ACQ resolved, setting up WCF service host");

        // WCF start up here
        if(_wcfServiceHost != null)
        {
          _wcfServiceHost.Close();
        }
        // Any previous host is closed first so two hosts never listen on the same endpoints.
        // Resolving IACQCommand builds a new ACQCommand_WCF that wraps the same ACQ.
        _wcfServiceHost = new ServiceHost(_container.Resolve<IACQCommand>());
        _wcfServiceHost.Open();

        _logger.Trace("WCF service host initialized");

        // make sure logging started if OK to
        _acqInstance.StartLoggingUnlessStopPersistedAsync();

        _logger.Info("Acquisition Service initialized");
      }
      catch (Exception e)
      {
        _logger.Fatal(e, "An error was encountered during startup of the CALLAREL Acquisition service!");
        this.ExitCode = 1;
        // Ends the process at once with code 1, so a failed startup never leaves a
        // half-initialised service running.
        Environment.Exit(1);
      }
    }

    protected override void OnStop()
    {
      _logger.Info("Stopping Acquisition service.");

      this.cleanUpService();

      _logger.Info("--- Acquisition service stopped successfully! ---");
    }

    protected override void OnShutdown()
    {
      _logger.Info("Windows shutting down -- shutting down the ACQ service.");

      this.cleanUpService();

      _logger.Info("ACQ service shutdown successfully.");
    }

    /// <summary>
    /// Each field is nulled in its finally block, so a second call does nothing and a failed
    /// disposal does not skip the later steps.
    /// </summary>
    private void cleanUpService()
    {
      if (this._acqInstance != null)
      {
        _logger.Trace("Disposing of ACQ instance.");
        try
        {
          this._acqInstance.Dispose();
        }
        catch (Exception e)
        {
          _logger.Error(e, "Error disposing of ACQ instance!");
        }
        finally
        {
          this._acqInstance = null;
        }
      }

      if(_wcfServiceHost != null)
      {
        try
        {
          _wcfServiceHost.Close();
        }
        catch (Exception e)
        {
          _logger.Error(e, "Error disposing of ACQ WCF service host instance!");
        }
        finally
        {
          _wcfServiceHost = null;
        }
      }

      if (this._container != null)
      {
        _logger.Trace("Disposing of Unity container.");

        try
        {
          this._container.Dispose();
        }
        catch (Exception e)
        {
          _logger.Error(e, "Error disposing of UnityContainer instance!");
        }
        finally
        {
          this._container = null;
        }
      }
    }

    /// <summary>
    /// Releases only the designer components; the Unity container and the WCF host are released in
    /// cleanUpService.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.ServiceName = "CALLAREL ACQ";
    }
  }
}
