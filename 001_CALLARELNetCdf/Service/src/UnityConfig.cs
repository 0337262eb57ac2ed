/*
 * Builds the single Unity container that the NetCdf service resolves from. The Lazy runs
 * RegisterTypes on the first GetConfiguredContainer call and hands back that same container on
 * every later call. Every registration except the file repository and the hub connection uses a
 * container-controlled lifetime, so each resolve of those types returns one shared instance. The
 * configuration monitor is wired to the named hub connection, which is built from app settings.
 */
using System;
using System.Configuration;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.FileRepository;
using CALLAREL.NetCdf.Repositories;
using CALLAREL.Parsing;
using Unity;
using Unity.Injection;
using Unity.Lifetime;

namespace CALLAREL.NetCdf.Service
{
    public class UnityConfig
    {
        /// <summary>
        /// Lazy's default thread-safe mode means concurrent first callers still get one container,
        /// built once.
        /// </summary>
        private static Lazy<IUnityContainer> container = new Lazy<IUnityContainer>(() =>
        {
            var container = new UnityContainer();
            RegisterTypes(container);
            return container;
        });

        public static IUnityContainer GetConfiguredContainer() => container.Value;

        public static void RegisterTypes(IUnityContainer container)
        {
            container.RegisterType<IAppSettingsRepository, AppSettingsRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IReferenceRepository, ReferenceRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IDeviceConfigurationRepository, DeviceConfigurationRepository>(new ContainerControlledLifetimeManager());
            // There is no lifetime manager here, so every resolve constructs a new repository,
            // including the one for ConfigMonitor.
            container.RegisterType<ICallarelFileRepository, CallarelFileRepository>();
            container.RegisterType<IObservationParser, ObservationParser>(new ContainerControlledLifetimeManager());
            container.RegisterType<INetCdfExportRepository, NetCdfExportRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<INetCdfMessageRepository, NetCdfMessageRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<ICommonServices, CommonServices>(new ContainerControlledLifetimeManager());
            container.RegisterType<NetCdfExportService>(new ContainerControlledLifetimeManager());
            container.RegisterType<NetCdfExportFileHandler>(new ContainerControlledLifetimeManager());
            container.RegisterType<IExportManager, ExportManager>(new ContainerControlledLifetimeManager());
            container.RegisterType<StreamManager>(new ContainerControlledLifetimeManager());
            container.RegisterType<NetCdf>(new ContainerControlledLifetimeManager());
            // The app setting is read once, when RegisterTypes runs, and a missing key passes null
            // to the constructor.
            container.RegisterType<IHubConnection, ConfigHubConnection>("HubConnection_Config",
                new InjectionConstructor(ConfigurationManager.AppSettings["NetCdf.HubBaseUrl"], "NetCdf"));
            // The named ResolvedParameter picks the hub connection registered above rather than
            // any unnamed IHubConnection registration.
            container.RegisterType<ConfigMonitor>(new ContainerControlledLifetimeManager(),
                new InjectionConstructor(new ResolvedParameter<IHubConnection>("HubConnection_Config"), new ResolvedParameter<ICallarelFileRepository>()));
        }
    }
}
