/*
 * Builds the Unity container that the service resolves its disseminator, GIS trigger manager and
 * FSDB sync client from, and makes it reachable through the common service locator.
 * GetConfiguredContainer builds one shared container on first use, while RegisterTypes can also
 * fill a fresh container. Most mappings are one instance per container, and the rest give a new
 * instance on each resolve. Two named hub connections are injected by name into the monitors that
 * need them. Because the locator provider is set at the end of RegisterTypes, the container most
 * recently passed to it is the one the locator serves.
 */
using Microsoft.Extensions.DependencyInjection;
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.DataDisseminationRepositories;
using CALLAREL.DataDisseminationRepositories.SAMOS;
using CALLAREL.DataDisseminator.NCEI;
using CALLAREL.DataDisseminator.NCEI.Transmitter;
using CALLAREL.DataDisseminator.SAMOS;
using CALLAREL.DataDisseminator.TSG;
using CALLAREL.DataManagerModel;
using CALLAREL.DataManagerRepositories;
using CALLAREL.FileRepository;
using CALLAREL.FsdbSyncClient;
using CALLAREL.GISTrigger;
using CALLAREL.Parsing;
using CALLAREL.ResilientServiceClient;
using CALLAREL.TemplateRepositories;
using CALLAREL.VesselProfileRepositories;
using System;
using System.Configuration;
using System.Security.Principal;
using Unity;
using Unity.Injection;
using Unity.Lifetime;
using Unity.Microsoft.DependencyInjection;
using Unity.ServiceLocation;

namespace CALLAREL.DataDisseminator.Service
{
    /// <summary>
    /// Static holder for the shared container and the registrations that every container built for
    /// the service receives.
    /// </summary>
    public class UnityConfig
    {
        #region Unity Container
        /// <summary>
        /// With the default Lazy mode the factory runs once even under concurrent first calls, and
        /// an exception from RegisterTypes is cached and rethrown on every later access.
        /// </summary>
        private static Lazy<IUnityContainer> container =
            new Lazy<IUnityContainer>(() =>
            {
                var container = new UnityContainer();
                RegisterTypes(container);
                return container;
            });

        /// <summary>
        /// Gets the configured Unity container.
        /// </summary>
        public static IUnityContainer GetConfiguredContainer()
        {
            return container.Value;
        }

        /// <summary>
        /// Registers the type mappings with the Unity container.
        /// </summary>
        /// <param name="container">The unity container to configure.</param>
        /// <remarks>
        /// There is no need to register concrete types such as controllers or
        /// API controllers (unless you want to change the defaults), as Unity
        /// allows resolving a concrete type even if it was not previously
        /// registered.
        /// </remarks>
        public static void RegisterTypes(IUnityContainer container)
        {
            // ContainerControlledLifetimeManager keeps one instance per container. Registrations
            // below without a lifetime manager use Unity's default and give a new instance on each
            // resolve.
            container.RegisterType<Disseminator, Disseminator>(new ContainerControlledLifetimeManager());
            container.RegisterType<IDeviceConfigurationRepository, DeviceConfigurationRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IReferenceRepository, ReferenceRepository>(new ContainerControlledLifetimeManager());
            // The InjectionConstructor selects the three-parameter constructor: the first two
            // arguments are resolved from the container and the third is this fixed string.
            container.RegisterType<IReferenceDataSources, ReferenceDataSources>(
                new ContainerControlledLifetimeManager(),
                new InjectionConstructor(
                    new ResolvedParameter<IDeviceConfigurationRepository>(),
                    new ResolvedParameter<ISourceRepository>(),
                    "CALLAREL.DataDisseminator.Service"));
            // This mapping is transient, but the singleton ReferenceDataSources keeps whichever
            // SourceRepository it received when it was first built.
            container.RegisterType<ISourceRepository, SourceRepository>();
            container.RegisterType<IObservationRepository, ObservationRepository>();
            container.RegisterType<IMessageRepository, MessageRepository>();
            // The CallarelFileRepository here is created once, at registration time, and that same
            // instance is handed to the singleton ConfigMonitor.
            container.RegisterType<ConfigMonitor, ConfigMonitor>(
                new ContainerControlledLifetimeManager(),
                new InjectionConstructor(
                    new ResolvedParameter<IHubConnection>("HubConnection_Config"),
                    new CallarelFileRepository(new AppSettingsRepository())));
            container.RegisterType<TemplateMonitor, TemplateMonitor>(
                new ContainerControlledLifetimeManager(),
                new InjectionConstructor(
                    new ResolvedParameter<IHubConnection>("HubConnection_Template")));
            container.RegisterType<IDataDisseminationRepository, DataDisseminationRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IVesselProfileRepository, VesselProfileRepository_MySQL>(new ContainerControlledLifetimeManager());
            container.RegisterType<IDetectedMessageRepository, DetectedMessageRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IAppSettingsRepository, AppSettingsRepository>(new ContainerControlledLifetimeManager());
            
            container.RegisterType<IConfigurationStateManager, FileConfigurationStateManager>();
            container.RegisterType<IVesselProfileSyncer, VesselProfileSyncer>();
            container.RegisterType<IObservationParser, ObservationParser>(new ContainerControlledLifetimeManager());
            // The lambda captures the container passed to this call and resolves the repository
            // only when the lambda is invoked, not now.
            SourceIdExtensions.Init(() => container.Resolve<IDeviceConfigurationRepository>());
            // The factory runs on each resolve, yielding a principal with a fixed identity name
            // and an empty role list.
            container.RegisterFactory<IPrincipal>(c => new GenericPrincipal(new GenericIdentity("MyIdentity"), new string[] { }));
            container.RegisterType<IEditableTemplateRepository, EditableTemplateRepository>();
            // These names must match the ResolvedParameter names used by ConfigMonitor,
            // TemplateMonitor and FsdbSyncMonitor. Both named registrations read the same base URL
            // setting and differ only in concrete type. Being transient, ConfigMonitor and
            // FsdbSyncMonitor each get their own ConfigHubConnection.
            container.RegisterType<IHubConnection, ConfigHubConnection>("HubConnection_Config",
                new InjectionConstructor(
                    ConfigurationManager.AppSettings["Disseminator.HubBaseUrl"],
                    "DataDisseminator"));
            container.RegisterType<IHubConnection, TemplateHubConnection>("HubConnection_Template",
                new InjectionConstructor(
                    ConfigurationManager.AppSettings["Disseminator.HubBaseUrl"],
                    "DataDisseminator"));
            container.RegisterType<ICallarelFileRepository, CallarelFileRepository>();
            // The ship side of the FSDB sync (032), which the service starts: it runs when the
            // ConfigHub asks for a sync.
            container.RegisterType<IWorkingConfigurationRepository, WorkingConfigurationRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IDataManager, DataManagerModel.DataManager>();
            // FsdbSyncMonitor itself is transient, but the singleton FsdbSyncClient holds the
            // instance it was built with for its lifetime.
            container.RegisterType<FsdbSyncMonitor, FsdbSyncMonitor>(
                new InjectionConstructor(new ResolvedParameter<IHubConnection>("HubConnection_Config")));
            container.RegisterType<FsdbSyncClient.FsdbSyncClient, FsdbSyncClient.FsdbSyncClient>(new ContainerControlledLifetimeManager());
            container.RegisterType<ISAMOSDataPackager, SAMOSDataPackagerV1>();
            container.RegisterType<ITSGDataPackager, TSGDataPackager>();
            container.RegisterType<INceiPackager, NceiCallarelPackager>();
            container.RegisterType<TSGManager, TSGManager>(new ContainerControlledLifetimeManager());
            container.RegisterType<SAMOSManager, SAMOSManager>(new ContainerControlledLifetimeManager());

            // The NCEI transmitter is the type the NCEI.Transmitter setting names
            // ("Namespace.Class, Assembly"); a missing or unknown type throws here.
            container.RegisterType(typeof(INceiTransmitter), Type.GetType(ConfigurationManager.AppSettings["NCEI.Transmitter"], true));

            // Add the ResilientServiceClient for making web calls
            container.RegisterType<IServiceNoAuth, ServiceNoAuth>();

            // The GIS trigger engine this service owns (started by the service after the
            // disseminator).
            GISTriggerRegistrations.RegisterTypes(container);

            // The HTTP client registrations are first collected in a Microsoft service collection.
            var services = new ServiceCollection();
            services.AddHttpClient();

            // The Unity.Microsoft.DependencyInjection extension registers the collection's
            // services into the Unity container, so HttpClient factories resolve through Unity.
            // The returned provider is not kept.
            services.BuildServiceProvider(container);


            // Ensures common service locator can reproduce the configured container
            // Warning! Let IoC do it's work before using Locator.Current
            var serviceLocator = new UnityServiceLocator(container);
            // The provider lambda returns the locator for this call's container. A later
            // RegisterTypes call on a new container replaces it, which keeps the locator in step
            // with a rebuilt container.
            CommonServiceLocator.ServiceLocator.SetLocatorProvider(() => serviceLocator);
        }
        #endregion

    }
}
