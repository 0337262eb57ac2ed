using System;
using System.Configuration;
using NLog;
using NLog.Filters;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.DataManagerModel;
using CALLAREL.DataManagerRepositories;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.EventModel.WCF;
using CALLAREL.FileRepository;
using CALLAREL.Parsing;
using CALLAREL.TemplateRepositories;
using Unity;
using Unity.Injection;
using Unity.Lifetime;

namespace CALLAREL.EventLogger.Service
{
    /// <summary>
    /// Configuration class for the unity container
    /// </summary>
    public class UnityConfig
    {
        /// <summary>
        /// Lazy builds and registers once, thread-safely, so every caller shares one container.
        /// </summary>
        static Lazy<IUnityContainer> container = new Lazy<IUnityContainer>(() =>
            {
                var container = new UnityContainer();
                RegisterTypes(container);
                return container;
            });

        /// <summary>
        /// Get the unity container configured
        /// </summary>
        /// <returns></returns>
        public static IUnityContainer GetConfiguredContainer()
        {
            return container.Value;
        }

        /// <summary>
        /// Register the given types using the Unity container
        /// </summary>
        /// <param name="container"></param>
        public static void RegisterTypes(IUnityContainer container)
        {
            // Register the classes we will be using
            container.RegisterType<EventLogger, EventLogger>(new ContainerControlledLifetimeManager());
            // Types with ContainerControlledLifetimeManager have one instance per container,
            // disposed along with it.
            container.RegisterType<IDeviceConfigurationRepository, DeviceConfigurationRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IReferenceRepository, ReferenceRepository>(new ContainerControlledLifetimeManager());
            // The first two constructor arguments are resolved. The third is always this fixed
            // string.
            container.RegisterType<IReferenceDataSources, ReferenceDataSources>(new ContainerControlledLifetimeManager(),
                new InjectionConstructor(new ResolvedParameter<IDeviceConfigurationRepository>(), new ResolvedParameter<ISourceRepository>(), "CALLAREL.EventLogger.Service"));
            container.RegisterType<IAppSettingsRepository, AppSettingsRepository>(new ContainerControlledLifetimeManager());
            // With no lifetime manager, each resolve creates a new principal that has no roles.
            container.RegisterFactory<System.Security.Principal.IPrincipal>(c => new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity("MyIdentity"), new string[] { }));

            // Registrations without a lifetime manager give a new instance on every resolve.
            container.RegisterType<IEditableTemplateRepository, EditableTemplateRepository>();

            // Transient, but OnStart resolves it only once, for the host.
            container.RegisterType<IEventLoggerCommand, EventLoggerCommand_WCF>();

            container.RegisterType<IEventLoggerRepository, EventLoggerRepository_MySQL>();
            container.RegisterType<IConfigurationStateManager, FileConfigurationStateManager>();
            container.RegisterType<ICallarelFileRepository, CallarelFileRepository>();
            container.RegisterType<ISourceRepository, SourceRepository>();
            container.RegisterType<IObservationRepository, ObservationRepository>();
            container.RegisterType<IMessageRepository, MessageRepository>();

            // Register the Config Monitor Hub stuff
            container.RegisterType<IHubConnection, ConfigHubConnection>("HubConnection_Config",
                new InjectionConstructor(ConfigurationManager.AppSettings["Events.HubBaseUrl"], "EventLogger"));
            // The hub connection comes from the named registration above, so both names must
            // match. The file repository is built here, once, outside the container. It is not the
            // one resolved for ICallarelFileRepository and the container does not dispose it.
            container.RegisterType<ConfigMonitor, ConfigMonitor>(new ContainerControlledLifetimeManager(), 
                                                                 new InjectionConstructor(new ResolvedParameter<IHubConnection>("HubConnection_Config"), new CallarelFileRepository(new AppSettingsRepository())));

            // Need to register this here so we can use it for resulting control types
            container.RegisterType<IObservationParser, ObservationParser>(new ContainerControlledLifetimeManager());
            // Takes a delegate, so the repository is resolved when first needed, not now. It is
            // always the registered singleton.
            SourceIdExtensions.Init(() => container.Resolve<IDeviceConfigurationRepository>());
        }
    }
}
