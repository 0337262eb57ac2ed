using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;
using NLog;
using CALLAREL.GISTrigger;
using Unity;

namespace CALLAREL.DataDisseminator.Service
{
    public partial class DataDisseminatorService : ServiceBase
    {
        private IUnityContainer UnityContainer;
        protected Disseminator DataDisseminator;
        protected GISTriggerManager GISTriggers;
        protected FsdbSyncClient.FsdbSyncClient FsdbSync;
        public DataDisseminatorService()
        {
            // Field initializers run before this body, so Logger is already set although it is
            // declared below.
            Logger.Trace("Creating Data Disseminator service and Unity container.");
            ServiceName = "CALLAREL Data Disseminator";
            this.CanShutdown = true;
            // The first call builds the container, so a registration error is thrown from this
            // constructor, outside OnStart's handler.
            UnityContainer = UnityConfig.GetConfiguredContainer();
            InitializeComponent();
        }

        private Logger Logger = LogManager.GetCurrentClassLogger();
        private IContainer components = null;

        // Service started
        protected override void OnStart(string[] args)
        {
            Logger.Info("Starting Data Disseminator Service.");
            // Resolving the singleton builds its whole dependency graph, which connects to the
            // hubs; they (or the database) may not be up yet, so a failure is logged and the start
            // is tried again in 30 seconds on a new container.
            try
            {
                // Most of the functionality we need for the service to do its job.
                DataDisseminator = UnityContainer.Resolve<Disseminator>();
                GISTriggers = UnityContainer.Resolve<GISTriggerManager>();
                GISTriggers.StartMonitoring();
                FsdbSync = UnityContainer.Resolve<FsdbSyncClient.FsdbSyncClient>();
                FsdbSync.StartContinuousSync();
            }
            catch (Exception e)
            {
                Logger.Error(e, "An error was encountered during startup of the CALLAREL Data Disseminator service! Trying again in 30 seconds.");
                UnityContainer.Dispose();
                UnityConfig.RegisterTypes(UnityContainer = new UnityContainer());
                Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(t => OnStart(args));
                return;
            }
            Logger.Info("Data Disseminator Service started successfully.");
        }

        // Service stopped
        protected override void OnStop()
        {
            Logger.Info("Stopping Data Disseminator service.");
            // Stop and shutdown share cleanup. The fields are nulled, so a second run does
            // nothing.
            cleanUpService();
            Logger.Info("Data Disseminator service stopped successfully.");
        }

        // Service shutting down
        protected override void OnShutdown()
        {
            Logger.Info("Windows shutting down -- shutting down the Data Disseminator service.");
            cleanUpService();
            Logger.Info("Data Disseminator service shutdown successfully.");
        }

        private void cleanUpService()
        {

            // We must dispose of the data transfer instance 
            if (DataDisseminator != null)
            {
                try
                {
                    // The disseminator is disposed before the container it was resolved from.
                    DataDisseminator.Dispose();
                }
                catch (Exception)
                {
                    // Swallowed, so the container is still disposed.
                    Console.WriteLine("Error disposing of Data Disseminator instance!");
                }
                finally
                {
                    // Cleared even when Dispose throws, so it is never retried.
                    DataDisseminator = null;
                }
            }

            if (GISTriggers != null)
            {
                GISTriggers.Dispose();
                GISTriggers = null;
            }

            if (FsdbSync != null)
            {
                FsdbSync.StopContinuousSync();
                FsdbSync.Dispose();
                FsdbSync = null;
            }

            // We must also dispose of the UnityContainer, or Unity test will fail when
            // the service is being run in debug mode.
            if (UnityContainer != null)
            {
                Logger.Trace("Disposing of Unity container.");
                try
                {
                    UnityContainer.Dispose();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error disposing of UnityContainer instance!");
                }
                finally
                {
                    UnityContainer = null;
                }
            }

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Designer Generated Code
        private void InitializeComponent()
        {
            ServiceName = "CALLAREL Data Disseminator";
        }
        #endregion

    }
}
